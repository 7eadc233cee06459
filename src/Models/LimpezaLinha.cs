/*
 * Row for one cleanup target. Sizes, counts and the result badge are plain properties written in
 * place, Selecionado notifies by itself, and Notificar refreshes the rest.
 */
using System.Windows;

namespace BelvaTia.Models;

/// <summary>Linha de um alvo de limpeza — o bind de Selecionado reflete direto
/// no CheckBox.</summary>
public class LimpezaLinha : LinhaBase
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Glifo { get; set; } = "";
    public string GlifoCor { get; set; } = "#FF6B70";
    public string Nivel { get; set; } = "";
    public string TamanhoTexto { get; set; } = "";
    public string TamanhoCor { get; set; } = "#F2F3F5";
    public double Bytes { get; set; }
    public double Barra { get; set; }
    public string ArquivosTexto { get; set; } = "";
    public int Arquivos { get; set; }
    /// <summary>
    /// These Visibility fields default to Collapsed, so the admin, caution and result badges stay
    /// hidden until set.
    /// </summary>
    public Visibility AdminVis { get; set; } = Visibility.Collapsed;
    public Visibility CuidadoVis { get; set; } = Visibility.Collapsed;
    public Visibility ResultadoVis { get; set; } = Visibility.Collapsed;
    public string ResultadoTexto { get; set; } = "";
    public string ResultadoCor { get; set; } = "#5FD37A";
    public string ResultadoFundo { get; set; } = "#14261A";
    /// <summary>
    /// Acessivel and ProHabilitado default to true, unlike the other bool flags here.
    /// </summary>
    public bool Acessivel { get; set; } = true;
    public bool Admin { get; set; }
    public bool Padrao { get; set; }
    public bool ProHabilitado { get; set; } = true;

    private bool _selecionado;
    public bool Selecionado { get => _selecionado; set => Set(ref _selecionado, value); }
    public bool Profunda { get; set; }

    /// <summary>
    /// Raises the empty name so every binding rereads its value after the plain properties change.
    /// </summary>
    public void Notificar() => Raise(string.Empty);
}
