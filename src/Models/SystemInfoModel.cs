/*
 * Holds one snapshot of the operating system, computer name, CPU, motherboard, memory, GPU and
 * uptime as plain settable properties. Every text field starts as an empty string, so a view can
 * bind to it before it is filled. Core and thread counts and uptime stay numeric.
 */
namespace BelvaTia.Models;

/// <summary>
/// Resumo do sistema montado pelo SystemInfoService para a tela Sistema; textos já formatados.
/// </summary>
public class SystemInfoModel
{
    public string SO { get; set; } = "";
    public string SoVersao { get; set; } = "";
    public string SoBuild { get; set; } = "";
    public string SoSub { get; set; } = "";
    public string NomePC { get; set; } = "";
    public string CPU { get; set; } = "";
    public string CpuSub { get; set; } = "";
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }
    public string PlacaMae { get; set; } = "";
    public string PlacaMaeFab { get; set; } = "";
    public string RamTotal { get; set; } = "";
    public string RamFrequencia { get; set; } = "";
    public string RamTipo { get; set; } = "";
    public string RamUsada { get; set; } = "";
    public string RamLivre { get; set; } = "";
    public string RamSaude { get; set; } = "";
    public string RamSub { get; set; } = "";
    public string GpuNome { get; set; } = "";
    public string GpuVram { get; set; } = "";
    public string GpuDriver { get; set; } = "";
    public string GpuSub { get; set; } = "";
    /// <summary>
    /// Kept as a TimeSpan rather than text, so whoever shows it chooses the format.
    /// </summary>
    public TimeSpan Uptime { get; set; }
}
