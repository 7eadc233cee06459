/*
 * Tweak library. AjusteDef describes a tweak as a list of AjusteValor entries, each with a key,
 * name, type, target and default value. TweakLinha is the list row and wraps either a library
 * definition or an NvId item. Selection, extra text, restart visibility and status notify, so the
 * row can be updated in place after it is bound.
 */
using System.Windows;

namespace BelvaTia.Models;

public class AjusteValor
{
    public string Chave { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "DWord";
    /// <summary>
    /// Alvo and Padrao are typed object so they can hold a value of whatever kind Tipo names. Tipo
    /// defaults to "DWord".
    /// </summary>
    public object? Alvo { get; set; }
    public object? Padrao { get; set; }
}

/// <summary>Um ajuste da biblioteca.</summary>
public class AjusteDef
{
    public string Id { get; set; } = "";
    public string Tipo { get; set; } = "Registro";
    public string Escopo { get; set; } = "Usuario";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Impacto { get; set; } = "MÉDIO";
    public List<AjusteValor> Valores { get; set; } = new();
    public bool Reinicio { get; set; }
    public bool Recomendado { get; set; }
}

public class TweakLinha : LinhaBase
{
    public AjusteDef? Def { get; set; }    // itens da biblioteca
    public uint NvId { get; set; }         // itens do NV
    public uint NvRecomendado { get; set; }
    /// <summary>
    /// With a definition, its Recomendado decides. Without one, any nonzero NvId counts. Example:
    /// Def null and NvId 5 give true, while NvId 0 gives false.
    /// </summary>
    public bool Necessario => Def == null ? NvId != 0 : Def.Recomendado;

    private bool _selecionado;
    public bool Selecionado { get => _selecionado; set => Set(ref _selecionado, value); }

    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Impacto { get; set; } = "";
    public string ImpactoCor { get; set; } = "#3A414B"; // FUNDO do selo de impacto
    public string Escopo { get; set; } = "Usuario";
    public string Codigo { get; set; } = "";

    private string _extra = "";
    private string _extraCor = "#8B929B";
    /// <summary>
    /// A null is stored as "". ExtraVis is raised on every set because it is derived from the
    /// field; without that raise the badge would keep its old visibility.
    /// </summary>
    public string Extra { get => _extra; set { Set(ref _extra, value ?? ""); Raise(nameof(ExtraVis)); } }
    public string ExtraCor { get => _extraCor; set => Set(ref _extraCor, value); }
    public Visibility ExtraVis => string.IsNullOrEmpty(_extra) ? Visibility.Collapsed : Visibility.Visible;

    private Visibility _reinicioVis = Visibility.Collapsed;
    public Visibility ReinicioVis { get => _reinicioVis; set => Set(ref _reinicioVis, value); }

    private string _status = "";
    private string _statusCor = "#3A414B"; // FUNDO do selo de status
    public string Status { get => _status; set => Set(ref _status, value); }
    public string StatusCor { get => _statusCor; set => Set(ref _statusCor, value); }
}
