/*
 * Static GPU description whose temperature and usage readings are nullable, so they can be left
 * unset.
 */
namespace BelvaTia.Models;

public class GpuInfo
{
    public string Nome { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Vram { get; set; } = string.Empty;
    public string DriverVersion { get; set; } = string.Empty;
    public double? Temperature { get; set; }
    public double? Usage { get; set; }
    public double? MemoryUsage { get; set; }
}
