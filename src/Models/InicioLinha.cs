/*
 * Startup-entry row in which Ligado, EstadoTexto and EstadoCor notify, so a toggle and its status
 * text can change in place.
 */
using System.Windows;

namespace BelvaTia.Models;

public class InicioLinha : LinhaBase
{
    public string Nome { get; set; } = "";
    public string Publicador { get; set; } = "";
    public bool ProHabilitado { get; set; } = true;
    public string Caminho { get; set; } = "";
    public string Origem { get; set; } = "";
    public bool Protegido { get; set; }
    /// <summary>
    /// Computed from Protegido with no notification of its own, so it shows whatever Protegido held
    /// when it was bound.
    /// </summary>
    public Visibility ProtegidoVis => Protegido ? Visibility.Visible : Visibility.Collapsed;

    private bool _ligado;
    public bool Ligado { get => _ligado; set => Set(ref _ligado, value); }

    private string _estadoTexto = "";
    private string _estadoCor = "#8B929B";
    public string EstadoTexto { get => _estadoTexto; set => Set(ref _estadoTexto, value); }
    public string EstadoCor { get => _estadoCor; set => Set(ref _estadoCor, value); }
}
