using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BelvaTia.Services;

/// <summary>Informações do sistema para mostrar na tela. <b>Toda a leitura aqui tem que ser leve</b>: esta tela
/// roda tudo a cada poucos segundos. Por isso, coisa que quase nunca muda só é lida de novo depois de alguns
/// segundos (clock, lista de placas de rede, IP público).</summary>
public static class TelemetriaService
{
    /// <summary>
    /// Kernel time returned here already includes idle time, so kernel + user is the whole elapsed
    /// processor time and busy share is 1 − idle/total.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION pi, uint tamanho);

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int nivel, nint entrada, uint tamEntrada, [Out] PROCESSOR_POWER_INFORMATION[] saida, uint tamSaida);

    /// <summary>
    /// The two halves form one 64-bit count of 100-ns ticks; only differences between two readings
    /// are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public uint Low; public uint High; public ulong Valor => ((ulong)High << 32) | Low; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must hold the struct size before the call, as set in LerRapidoEmTrava.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESSOR_POWER_INFORMATION { public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState; }

    /// <summary>Estado guardado entre uma leitura rápida e a próxima (tempos de CPU, bytes de rede, ping, clock).</summary>
    private static ulong _idleAnt, _totalAnt;
    private static (double Rx, double Tx, DateTime Quando)? _netAnt;
    private static int _pingN;        // contador: o ping só é medido em 1 de cada 3 leituras
    private static int _mhz;          // último clock lido, mantido entre as leituras
    private static DateTime _mhzQuando = DateTime.MinValue;  // quando foi lido pela última vez
    private static readonly object _trava = new();

    /// <summary>Maior clock atual entre os núcleos, do driver de energia (nível 11 = informação do processador); 0 se não der.</summary>
    private static int ClockAtualMHz()
    {
        try
        {
            int n = Environment.ProcessorCount;
            var saida = new PROCESSOR_POWER_INFORMATION[n];
            // The buffer holds one entry per logical processor; if the call rejects it, the result
            // is 0.
            uint tam = (uint)(Marshal.SizeOf<PROCESSOR_POWER_INFORMATION>() * n);
            // Status 0 means success. Takes the fastest core: cores at 2400 and 3100 MHz give
            // 3100.
            return CallNtPowerInformation(11, IntPtr.Zero, 0, saida, tam) == 0 ? (int)saida.Max(a => a.CurrentMhz) : 0;
        }
        catch { return 0; }
    }

    /// <summary>Número de processos em execução; 0 se não der.</summary>
    private static int ContarProcessos()
    {
        try
        {
            if (GetPerformanceInfo(out var pi, (uint)Marshal.SizeOf<PERFORMANCE_INFORMATION>())) return (int)pi.ProcessCount;
        }
        catch { }
        // Fallback count; each Process is disposed at once so only the array length is kept.
        try
        {
            var ps = Process.GetProcesses();
            foreach (var p in ps) p.Dispose();
            return ps.Length;
        }
        catch { return 0; }
    }

    /// <summary>% de uso do processador numa janela de espera: mede antes e depois (bloqueante).</summary>
    public static int CpuAgora(int janelaMs = 400)
    {
        try
        {
            if (!GetSystemTimes(out var i1, out var k1, out var u1)) return 0;
            // Blocks the calling thread for the whole window, 400 ms by default.
            System.Threading.Thread.Sleep(janelaMs);
            if (!GetSystemTimes(out var i2, out var k2, out var u2)) return 0;
            double idle = i2.Valor - i1.Valor;
            // Example: idle grew 300 ticks and kernel+user grew 1000, so 1 − 0.3 = 70 %. No
            // elapsed time gives 0.
            double total = (k2.Valor + u2.Valor) - (k1.Valor + u1.Valor);
            return total > 0 ? (int)Math.Round(Math.Clamp((1.0 - idle / total) * 100.0, 0, 100)) : 0;
        }
        catch { return 0; }
    }

    /// <summary>% de uso do processador desde a última leitura; 0 na primeira.</summary>
    private static int CpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        ulong i = idle.Valor, t = kernel.Valor + user.Valor;
        int pct = 0;
        // The first call only stores the baseline and returns 0. Requiring t to grow keeps dt
        // above zero.
        if (_totalAnt > 0 && t > _totalAnt)
        {
            // Example: idle +250 and total +1000 since the last call give 75 %.
            double di = i - _idleAnt, dt = t - _totalAnt;
            pct = (int)Math.Round(Math.Clamp((1.0 - di / dt) * 100.0, 0, 100));
        }
        _idleAnt = i;
        _totalAnt = t;
        return pct;
    }

    /// <summary>Leitura dos números que mudam a cada segundo (CPU/RAM/disco/rede).</summary>
    public class Rapido
    {
        /// <summary>CpuMHz: clock do processador neste instante (MHz); 0 se não der pra ler.</summary>
        public int Cpu, RamPercent, DiscoPercent, CpuMHz, Processos;
        public double RamUsedGB, RamTotalGB, DiscoUsedGB, DiscoTotalGB, DiscoLivreGB;
        public double? NetRx, NetTx;       // B/s; null até ter duas leituras espaçadas no mínimo
        public int? Ping;                  // ms até 1.1.1.1; -1 sem resposta
        public string Uptime = "--", Adaptador = "";
    }

    public static Rapido LerRapido()
    {
        // One lock covers every fast read, because each one changes the shared CPU baseline,
        // network sample, ping counter and caches.
        lock (_trava)
        {
            return LerRapidoEmTrava();
        }
    }

    private static Rapido LerRapidoEmTrava()
    {
        var f = new Rapido();

        try { f.Cpu = CpuPercent(); } catch { }
        // Clock atual do processador: lido de novo no máximo a cada 2 s.
        try
        {
        // The time is stamped before reading, so a failing read is retried only after 2 s. A
        // result of 0 keeps the previous clock.
        if ((DateTime.Now - _mhzQuando).TotalSeconds >= 2)
                {
                    _mhzQuando = DateTime.Now;
                    var m = ClockAtualMHz();
                    if (m > 0) _mhz = m;
                }
                f.CpuMHz = _mhz;
        }
        catch { }

        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref m))
            {
                double total = (double)m.ullTotalPhys, avail = (double)m.ullAvailPhys, used = total - avail;
                // 1073741824 is 2^30: 17179869184 bytes show as 16 GB.
                f.RamTotalGB = Math.Round(total / 1073741824.0, 2);
                f.RamUsedGB = Math.Round(used / 1073741824.0, 2);
                // The cast truncates: 87.6 % shows as 87.
                f.RamPercent = total > 0 ? (int)(used / total * 100) : 0;
            }
        }
        catch { }

        try
        {
            // Milliseconds since boot: 93784000 ms shows as "1d 02h 03m".
            var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
            f.Uptime = up.Days > 0 ? $"{up.Days}d {up.Hours:00}h {up.Minutes:00}m" : $"{up.Hours:00}h {up.Minutes:00}m";
            f.Processos = ContarProcessos();
        }
        catch { }

        try
        {
            // Only drive C is measured. If it is missing or not ready, the disk fields stay 0.
            var c = new DriveInfo("C");
            double total = c.TotalSize, livre = c.TotalFreeSpace, usado = total - livre;
            f.DiscoTotalGB = Math.Round(total / 1073741824.0, 2);
            f.DiscoUsedGB = Math.Round(usado / 1073741824.0, 2);
            f.DiscoPercent = total > 0 ? (int)(usado / total * 100) : 0;
            f.DiscoLivreGB = Math.Round(livre / 1073741824.0, 1);
        }
        catch { }

        try
        {
            double rx = 0, tx = 0;
            string melhorNome = "";
            NetworkInterfaceType melhorTipo = NetworkInterfaceType.Unknown;

            // A lista de placas fica em cache por 15 s: a tela continua viva, mas não faz esse trabalho a cada leitura.
            if ((DateTime.Now - _placasQuando).TotalSeconds >= 15)
            {
                _placasQuando = DateTime.Now;
                _placas = NetworkInterface.GetAllNetworkInterfaces();
            }

            // The counters are totals since each interface started; this sums every interface that
            // is up, except loopback and tunnel.
            foreach (var n in _placas)
            {
                try
                {
                    // A cached interface may be gone by now; reading its status can throw, so it
                    // is skipped.
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                }
                catch
                {
                    continue;
                }

                var tipo = n.NetworkInterfaceType;
                if (tipo == NetworkInterfaceType.Loopback || tipo == NetworkInterfaceType.Tunnel) continue;
                try
                {
                    var s = n.GetIPStatistics();
                    rx += s.BytesReceived;
                    tx += s.BytesSent;
                }
                catch { }
                // The first interface in list order with a non-empty gateway names the connection.
                if (melhorNome.Length == 0)
                {
                    try
                    {
                        if (n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
                        {
                            melhorNome = n.Name; melhorTipo = tipo;
                        }
                    }
                    catch { }
                }
            }

            // UTC keeps the interval free of local clock shifts such as daylight saving.
            var agora = DateTime.UtcNow;
            if (_netAnt is { } a)
            {
                // Example: 1,500,000 more bytes received over 0.5 s gives 3,000,000 B/s. The floor
                // at 0 covers a sum that shrinks when an interface leaves it.
                double dt = (agora - a.Quando).TotalSeconds;
                if (dt >= 0.3)   // mínimo de amostragem pra não "estourar" se a tela atualizar muito rápido
                {
                    f.NetRx = Math.Max(0, (rx - a.Rx) / dt);
                    f.NetTx = Math.Max(0, (tx - a.Tx) / dt);
                }
            }
            // The baseline is replaced on every call, whether or not a rate came out.
            _netAnt = (rx, tx, agora);

            // Any type name containing "Ethernet" counts as cable. With no gateway found, this
            // shows OFFLINE.
            f.Adaptador = melhorTipo == NetworkInterfaceType.Wireless80211 ? "WI-FI"
                        : melhorTipo.ToString().Contains("Ethernet") ? "CABO"
                        : melhorNome.Length > 0 ? melhorNome.ToUpperInvariant() : "OFFLINE";
        }
        catch { }

        try
        {
            // Measures on calls 1, 4, 7, …; the calls between reuse the last value.
            _pingN++;
            // O número do ping é o mesmo por várias leituras. O TCP de fallback cobre redes que
            // bloqueiam ICMP para 1.1.1.1.
            if (_pingN % 3 == 1)
            {
                try
                {
                    using var p = new Ping();
                    // Synchronous, up to 600 ms, while the lock is held.
                    var r = p.Send("1.1.1.1", 600);
                    _pingMs = r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
                }
                catch { _pingMs = -1; }

                if (_pingMs < 0)
                {
                    try
                    {
                        using var client = new System.Net.Sockets.TcpClient();
                        var watch = System.Diagnostics.Stopwatch.StartNew();
                        // TCP connect time stands in for latency. A timeout leaves −1, and the
                        // floor of 1 ms keeps a fast connect from reading as 0.
                        if (client.ConnectAsync("1.1.1.1", 443).Wait(600) && client.Connected)
                            _pingMs = (int)Math.Max(1, watch.ElapsedMilliseconds);
                    }
                    catch { }
                }
            }
        }
        catch { _pingMs = -1; }
        f.Ping = _pingMs;

        return f;
    }

    // Placas de rede em cache (renovadas a cada 15 s) e último ping medido.
    private static NetworkInterface[] _placas = Array.Empty<NetworkInterface>();
    private static DateTime _placasQuando = DateTime.MinValue;

    /// <summary>
    /// −1 until the first successful measurement.
    /// </summary>
    private static int _pingMs = -1;

    /// <summary>Resumo de uma unidade fixa.</summary>
    public class DiscoResumo { public string Letra = "", Rotulo = ""; public double TotalGB, LivreGB; public int Pct; }

    /// <summary>
    /// Any step that fails leaves its fields null or unset.
    /// </summary>
    public class Snapshot
    {
        public string? CpuNome, SO, GpuNome;
        public string RamTexto, RamChip, ArmazenamentoResumo;
        public string IpLocal, IpPublico, LinkVeloc;

        /// <summary>Tipo de memória (DDR4/DDR5...) pelo código SMBIOS. null se não for reconhecido.</summary>
        public string? RamTipo;

        /// <summary>Pentes e a frequência de cada um.</summary>
        public int RamPentes;
        public List<int> RamFreqMHz;

        /// <summary>CPU em contagem (além do nome).</summary>
        public int CpuNucleos, CpuThreads;

        /// <summary>Unidades fixas já prontas de mostrar.</summary>
        public List<DiscoResumo> Discos;
    }

    /// <summary>
    /// One shared client for every call; a request takes at most 4 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private static DateTime _ipPublicoQuando = DateTime.MinValue;
    private static string? _ipPublico;

    /// <summary>Uma leitura pesada (hardware + disco + rede + IP de fora); roda em Task em vez de na thread da interface.</summary>
    public static async Task<Snapshot> LerSnapshotAsync()
    {
        var r = new Snapshot();

        try
        {
            var h = await HardwareService.ObterAsync();
            r.CpuNome = h.CpuNomeLimpo;
            r.CpuNucleos = h.CpuNucleos;
            r.CpuThreads = h.CpuThreads;
            r.SO = h.SoNome.Replace("Microsoft ", "").Trim();   // tira só o prefixo de fábrica
            // KB to GB: 16,686,080 KB is 15.9, shown as 16 GB.
            double gb = Math.Round(h.RamVisivelKB / 1048576.0);
            r.RamTexto = gb + " GB";
            r.RamChip = gb + " GB RAM";
            r.RamPentes = h.Pentes.Count;
            // Configured speed is preferred and the rated speed is the fallback; modules reporting
            // neither are dropped.
            r.RamFreqMHz = h.Pentes.Select(p => p.ConfiguradaMHz > 0 ? p.ConfiguradaMHz : p.VelocidadeMHz).Where(f => f > 0).ToList();
            int smb = h.RamTipoSmbios;               
            // A label beginning with "Tipo" counts as not recognised and leaves null.
            r.RamTipo = smb > 0 && !HardwareService.TipoMemoria(smb).StartsWith("Tipo") ? HardwareService.TipoMemoria(smb) : null;
            r.GpuNome = h.Gpus.FirstOrDefault()?.Nome;
        }
        catch { }

        // Drive and adapter enumeration runs on the thread pool.
        await Task.Run(() =>
        {
            try
            {
                var discos = new List<DiscoResumo>();
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        double t = d.TotalSize, l = d.TotalFreeSpace;
                        // Skipping empty sizes also keeps Pct from dividing by zero.
                        if (t <= 0) continue;
                        discos.Add(new DiscoResumo
                        {
                            Letra = d.Name.TrimEnd('\\'), Rotulo = d.VolumeLabel ?? "",
                            TotalGB = Math.Round(t / 1073741824.0), LivreGB = Math.Round(l / 1073741824.0),
                            Pct = (int)((t - l) / t * 100)
                        });
                    }
                    catch { }
                }
                r.Discos = discos;
                r.ArmazenamentoResumo = discos.Count == 1 ? "1 unidade" : $"{discos.Count} unidades";
            }
            catch { }

            try
            {
                double melhor = 0;
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        if (n.OperationalStatus != OperationalStatus.Up) continue;
                        var t = n.NetworkInterfaceType;
                        if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) continue;
                        var props = n.GetIPProperties();
                        // Só conta a interface que tem rota padrão IPv4.
                        if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                            continue;
                        // Primeiro IPv4 que não seja APIPA (169.*) nem loopback.
                        if (r.IpLocal == null)
                        {
                            // Only the first routed interface with a usable address sets IpLocal.
                            var ip = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.") && !IPAddress.IsLoopback(u.Address));
                            if (ip != null) r.IpLocal = ip.Address.ToString();
                        }
                        if (n.Speed > melhor) melhor = n.Speed;   // maior velocidade de link entre as interfaces com rota
                    }
                    catch { }
                }
                // Speed is in bits/s: 866,700,000 shows as "867 Mbps", 1,000,000,000 as "1 Gbps" and
                // 2,500,000,000 as "2,5 Gbps".
                if (melhor > 0) r.LinkVeloc = melhor >= 1e9 ? Math.Round(melhor / 1e9, 1) + " Gbps" : Math.Round(melhor / 1e6) + " Mbps";
            }
            catch { }
        });

        // Endereço de fora: fica em cache por 10 min e usa o último valor conhecido quando a consulta falha.
        if (_ipPublico != null && (DateTime.Now - _ipPublicoQuando).TotalMinutes < 10) r.IpPublico = _ipPublico;
        else
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.ipify.org");
                req.Headers.UserAgent.ParseAdd("BelvaTia");
                using var resp = await Http.SendAsync(req);
                var ip = (await resp.Content.ReadAsStringAsync()).Trim();
                // Only a dotted quad is accepted and timestamped. Any other reply keeps the last
                // good value and retries on the next call.
                if (Regex.IsMatch(ip, @"^\d{1,3}(\.\d{1,3}){3}$")) { _ipPublico = ip; _ipPublicoQuando = DateTime.Now; r.IpPublico = ip; }
                else r.IpPublico = _ipPublico ?? "indisponível";
            }
            catch { r.IpPublico = _ipPublico ?? "indisponível"; }
        }

        return r;
    }

    // Temperatura da CPU (WMI root\WMI, em décimos de Kelvin). Nem toda placa expõe o sensor.
    private static DateTime _tempProxima = DateTime.MinValue;
    private static int _tempFalhas;

    /// <summary>Temperatura em °C, ou null. Depois de 3 falhas seguidas, deixa de tentar por 5 minutos.</summary>
    public static double? LerTemperatura()
    {
        // While the pause lasts, returns null without querying.
        if (DateTime.Now < _tempProxima) return null;
        double? r = null;
        try
        {
            using var s = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var zonas = s.Get();
            double dK = 0;                                  // várias zonas: pega a mais quente (maior valor)
            foreach (ManagementObject o in zonas)
            {
                // A missing property counts as 0 and cannot win the maximum.
                dK = Math.Max(dK, Convert.ToDouble(o["CurrentTemperature"] ?? 0));
                o.Dispose();
            }
            if (dK > 0)
            {
                // Example: 3132 tenths of Kelvin is 313.2 K, about 40 °C.
                double c = dK / 10.0 - 273.15;              // décimo de Kelvin -> Celsius
                // A value outside −50…150 °C is discarded and counts as a failure.
                if (c >= -50 && c <= 150) r = Math.Round(c, 1);
            }
        }
        catch { }
        if (r is null)
        {
            // The counter restarts after each pause, so three more failures are needed before the
            // next one.
            if (++_tempFalhas >= 3) { _tempProxima = DateTime.Now.AddMinutes(5); _tempFalhas = 0; }
        }
        else _tempFalhas = 0;
        return r;
    }
}
