/*
 * Driver list row holding the device, two nullable candidate drivers and their display strings.
 * Sel notifies by itself. Notificar refreshes everything else after the fields are rewritten in
 * place.
 */
using System.Windows;

namespace BelvaTia.Models;

/// <summary>Uma linha do listado de drivers.</summary>
public class DriverLinha : LinhaBase
{
    public Services.DriversService.Dispositivo? Disp { get; set; }
    public Services.DriversService.DriverNovo? Novo { get; set; }
    /// <summary>
    /// Novo and NovoSite are separate candidates, and either may be null.
    /// </summary>
    public Services.DriversService.DriverNovo? NovoSite { get; set; }
    public bool Principal { get; set; }
    public bool Antigo { get; set; }

    public string Chave { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Linha2 { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Glifo { get; set; } = "\uE772";
    public string GlifoCor { get; set; } = "#8B929B";
    public string VersaoTexto { get; set; } = "";
    public string DataTexto { get; set; } = "";
    public string DataCor { get; set; } = "#6B737D";
    public string Status { get; set; } = "";
    public string StatusTexto { get; set; } = "";
    public string StatusCor { get; set; } = "#8B929B";
    public string StatusFundo { get; set; } = "#1A1F25";
    /// <summary>
    /// StatusOrdem and CategoriaOrdem are numeric sort keys kept beside the display texts.
    /// </summary>
    public int StatusOrdem { get; set; }
    public int CategoriaOrdem { get; set; }
    public bool PodeSel { get; set; }

    public bool SiteMaisNovo { get; set; }

    private bool _sel;
    public bool Sel { get => _sel; set => Set(ref _sel, value); }

    /// <summary>
    /// The empty name already covers every property. Nome, the two sort keys and PodeSel are also
    /// raised by name for listeners that watch those exact names rather than the empty one.
    /// </summary>
    public void Notificar()
    {
        Raise(string.Empty);
        Raise(nameof(Nome));
        Raise(nameof(StatusOrdem));
        Raise(nameof(CategoriaOrdem));
        Raise(nameof(PodeSel));
    }
}
