/*
 * Row models for a CS2 settings view. Cs2ItemLinha derives its enabled state, opacity and change
 * text from JaOk, Atual and Novo. Cs2Achado maps a severity string to a color and a glyph. Only
 * Selecionado notifies, so the derived properties show the values set before binding.
 */
using System.Windows;

namespace BelvaTia.Models;

/// <summary>Um ajuste/sugestão/alerta do CS2.</summary>
public class Cs2ItemLinha : LinhaBase
{
    private bool _selecionado;

    /// <summary>true = o item já está no valor desejado.</summary>
    public bool JaOk { get; set; }
    /// <summary>
    /// A row already at the desired value can't be selected and is drawn at 0.55 opacity.
    /// </summary>
    public bool Habilitado => !JaOk;
    public double Opacidade => JaOk ? 0.55 : 1.0;
    /// <summary>
    /// Example: Atual "60" and Novo "144" give "60  →  144". An empty Atual shows only Novo, and
    /// with JaOk the text is Novo followed by a mark.
    /// </summary>
    public string Mudanca => JaOk
        ? Novo + "  ✓"
        : (string.IsNullOrEmpty(Atual) ? Novo : Atual + "  →  " + Novo);
    public string MudancaCor => JaOk ? "#5FD37A" : "#F2F3F5";
    public Visibility MotivoVis => string.IsNullOrEmpty(Motivo) ? Visibility.Collapsed : Visibility.Visible;

    public bool Selecionado { get => _selecionado; set => Set(ref _selecionado, value); }
    public string Tipo { get; set; } = "";
    public string Grupo { get; set; } = "";
    public string GrupoCor { get; set; } = "#4FC3E8";
    public string Titulo { get; set; } = "";
    public string Motivo { get; set; } = "";
    public string Atual { get; set; } = "";
    public string Novo { get; set; } = "";
    public string Ganho { get; set; } = "";
    public string GanhoCor { get; set; } = "#3A414B";
    public int Hz { get; set; }
    public AjusteDef? Def { get; set; }
    public List<KeyValuePair<string, string>> Chaves { get; set; } = new();
    public string Comando { get; set; } = "";
}

/// <summary>Um achado de diagnóstico do CS2.</summary>
public class Cs2Achado
{
    /// <summary>
    /// The switches below are case-sensitive. Any Nivel other than exactly ok, aviso or critico,
    /// including "OK", falls to the same default color and glyph as "info".
    /// </summary>
    public string Nivel { get; set; } = "info"; // ok | aviso | critico | info
    public string Titulo { get; set; } = "";
    public string Texto { get; set; } = "";
    public string Cor => Nivel switch
    {
        "ok" => "#5FD37A",
        "aviso" => "#F5C04A",
        "critico" => "#F85149",
        _ => "#4FC3E8"
    };
    public string Icone => Nivel switch
    {
        "ok" => "\uE73E",
        "aviso" => "\uE7BA",
        "critico" => "\uEA39",
        _ => "\uE946"
    };
}
