/*
 * Collects details about the OS, CPU, motherboard, memory modules and GPUs through five WMI
 * queries that run in parallel. The collection happens once per process: ObterAsync caches a
 * single task under a lock, and Obter blocks on that task. Ler waits at most 20 seconds in total,
 * and any query that did not finish successfully leaves its fields at their defaults. For each
 * GPU, a 64-bit memory size from the driver's registry entry, matched by name, replaces the WMI
 * value when one is found.
 */
using System.Management;
using System.Text.RegularExpressions;
using BelvaTia.Models;

namespace BelvaTia.Services;

/// <summary>Informações de hardware/SO via WMI, com cache. Cada consulta roda em paralelo e tem teto de tempo.</summary>
public static class HardwareService
{
    /// <summary>
    /// This lock guards only the lazy creation of _tarefa.
    /// </summary>
    private static readonly object Trava = new();
    /// <summary>
    /// Once set, the task is never replaced, so every caller shares the same result, whether
    /// complete or partial.
    /// </summary>
    private static Task<Hardware>? _tarefa;

    /// <summary>Dispara a coleta em background (uma vez) e devolve a mesma tarefa a quem pedir.</summary>
    public static Task<Hardware> ObterAsync()
    {
        lock (Trava) return _tarefa ??= Task.Run(Ler);
    }

    /// <summary>
    /// This synchronous wrapper blocks the calling thread until the whole collection finishes.
    /// </summary>
    public static Hardware Obter() => ObterAsync().GetAwaiter().GetResult();

    public class Hardware
    {
        public string SoNome = "", SoVersao = "", SoBuild = "";
        public string NomePc = Environment.MachineName;
        public string CpuNome = "", CpuNomeLimpo = "";
        public int CpuNucleos, CpuThreads;
        public string PlacaFabricante = "", PlacaModelo = "";
        public long RamTotalBytes;
        public double RamVisivelKB;
        public List<Pente> Pentes = new();
        public List<GpuInfo> Gpus = new();

        // Código do tipo de memória dos pentes (SMBIOS)
        public int RamTipoSmbios => Pentes.Select(p => p.TipoSmbios).FirstOrDefault(t => t > 0);
        public string RamTipo => HardwareService.TipoMemoria(this.RamTipoSmbios);
    }

    public class Pente
    {
        public long CapacidadeBytes;
        public int VelocidadeMHz;     // Speed
        public int ConfiguradaMHz;    // ConfiguredClockSpeed
        public int TipoSmbios;        // SMBIOSMemoryType → 24 DDR3, 26 DDR4…
    }

    // Converte o código SMBIOSMemoryType do WMI no nome do tipo de memória
    public static string TipoMemoria(int smbios) => smbios switch
    {
        20 => "DDR",
        21 => "DDR2",
        22 => "DDR2 FB-DIMM",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => smbios > 0 ? $"Tipo {smbios}" : "Desconhecido",
    };

    /// <summary>
    /// The checks run against the upper-cased name, in the order NVIDIA, AMD, Intel, and the first
    /// match wins. "AMD Radeon RX 6600" gives "AMD", and a null name gives "Desconhecido".
    /// </summary>
    public static string FabricanteGpu(string nome)
    {
        var n = (nome ?? "").ToUpperInvariant();
        if (n.Contains("NVIDIA") || n.Contains("GEFORCE") || n.Contains("QUADRO") || n.Contains("RTX") || n.Contains("GTX")) return "NVIDIA";
        if (n.Contains("AMD") || n.Contains("RADEON") || n.Contains("RX ")) return "AMD";
        if (n.Contains("INTEL") || n.Contains("UHD") || n.Contains("HD GRAPHICS") || n.Contains("IRIS") || n.Contains("ARC")) return "Intel";
        return "Desconhecido";
    }

    /// <summary>Consulta WMI com leitura antecipada dos campos (sem Get por campo — ver WmiUtil).</summary>
    private static List<ManagementBaseObject> Wmi(string consulta) => WmiUtil.Consultar(consulta);
    private static string Texto(ManagementBaseObject o, string campo) => WmiUtil.Texto(o, campo);
    private static long Numero(ManagementBaseObject o, string campo) => WmiUtil.Numero(o, campo);

