using System.Windows;

namespace BelvaTia.Models;

/// <summary>Um servidor DNS do teste de velocidade. A tela troca EmUsoVis/PodeUsar no lugar
/// e chama Notificar.</summary>
public class DnsLinha : LinhaBase
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Servidores { get; set; } = "";
    public string Primario { get; set; } = "";
    public string Secundario { get; set; } = "";
    /// <summary>Média em ms; negativa = nenhuma resposta.</summary>
    public double Media { get; set; }
    public string MsTexto { get; set; } = "";
    public string MsCor { get; set; } = "#8B929B";
    public double Barra { get; set; }
    public Visibility EmUsoVis { get; set; } = Visibility.Collapsed;
    public bool PodeUsar { get; set; }
    public string SeloTexto { get; set; } = "";
    public string SeloCor { get; set; } = "#8B929B";
    public string SeloFundo { get; set; } = "#1A1F25";
    public Visibility SeloVis { get; set; } = Visibility.Collapsed;
    public string Borda { get; set; } = "#252C35";

    /// <summary>Avisa a tela de que todos os campos mudaram.</summary>
    public void Notificar() => Raise(string.Empty);
}
