/*
 * Display row for one disk. Its texts, colors and bar width are computed elsewhere and stored as
 * plain properties that Notificar refreshes in place.
 */
namespace BelvaTia.Models;

public class DiscoLinha : LinhaBase
{
    public string Letra { get; set; } = "";
    public string LetraSo { get; set; } = "";
    public string Rotulo { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string TipoCor { get; set; } = "#8B929B";
    public string Glifo { get; set; } = "";
    public string Cor { get; set; } = "#5FD37A";
    public string LinhaInfo { get; set; } = "";
    public string LivreTexto { get; set; } = "";
    public bool Otimizavel { get; set; }
    public bool EhSsd { get; set; }
    public int PctNum { get; set; }      // 0-100
    public double BarraLargura { get; set; }
    public string PctTexto { get; set; } = "";
    public string Modelo { get; set; } = "";
    public string Sistema { get; set; } = "";
    public string Saude { get; set; } = "";
    public string SaudeCor { get; set; } = "#5FD37A";
    public string UsadoTexto { get; set; } = "";
    public string Nota { get; set; } = "";
    public string OtimTit { get; set; } = "";
    public string OtimBotao { get; set; } = "";
    public string Titulo { get; set; } = "";
    /// <summary>
    /// An empty property name tells WPF bindings that every property changed. One call after
    /// rewriting the plain properties therefore refreshes the whole row without recreating it.
    /// </summary>
    public void Notificar() => Raise(string.Empty);
}
