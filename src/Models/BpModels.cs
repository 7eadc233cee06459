/*
 * Plain data shapes for a background-process list and a live GPU reading. BpLinha notifies only
 * through its Encerrar flag, so a bound checkbox can change without recreating the row. Its other
 * fields and every field of the other three classes are plain properties with no change
 * notification.
 */
namespace BelvaTia.Models;

/// <summary>Processo em segundo plano.</summary>
public class BpLinha : LinhaBase
{
    private bool _encerrar;
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string MemoriaTexto { get; set; } = "";
    public double MemoriaMB { get; set; }
    /// <summary>
    /// Pids starts as an empty list and can hold several process ids, so one row can stand for more
    /// than one process.
    /// </summary>
    public List<int> Pids { get; set; } = new();
    public string Caminho { get; set; } = "";
    /// <summary>
    /// This is the only property here that raises PropertyChanged. The others must be filled before
    /// the row is bound, or the view won't see the change.
    /// </summary>
    public bool Encerrar { get => _encerrar; set => Set(ref _encerrar, value); }
}

public class BpAnalise
{
    public List<BpLinha> Itens { get; set; } = new();
    public int Protegidos { get; set; }
    public int Total { get; set; }
}

public class BpHistoricoItem
{
    public string Nome { get; set; } = "";
    public string Caminho { get; set; } = "";
}

/// <summary>Estado da GPU ao vivo.</summary>
public class GpuAoVivo
{
    public bool Ok { get; set; }
    /// <summary>
    /// Each reading is nullable, so a value that was not obtained can stay null instead of showing
    /// as zero. Ok is a separate flag for the reading as a whole.
    /// </summary>
    public double? Uso { get; set; }
    public double? Temp { get; set; }
    public double? Fan { get; set; }
    public double? Clock { get; set; }
    public double? ClockMax { get; set; }
    public double? Mem { get; set; }
    public double? MemMax { get; set; }
    public double? Energia { get; set; }
    public double? EnergiaMax { get; set; }
    public double? VramUsada { get; set; }
    public double? VramTotal { get; set; }
    public string Pstate { get; set; } = "";
    public string Pcie { get; set; } = "";
    public string PcieMax { get; set; } = "";
}