    private static Hardware Ler()
    {
        var d = new Hardware();

        // All five queries start together, so the total time is close to that of the slowest query
        // rather than their sum.
        var tBuild = Task.Run(() => Wmi("SELECT Caption, Version, BuildNumber, TotalVisibleMemorySize FROM Win32_OperatingSystem"));
        var tCpu = Task.Run(() => Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"));
        var tPlaca = Task.Run(() => Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard"));
        var tRam = Task.Run(() => Wmi("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory"));
        var tGpu = Task.Run(() => Wmi("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController"));
        // WaitAll returns after the timeout even while queries are still running, and exceptions
        // from faulted tasks are swallowed. Each task is then checked on its own with
        // IsCompletedSuccessfully.
        try { Task.WaitAll(new[] { tBuild, tCpu, tPlaca, tRam, tGpu }, TimeSpan.FromSeconds(20)); } catch { }

        // Only the first row is read.
        if (tBuild.IsCompletedSuccessfully && tBuild.Result.FirstOrDefault() is { } os)
        {
            d.SoNome = Texto(os, "Caption"); d.SoVersao = Texto(os, "Version"); d.SoBuild = Texto(os, "BuildNumber");
            d.RamVisivelKB = Numero(os, "TotalVisibleMemorySize");
        }
        if (tCpu.IsCompletedSuccessfully && tCpu.Result.FirstOrDefault() is { } c)
        {
            d.CpuNome = Texto(c, "Name");
            // "Intel(R) Core(TM) i7 CPU" becomes "Intel Core i7 CPU": the (R) and (TM) marks are
            // removed and runs of whitespace collapse to one space.
            d.CpuNomeLimpo = Regex.Replace(Regex.Replace(d.CpuNome, @"\((R|TM)\)", ""), @"\s+", " ").Trim();
            d.CpuNucleos = (int)Numero(c, "NumberOfCores");
            d.CpuThreads = (int)Numero(c, "NumberOfLogicalProcessors");
        }
        // Falls back to the runtime's processor count when WMI gave no thread count.
        if (d.CpuThreads <= 0) d.CpuThreads = Environment.ProcessorCount;
        if (tPlaca.IsCompletedSuccessfully && tPlaca.Result.FirstOrDefault() is { } b)
        {
            d.PlacaFabricante = Texto(b, "Manufacturer"); d.PlacaModelo = Texto(b, "Product");
        }
        // Total RAM is the sum of the module capacities, not the OS-visible size stored in
        // RamVisivelKB.
        if (tRam.IsCompletedSuccessfully)
            foreach (var m in tRam.Result)
            {
                var p = new Pente
                {
                    CapacidadeBytes = Numero(m, "Capacity"),
                    VelocidadeMHz = (int)Numero(m, "Speed"),
                    ConfiguradaMHz = (int)Numero(m, "ConfiguredClockSpeed"),
                    TipoSmbios = (int)Numero(m, "SMBIOSMemoryType"),
                };
                d.Pentes.Add(p);
                d.RamTotalBytes += p.CapacidadeBytes;
            }
        if (tGpu.IsCompletedSuccessfully)
            foreach (var g in tGpu.Result)
            {
                var nome = Texto(g, "Name");
                // Controllers with no name are skipped.
                if (nome.Length == 0) continue;
                var ram = Numero(g, "AdapterRAM");
                // 0xFFFFFFFF is 4294967295 bytes, which the formatting below shows as "4.0 GB".
                if (ram < 0) ram = 0xFFFFFFFFL;                 // 4GB reportado como negativo
                // AdapterRAM é 32 bits no WMI — GPUs com VRAM maior estouram. Se o registro do
                // driver tiver o valor de 64 bits (qwMemorySize), ele prevalece.
                var real = VramDoRegistro(nome);
                if (real > 0) ram = real;
                // For example, 8589934592 bytes gives "8.0 GB", 536870912 bytes gives 0.5 and so
                // falls to "512 MB", and 0 gives an empty string.
                var gb = ram / (1024.0 * 1024 * 1024);
                d.Gpus.Add(new GpuInfo
                {
                    Nome = nome,
                    Vendor = HardwareService.FabricanteGpu(nome),
                    Vram = ram <= 0 ? "" : gb >= 1 ? $"{gb:F1} GB" : $"{ram / (1024.0 * 1024):F0} MB",
                    DriverVersion = Texto(g, "DriverVersion"),
                });
            }

        // Only the results of successful tasks are disposed, because Result cannot be read from
        // the others.
        foreach (var t in new[] { tBuild, tCpu, tPlaca, tRam, tGpu })
            if (t.IsCompletedSuccessfully)
                foreach (ManagementBaseObject o in t.Result) o.Dispose();
        return d;
    }

    /// <summary>VRAM real em 64 bits do registro do driver (AdapterRAM do WMI é limitado a 32 bits).
    /// Lê o valor qwMemorySize da GPU que tem esse nome (valor REG_QWORD).</summary>
    private static long VramDoRegistro(string nomeGpu)
    {
        // Each subkey of this device-class key is compared by its DriverDesc to the WMI name,
        // ignoring case; the first match holding a usable value wins.
        const string classes = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(classes);
            if (root == null) return 0;
            foreach (var sub in root.GetSubKeyNames())
            {
                try
                {
                    using var k = root.OpenSubKey(sub);
                    if (k == null) continue;
                    if (!string.Equals(k.GetValue("DriverDesc")?.ToString(), nomeGpu,
                                       StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The 64-bit value is tried first, as a QWORD and then as a binary value of at
                    // least 8 bytes, before falling back to the 32-bit MemorySize.
                    if (k.GetValue("HardwareInformation.qwMemorySize") is long q && q > 0) return q;
                    if (k.GetValue("HardwareInformation.qwMemorySize") is byte[] qb && qb.Length >= 8)
                        return BitConverter.ToInt64(qb, 0);
                    if (k.GetValue("HardwareInformation.MemorySize") is int m && m > 0) return m;
                    // ToUInt32 reads the four bytes as unsigned, so sizes up to 4 GiB come back
                    // positive.
                    if (k.GetValue("HardwareInformation.MemorySize") is byte[] mb && mb.Length >= 4)
                        return BitConverter.ToUInt32(mb, 0);
                }
                catch { }
            }
        }
        catch { }
        // Returns 0 when no key matches or every read failed, so the caller keeps the WMI figure.
        return 0;
    }
}
