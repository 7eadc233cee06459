/*
 * Selectable game option whose warning is shown only when Aviso is non-empty. Only Selecionado
 * notifies.
 */
using System.Windows;

namespace BelvaTia.Models;

/// <summary>Opção do grupo "Jogos".</summary>
public class OpcaoJogoLinha : LinhaBase
{
    private bool _selecionado;
    public bool Selecionado { get => _selecionado; set => Set(ref _selecionado, value); }
    public string Flag { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Aviso { get; set; } = "";
    public Visibility AvisoVis => string.IsNullOrEmpty(Aviso) ? Visibility.Collapsed : Visibility.Visible;
}
