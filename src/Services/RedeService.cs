/*
 * Reads the machine's network adapters and traffic counters, formats transfer rates, and scans the
 * active IPv4 subnet for devices. A scan picks one adapter that has an IPv4 address and a gateway.
 * It pings hosts around this PC and reads the ARP table through the native GetIpNetTable call,
 * then merges both into a sorted device list. It attaches names saved per MAC, resolves host names
 * and guesses a type for each device. Only one scan runs at a time, guarded by the Trava lock and
 * the _emCurso task, and the last successful scan is cached; SalvarDispositivo takes the same lock
 * to write the saved file and update the cached scan.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BelvaTia.Services;

/// <summary>
/// Rede local: adaptadores, contadores de tráfego e a varredura dos aparelhos conectados
/// (sub-rede IPv4 ativa, ping limitado, tabela ARP e DNS reverso). Apelido, confiança e
/// limite de cada aparelho ficam guardados por MAC em %LocalAppData%\BelvaTia.
/// </summary>
public static class RedeService
{
    /// <summary>
    /// One row of the list built by Adaptadores; the text fields hold display-ready values, and
    /// "--" marks a speed or address that could not be read.
    /// </summary>
    public class Adaptador
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";       // Wi-Fi | Cabo | Bluetooth | Virtual | Rede
        public string Status { get; set; } = "";
        public bool Ativo { get; set; }
        public string Velocidade { get; set; } = "--";
        public string IPv4 { get; set; } = "--";
    }

    /// <summary>
    /// One device found by a scan; the nickname, trust mark and limit are copied in from the
    /// per-MAC file when its MAC matches a saved key.
    /// </summary>
    public class Dispositivo
    {
        public string IP { get; set; } = "";
        public string MAC { get; set; } = "--";
        public string Host { get; set; } = "";
        public string Apelido { get; set; } = "";
        public string Fabricante { get; set; } = "";
        public string Tipo { get; set; } = "";
        /// <summary>
        /// Starts with the same glyph code that TipoDe returns for an unrecognised device.
        /// </summary>
        public string Glifo { get; set; } = "E967";
        public string Confianca { get; set; } = "";   // "" | confiavel | desconhecido
        public bool EsteComputador { get; set; }
        public bool Roteador { get; set; }
        public bool MacPrivado { get; set; }
        public bool Online { get; set; }
        /// <summary>
        /// -1 means no ping reply was received during the scan.
        /// </summary>
        public int LatenciaMs { get; set; } = -1;
        public int Limite { get; set; }               // Mbps, 0 = sem limite
        /// <summary>
        /// Sort key with the category (0 this PC, 1 router, 2 others) shifted into the high 32 bits
        /// and the IPv4 number below it. Sorting by it lists this PC, then the router, then
        /// everything else in address order.
        /// </summary>
        public long Ordem { get; set; }
    }

    /// <summary>
    /// Result of one scan; when Erro is set the other fields keep their defaults, and
    /// VarrerEGuardarAsync does not cache it.
    /// </summary>
    public class Varredura
    {
        public string Rede { get; set; } = "--";
        public string Interface { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string RoteadorUrl { get; set; } = "";
        public string? Erro { get; set; }
        public List<Dispositivo> Dispositivos { get; set; } = new();
    }

    // ===================== adaptadores e tráfego =====================

    public static List<Adaptador> Adaptadores()
    {
        // Lists every adapter except loopback and tunnel ones, including adapters that are down;
        // an adapter whose properties throw is skipped by the empty catch instead of failing the
        // whole list.
        var lista = new List<Adaptador>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                // Description and name are searched together, so a matching word in either one
                // decides the type.
                var desc = n.Description + " " + n.Name;
                // Only the first IPv4 unicast address is shown; an adapter that has only IPv6
                // addresses gets "--".
                var ip = n.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                long bps = n.Speed;
                // The type checks run in order: Bluetooth, then virtual or VPN words, then the
                // Wi-Fi interface type, then any Ethernet kind. A "vEthernet" adapter is therefore
                // Virtual even though its interface type is Ethernet. For speed, 1_000_000_000 bps
                // shows "1 Gbps", 100_000_000 shows "100 Mbps", and 0 or a negative value shows
                // "--".
                lista.Add(new Adaptador
                {
                    Nome = n.Name,
                    Tipo = Regex.IsMatch(desc, "Bluetooth", RegexOptions.IgnoreCase) ? "Bluetooth"
                         : Regex.IsMatch(desc, "Virtual|Hyper-V|vEthernet|VMware|VirtualBox|TAP-|WireGuard|VPN", RegexOptions.IgnoreCase) ? "Virtual"
                         : n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi"
                         : n.NetworkInterfaceType.ToString().Contains("Ethernet") ? "Cabo" : "Rede",
                    // Os nomes de estado do Windows ("Up", "Disconnected", "Not Present").
                    Status = n.OperationalStatus switch
                    {
                        OperationalStatus.Up => "Up",
                        OperationalStatus.Down => "Disconnected",
                        OperationalStatus.NotPresent => "Not Present",
                        var s => s.ToString(),
                    },
                    Ativo = n.OperationalStatus == OperationalStatus.Up,
                    Velocidade = bps >= 1_000_000_000 ? $"{bps / 1e9:0.#} Gbps" : bps > 0 ? $"{bps / 1e6:0} Mbps" : "--",
                    IPv4 = ip ?? "--",
                });
            }
            catch { }
        }
        return lista;
    }

    /// <summary>Bytes recebidos e enviados até agora, somando os adaptadores ligados (sem loopback e túnel).</summary>
    public static (double, double) Totais()
    {
        // The sums are cumulative counter values, so a rate comes from the difference between two
        // readings divided by the time between them; adapters that are down add nothing.
        double rx = 0, tx = 0;
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (n.OperationalStatus != OperationalStatus.Up
                    || n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var s = n.GetIPStatistics();
                rx += s.BytesReceived;
                tx += s.BytesSent;
            }
            catch { }
        }
        return (rx, tx);
    }

    /// <summary>
    /// A fixed pt-BR culture, so rates always use a comma for decimals and a dot for thousands,
    /// whatever the user's own culture is.
    /// </summary>
    static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Taxa em bits por segundo, como os planos de internet: 1.550.000 B/s dá "12,4 Mbps".
    /// A forma curta tira a casa decimal a partir de 10 ("12 Mbps").
    /// </summary>
    public static string FormatarTaxa(double bytesPorSeg, bool curto = false)
    {
        // Negative input is clamped to zero before bytes become bits. For example, 200 B/s is
        // 1,600 bits, below 1e6, so it shows "1,6 Kbps". With curto, 150,000 B/s is 1.2 Mbps and
        // still shows "1,2 Mbps", because the decimal is only dropped from 10 up.
        double bits = Math.Max(0, bytesPorSeg) * 8;
        var (v, u) = bits >= 1e9 ? (bits / 1e9, "Gbps") : bits >= 1e6 ? (bits / 1e6, "Mbps") : (bits / 1e3, "Kbps");
        return v.ToString(curto && v >= 10 ? "N0" : "N1", Br) + " " + u;
    }

    // ===================== varredura compartilhada =====================

    public static Varredura? UltimaVarredura { get; private set; }
    /// <summary>
    /// Local time of the last cached scan, compared with DateTime.Now for the 60-second freshness
    /// check.
    /// </summary>
    public static DateTime UltimaVarreduraEm { get; private set; }

    /// <summary>
    /// Guards _emCurso and the cache check so two callers cannot start two scans; SalvarDispositivo
    /// locks it too, so a save never overlaps the check.
    /// </summary>
    static readonly object Trava = new();
    /// <summary>
    /// The scan now running, or the last one started; a completed task here means no scan is in
    /// progress.
    /// </summary>
    static Task<Varredura>? _emCurso;

    /// <summary>
    /// Uma varredura só para todas as telas que pedem ao mesmo tempo: quem chega com uma em
    /// andamento espera por ela. Sem <paramref name="forcar"/>, uma varredura de menos de 60 s
    /// é devolvida direto. Passado o <paramref name="limite"/>, lança OperationCanceledException
    /// (a varredura continua e fica guardada para o próximo pedido).
    /// </summary>
    public static async Task<Varredura> VarrerCompartilhadoAsync(TimeSpan limite, bool forcar = false)
    {
        Task<Varredura> t;
        lock (Trava)
        {
            // A task that is null or already completed counts as not running, which lets a new
            // scan start below.
            bool andando = _emCurso is { IsCompleted: false };
            // With forcar the cache is skipped, but a scan already running is still shared instead
            // of starting a second one.
            if (!forcar && !andando && UltimaVarredura is { } u && (DateTime.Now - UltimaVarreduraEm).TotalSeconds < 60)
                return u;
            // The task is created inside the lock, so callers that arrive at the same time all get
            // the same one.
            if (!andando) _emCurso = VarrerEGuardarAsync();
            t = _emCurso!;
        }
        // The timeout only cancels this caller's wait. The scan task gets no token, so it keeps
        // running and still fills the cache when it ends.
        using var cts = new CancellationTokenSource(limite);
        return await t.WaitAsync(cts.Token);
    }

    static async Task<Varredura> VarrerEGuardarAsync()
    {
        // Task.Run moves the whole scan off the caller's thread, including its synchronous adapter
        // and ARP reads.
        var v = await Task.Run(VarrerAsync);
        // Só uma varredura com rede entra no cache: sem rede, o próximo pedido tenta de novo.
        if (v.Erro == null) { UltimaVarredura = v; UltimaVarreduraEm = DateTime.Now; }
        return v;
    }

    static uint IpParaNumero(IPAddress a) { var b = a.GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
    static IPAddress NumeroParaIp(uint v) => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

    static async Task<Varredura> VarrerAsync()
    {
        // o adaptador ativo: ligado, com IPv4 e gateway IPv4; cabo tem preferência
        var escolhido = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => (n, p: n.GetIPProperties()))
            .Select(x => (x.n, x.p,
                uni: x.p.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork),
                gw: x.p.GatewayAddresses.Select(g => g.Address)
                    .FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any))))
            .Where(x => x.uni != null && x.gw != null)
            .OrderBy(x => x.n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
            .FirstOrDefault();
        // When nothing qualifies, FirstOrDefault returns a default tuple whose adapter is null,
        // and that is how an empty selection is detected.
        if (escolhido.n == null)
            return new Varredura { Erro = "Nenhuma rede local ativa (cabo ou Wi-Fi) com roteador foi encontrada." };

        uint meu = IpParaNumero(escolhido.uni!.Address), gw = IpParaNumero(escolhido.gw!);
        uint mascara = IpParaNumero(escolhido.uni.IPv4Mask);
        int prefixo = System.Numerics.BitOperations.PopCount(mascara);
        uint rede = meu & mascara;
        var v = new Varredura
        {
            Rede = NumeroParaIp(rede) + "/" + prefixo,
            Interface = escolhido.n.Name,
            Gateway = NumeroParaIp(gw).ToString(),
        };

        // Ping limitado: no máximo a /24 em volta deste PC, 64 de cada vez.
        uint faixa = prefixo < 24 ? 0xFFFFFF00 : mascara;
        // faixa narrows wide networks to the /24 that holds this PC, so on a /16 only the
        // neighbours sharing its first three bytes are pinged. Replies land here keyed by address
        // with the round-trip time in ms; a concurrent dictionary is needed because the ping tasks
        // write from many threads.
        var respostas = new ConcurrentDictionary<uint, int>();
        // A /31 or /32 has no hosts between the network and broadcast addresses, so pinging is
        // skipped and only ARP is used.
        if (prefixo <= 30)
        {
            // At most 64 pings are in flight at once, and each one waits up to 800 ms.
            using var sem = new SemaphoreSlim(64);
            var pings = new List<Task>();
            for (uint h = (meu & faixa) + 1; h < (meu | ~faixa); h++)
            {
                if (h == meu) continue;
                // Copied into a local because a for-loop variable is shared by every lambda that
                // captures it; without the copy, tasks could ping the wrong address.
                uint alvo = h;
                pings.Add(Task.Run(async () =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        using var p = new Ping();
                        var r = await p.SendPingAsync(NumeroParaIp(alvo), 800);
                        // Only successful replies are recorded; timeouts and exceptions leave the
                        // address out.
                        if (r.Status == IPStatus.Success) respostas[alvo] = (int)r.RoundtripTime;
                    }
                    catch { }
                    finally { sem.Release(); }
                }));
            }
            await Task.WhenAll(pings);
        }
        // The router port probe starts here, runs alongside the ARP read and the name lookups, and
        // is awaited at the end.
        var urlRoteador = UrlRoteadorAsync(v.Gateway);

        // O ping preenche a tabela ARP até dos aparelhos que não respondem a ping.
        int indice = -1;
        // If the interface index cannot be read it stays -1, and LerArp then keeps entries from
        // every interface.
        try { indice = escolhido.p.GetIPv4Properties().Index; } catch { }
        var arp = LerArp(indice, rede, mascara);
        // This PC's MAC comes from its own adapter, because the ARP table has no entry for the
        // local address.
        string meuMac = FormatarMac(escolhido.n.GetPhysicalAddress().GetAddressBytes());

        // Every address seen by ARP or by ping, plus this PC, each appearing once in ascending
        // numeric order.
        var ips = new SortedSet<uint>(arp.Keys.Concat(respostas.Keys)) { meu };
        var salvos = LerSalvos();
        foreach (var ip in ips)
        {
            bool pc = ip == meu, roteador = ip == gw;
            bool temArp = arp.TryGetValue(ip, out var a);
            string mac = pc ? meuMac : temArp ? a.Mac : "--";
            // A set 0x02 bit in the first MAC byte marks a locally administered address, shown as
            // a private MAC. For example, "DA:..." has that bit set and is private, while "3C:..."
            // does not.
            bool privado = mac != "--" && (Convert.ToByte(mac[..2], 16) & 0x02) != 0;
            // A device counts as online if it is this PC, answered a ping, or has a dynamic ARP
            // entry; a static entry alone does not. Fabricante is blank without a MAC, "MAC
            // privado" for a private MAC, and "Desconhecido" when the prefix is not in the table.
            var d = new Dispositivo
            {
                IP = NumeroParaIp(ip).ToString(),
                MAC = mac,
                EsteComputador = pc,
                Roteador = roteador,
                MacPrivado = privado,
                Online = pc || respostas.ContainsKey(ip) || temArp && a.Dinamico,
                LatenciaMs = respostas.TryGetValue(ip, out var ms) ? ms : -1,
                Fabricante = mac == "--" ? "" : privado ? "MAC privado" : Fabricante(mac) ?? "Desconhecido",
                Ordem = (long)(pc ? 0 : roteador ? 1 : 2) << 32 | ip,
            };
            // Saved data is looked up by the displayed MAC; LerSalvos returns a case-insensitive
            // dictionary, so stored keys match regardless of letter case.
            if (salvos.TryGetValue(mac, out var s)) { d.Apelido = s.Apelido; d.Confianca = s.Confianca; d.Limite = s.Limite; }
            v.Dispositivos.Add(d);
        }

        // DNS reverso em paralelo, com teto de 3 s (nem todo aparelho tem nome)
        var nomes = v.Dispositivos.Select(d => Task.Run(async () =>
        {
            try
            {
                // A name equal to the address means no real name was found. Otherwise only the
                // part before the first dot is kept, so "tv-sala.lan" becomes "tv-sala".
                var n = (await Dns.GetHostEntryAsync(IPAddress.Parse(d.IP))).HostName;
                if (n != d.IP) d.Host = n.Split('.')[0];
            }
            catch { }
        })).ToArray();
        // Waits for all lookups or 3 seconds, whichever ends first; lookups still running after
        // that are not awaited, so types are chosen from whatever names arrived by then.
        await Task.WhenAny(Task.WhenAll(nomes), Task.Delay(3000));
        // This PC and the router get fixed types and glyphs; every other device goes through
        // TipoDe with its host name and manufacturer.
        foreach (var d in v.Dispositivos)
            (d.Tipo, d.Glifo) = d.EsteComputador ? ("Este computador", "E977") : d.Roteador ? ("Roteador", "E839") : TipoDe(d.Host, d.Fabricante);
        v.RoteadorUrl = await urlRoteador;
        return v;
    }

    /// <summary>A página do roteador: http na porta 80, senão https na 443; "" quando nenhuma responde.</summary>
    static async Task<string> UrlRoteadorAsync(string gw)
    {
        // Port 80 is tried before 443, each with an 800 ms connect timeout. The first port that
        // accepts a TCP connection decides the scheme, and no HTTP request is ever sent.
        foreach (var (porta, esquema) in new[] { (80, "http://"), (443, "https://") })
        {
            try
            {
                using var c = new TcpClient();
                using var cts = new CancellationTokenSource(800);
                await c.ConnectAsync(IPAddress.Parse(gw), porta, cts.Token);
                return esquema + gw;
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Joins the bytes as upper-case hex separated by colons, for example "0A:1B:2C:3D:4E:5F"; an
    /// empty address becomes "--".
    /// </summary>
    static string FormatarMac(byte[] b) => b.Length == 0 ? "--" : string.Join(":", b.Select(x => x.ToString("X2")));

    // ===================== tabela ARP =====================

    [DllImport("iphlpapi.dll")]
    static extern int GetIpNetTable(IntPtr tabela, ref int tamanho, bool ordenar);

    /// <summary>
    /// Entradas ARP da interface dentro da sub-rede, sem broadcast/multicast nem entradas
    /// inválidas (aparelho que não respondeu). MIB_IPNETROW: índice, tamanho do MAC, MAC[8],
    /// IP, tipo (3 = dinâmica, 4 = estática): 24 bytes.
    /// </summary>
    static Dictionary<uint, (string Mac, bool Dinamico)> LerArp(int indice, uint rede, uint mascara)
    {
        var r = new Dictionary<uint, (string, bool)>();
        int tam = 0;
        // The first call passes no buffer and only reports the needed size in tam; if tam is not
        // positive, the loop never runs and an empty dictionary is returned.
        GetIpNetTable(IntPtr.Zero, ref tam, true);
        // Up to three attempts, because the table can grow between the size query and the read;
        // the buffer is freed after every attempt, including those that retry.
        for (int tentativa = 0; tentativa < 3 && tam > 0; tentativa++)
        {
            var buf = Marshal.AllocHGlobal(tam);
            try
            {
                int erro = GetIpNetTable(buf, ref tam, true);
                if (erro == 122) continue;   // ERROR_INSUFFICIENT_BUFFER: a tabela cresceu, tenta com o novo tamanho
                if (erro != 0) break;
                // The buffer starts with a 4-byte entry count, and the rows follow at offset 4, 24
                // bytes each.
                int n = Marshal.ReadInt32(buf);
                for (int i = 0; i < n; i++)
                {
                    var linha = buf + 4 + i * 24;
                    int tipo = Marshal.ReadInt32(linha, 20);
                    // When the interface index is known, rows from other interfaces are skipped;
                    // only dynamic (3) and static (4) entries are kept.
                    if (indice >= 0 && Marshal.ReadInt32(linha) != indice || tipo is not (3 or 4)) continue;
                    // The declared MAC length is capped at the 8 bytes a row can hold.
                    var macB = new byte[Math.Min(8, Marshal.ReadInt32(linha, 4))];
                    Marshal.Copy(linha + 8, macB, 0, macB.Length);
                    // The address field is read as raw memory and passed through IPAddress, so it
                    // ends up in the same first-byte-highest numbering as the rest of the scan.
                    uint ip = IpParaNumero(new IPAddress((uint)Marshal.ReadInt32(linha, 16)));
                    // Keeps only addresses inside the subnet other than its broadcast address,
                    // whose MAC has at least 6 bytes, has the multicast bit clear and is not all
                    // zeros.
                    if ((ip & mascara) != rede || ip == (rede | ~mascara) || macB.Length < 6
                        || (macB[0] & 0x01) != 0 || macB.All(x => x == 0)) continue;   // broadcast/multicast ou vazio
                    // A later row for the same address overwrites an earlier one. Type 3 (dynamic)
                    // is what lets the scan count the device as online.
                    r[ip] = (FormatarMac(macB), tipo == 3);
                }
                break;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return r;
    }

    // ===================== fabricante e tipo =====================

    // Prefixos (OUI) dos fabricantes mais comuns em casa, com o tipo provável de aparelho.
    static readonly (string Nome, string Tipo, string Ouis)[] Fabricantes =
    {
        ("Apple", "Celular", "000393 000D93 28CFE9 F01898 ACBC32 A483E7 3C15C2"),
        ("Samsung", "Celular", "0012FB 5C0A5B 8C7712 F47B5E"),
        ("Xiaomi", "Celular", "640980 286C07 F8A45F"),
        ("Huawei", "Celular", "00E0FC 001882"),
        ("TP-Link", "Aparelho de rede", "001D0F 50C7BF F4F26D 14CC20 C04A00 98DAC4"),
        ("D-Link", "Aparelho de rede", "00055D 1C7EE5"),
        ("Netgear", "Aparelho de rede", "00146C A040A0"),
        ("ASUS", "Computador", "001A92 2C56DC 04D4C4"),
        ("Intel", "Computador", "001B21 3CA9F4"),
        ("Realtek", "Computador", "00E04C"),
        ("LG", "TV", "001C62"),
        ("Roku", "TV", "B0A737"),
        ("Sony", "Videogame", "00041F 00D9D1"),
        ("Nintendo", "Videogame", "001F32 98B6E9"),
        ("Google", "Alto-falante", "001A11 F4F5D8 546009"),
        ("Amazon", "Alto-falante", "44650D 74C246 F0272D"),
        ("Sonos", "Alto-falante", "000E58"),
        ("HP", "Impressora", "0017A4 3CD92B"),
        ("Epson", "Impressora", "64EB8C"),
        ("Brother", "Impressora", "001BA9"),
        ("Canon", "Impressora", "001E8F"),
        ("Philips Hue", "Casa inteligente", "001788"),
        ("Espressif", "Casa inteligente", "18FE34 240AC4 84F3EB"),
        ("Raspberry Pi", "Computador", "B827EB DCA632 E45F01"),
        ("Microsoft", "Computador", "00155D 7C1E52"),
        ("VMware", "Máquina virtual", "005056 000C29"),
        ("VirtualBox", "Máquina virtual", "080027"),
    };

    /// <summary>
    /// Flattens the table so that each prefix maps to its maker and likely type; a prefix listed
    /// twice would make ToDictionary throw when the class is first used.
    /// </summary>
    static readonly Dictionary<string, (string Nome, string Tipo)> PorOui =
        Fabricantes.SelectMany(f => f.Ouis.Split(' ').Select(o => (o, f))).ToDictionary(x => x.o, x => (x.f.Nome, x.f.Tipo));

    /// <summary>
    /// The first six hex digits of the MAC, with the colons removed, are the lookup key; an unknown
    /// prefix returns null.
    /// </summary>
    static string? Fabricante(string mac) =>
        PorOui.TryGetValue(mac.Replace(":", "")[..6], out var f) ? f.Nome : null;

    // Palavras do nome do aparelho que dizem o tipo; valem antes do fabricante.
    static readonly (string Padrao, string Tipo)[] PorNome =
    {
        ("iphone|android|galaxy|redmi|motorola|moto-|celular|phone|pixel", "Celular"),
        ("ipad|tablet", "Tablet"),
        ("smart-?tv|(^|[-_])tv|roku|chromecast|fire-?tv|bravia|webos|tizen", "TV"),
        ("print|impress|deskjet|laserjet|officejet|epson|brother|canon", "Impressora"),
        ("xbox|playstation|ps4|ps5|nintendo|switch", "Videogame"),
        ("echo|alexa|google-?home|nest|sonos|homepod", "Alto-falante"),
        ("laptop|notebook|macbook", "Notebook"),
        ("desktop|(^|[-_])pc|imac|workstation", "Computador"),
    };

    /// <summary>
    /// Every type used in PorNome and Fabricantes has an entry here, which the indexer in TipoDe
    /// relies on.
    /// </summary>
    static readonly Dictionary<string, string> Glifos = new()
    {
        ["Celular"] = "E8EA", ["Tablet"] = "E70A", ["TV"] = "E7F4", ["Impressora"] = "E749",
        ["Videogame"] = "E7FC", ["Alto-falante"] = "E7F5", ["Notebook"] = "E7F8", ["Computador"] = "E977",
        ["Casa inteligente"] = "E80F", ["Máquina virtual"] = "E950", ["Aparelho de rede"] = "E839",
    };

    /// <summary>
    /// Host-name patterns are tried first, in table order, so "galaxy-tablet" becomes Celular
    /// through the first pattern before the tablet rule is reached. Only when no name matches is
    /// the type taken from the maker. FirstOrDefault on these tuple arrays returns a default tuple
    /// whose Tipo is null, which falls through to the next option and finally to "Dispositivo".
    /// </summary>
    static (string Tipo, string Glifo) TipoDe(string host, string fabricante)
    {
        string? tipo = PorNome.FirstOrDefault(p => Regex.IsMatch(host, p.Padrao, RegexOptions.IgnoreCase)).Tipo
            ?? Fabricantes.FirstOrDefault(f => f.Nome == fabricante).Tipo;
        return tipo != null ? (tipo, Glifos[tipo]) : ("Dispositivo", "E967");
    }

    // ===================== dados guardados por MAC =====================

    class Salvo
    {
        public string Apelido { get; set; } = "";
        public string Confianca { get; set; } = "";
        public int Limite { get; set; }
    }

    /// <summary>
    /// Per-MAC data is stored in dispositivos.json inside PreferenciasService.PastaDados.
    /// </summary>
    static readonly string ArqSalvos = Path.Combine(PreferenciasService.PastaDados, "dispositivos.json");

    /// <summary>
    /// Normalises a MAC to the colon-separated upper-case form that FormatarMac produces, so
    /// "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF".
    /// </summary>
    static string ChaveMac(string mac) => mac.Trim().ToUpperInvariant().Replace('-', ':');

    static Dictionary<string, Salvo> LerSalvos()
    {
        // A missing, unreadable or invalid file yields an empty dictionary; in both cases keys are
        // compared ignoring case.
        try
        {
            if (File.Exists(ArqSalvos))
            {
                var d = JsonConvert.DeserializeObject<Dictionary<string, Salvo>>(File.ReadAllText(ArqSalvos));
                if (d != null) return new Dictionary<string, Salvo>(d, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        return new Dictionary<string, Salvo>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Grava apelido, marca de confiança e limite do aparelho. null (apelido/marca) e -1 (limite)
    /// mantêm o que já estava guardado. Devolve o estado guardado depois da gravação.
    /// </summary>
    public static (string? apelido, string? confianca, int limite) SalvarDispositivo(string mac, string? apelido, string? marca, int limite)
    {
        // The same lock as the scan start, so concurrent saves do not overwrite each other's
        // read-modify-write of the file.
        lock (Trava)
        {
            var salvos = LerSalvos();
            var chave = ChaveMac(mac);
            // A MAC seen for the first time gets a fresh entry with empty values and a limit of 0.
            if (!salvos.TryGetValue(chave, out var s)) salvos[chave] = s = new Salvo();
            if (apelido != null) s.Apelido = apelido;
            if (marca != null) s.Confianca = marca;
            if (limite >= 0) s.Limite = limite;
            ArquivoUtil.GravarSeguro(ArqSalvos, JsonConvert.SerializeObject(salvos, Formatting.Indented));
            // a varredura em cache (que as telas mostram sem varrer de novo) passa a ver o novo estado
            foreach (var d in UltimaVarredura?.Dispositivos ?? new())
                if (d.MAC == chave) { d.Apelido = s.Apelido; d.Confianca = s.Confianca; d.Limite = s.Limite; }
            // An empty nickname or mark is returned as null, so callers can tell that nothing is
            // saved; the limit is returned as stored, where 0 means no limit.
            return (s.Apelido.Length > 0 ? s.Apelido : null, s.Confianca.Length > 0 ? s.Confianca : null, s.Limite);
        }
    }
}
