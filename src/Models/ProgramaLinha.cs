/*
 * Installed-program row. Its display texts, colors, badge settings and uninstall commands are
 * plain properties filled elsewhere. Sel notifies by itself, and Notificar refreshes the rest in
 * place.
 */
using System.Windows;
using System.Windows.Media;

namespace BelvaTia.Models;

/// <summary>Um programa instalado.</summary>
public class ProgramaLinha : LinhaBase
{
    public string Chave { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Editor { get; set; } = "";
    public string Versao { get; set; } = "";
    public string Linha2 { get; set; } = "";
    public double TamanhoMB { get; set; }
    public string TamanhoTexto { get; set; } = "";
    public string TamanhoCor { get; set; } = "#E6E8EB";
    public double TamanhoBarra { get; set; }
    /// <summary>
    /// DataOrdem is a numeric sort key kept apart from DataTexto, which defaults to "--".
    /// </summary>
    public long DataOrdem { get; set; }
    public string DataTexto { get; set; } = "--";
    public string DataCor { get; set; } = "#8B929B";
    public string Local { get; set; } = "";
    public string IconeCaminho { get; set; } = "";
    public ImageSource? Icone { get; set; }
    public Visibility IconeVis { get; set; }
    /// <summary>
    /// Desinstalar and DesinstalarSilencioso hold two separate uninstall command strings.
    /// </summary>
    public string Desinstalar { get; set; } = "";
    public string DesinstalarSilencioso { get; set; } = "";
    public string Escopo { get; set; } = "";
    public string Arquitetura { get; set; } = "";
    public string Categoria { get; set; } = "Normal";
    public string SeloTexto { get; set; } = "";
    public string SeloCor { get; set; } = "#8B929B";
    public string SeloFundo { get; set; } = "#1A1F25";
    public Visibility SeloVis { get; set; } = Visibility.Collapsed;
    /// <summary>
    /// "#00000000" has zero alpha, so the badge border is invisible until another value is set.
    /// </summary>
    public string SeloBorda { get; set; } = "#00000000";
    public Visibility SeloEscudoVis { get; set; } = Visibility.Collapsed;
    public string? SeloDica { get; set; }
    public string IconeBorda { get; set; } = "#252C35";
    public string TipoProtecao { get; set; } = "";
    public string Motivo { get; set; } = "";
    public bool Recente { get; set; }
    public bool Msi { get; set; }
    /// <summary>
    /// Raises the empty name so every binding rereads the plain properties after they change.
    /// </summary>
    public void Notificar() => Raise(string.Empty);

    private bool _sel;
    public bool Sel { get => _sel; set => Set(ref _sel, value); }
    public bool SemRemocao { get; set; }
}
