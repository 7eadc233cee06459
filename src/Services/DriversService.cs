/*
 * Lists the machine's devices through WMI, finds newer drivers on Windows Update and on NVIDIA's
 * public download service, installs chosen Windows Update drivers, and exports installed driver
 * packages with pnputil. LerDispositivos merges two WMI queries into Dispositivo records.
 * BuscarWindowsUpdate and BuscarNvidiaAsync turn remote results into DriverNovo records, and the
 * UpdateId of a Windows Update entry is what Instalar later takes back. Windows Update objects are
 * late-bound COM objects reached through reflection helpers, and a download and install must run
 * on the session that did the search. The only shared state is one static HttpClient and an NVIDIA
 * product list cached on first lookup.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BelvaTia.Services;

/// <summary>
/// Drivers: dispositivos instalados (WMI), drivers novos (Windows Update e NVIDIA), instalação com ponto de restauração e backup.
/// </summary>
public static class DriversService
{
    /// <summary>Classes de dispositivo que contam como principais quando estão num barramento real.</summary>
    private static readonly string[] ClassesChave = new[]
    { "DISPLAY", "NET", "MEDIA", "BLUETOOTH", "CAMERA", "IMAGE", "SCSIADAPTER", "HDC", "PRINTER", "BIOMETRIC" };

    /// <summary>
    /// One client serves every NVIDIA request; it is built by CriarHttp when the type initializes,
    /// with a 25-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = CriarHttp();

    // ── Dispositivos (Win32_PnPEntity, PNPDeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode) ──

    public class Dispositivo
    {
        public string Id { get; set; } = "";      // PNPDeviceID / P&P ID
        public string Nome { get; set; } = "";
        public string Classe { get; set; } = "";
        public string Categoria { get; set; } = "Outros";
        public string Fabricante { get; set; } = "";
        public string Provedor { get; set; } = "";
        public string Versao { get; set; } = "";
        public DateTime? Data { get; set; }
        public string Inf { get; set; } = "";
        public bool Assinado { get; set; }
        public bool TemDriver { get; set; }
        public bool Principal { get; set; }
        public int Problema { get; set; }
        public List<string> HardwareIds { get; set; } = new();
        public List<string> CompatibleIds { get; set; } = new();

        /// <summary>Driver do próprio Windows — não vale oferecer atualização.</summary>
        public bool DoWindows => Provedor.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Codes 22 and 45 are kept out of the problem flag. Code 22 is reported through
        /// Desativado, and LerDispositivos drops code 45 entries, so any other non-zero code counts
        /// as a problem.
        /// </summary>
        public bool ComProblema => Problema != 0 && Problema != 22 && Problema != 45;
        public bool Desativado => Problema == 22;
        /// <summary>Placa de vídeo PCI rodando com o driver genérico da Microsoft.</summary>
        public bool VideoGenerico => Classe == "DISPLAY" && Id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)
                                     && DoWindows;
        /// <summary>
        /// Reads the four hex digits after VEN_ or VID_ in the device ID and uppercases them.
        /// "USB\VID_1a2b&amp;PID_0001" gives "1A2B"; an ID with neither marker gives "".
        /// </summary>
        public string Vendor
        {
            get
            {
                var m = Regex.Match(Id, @"(?:VEN|VID)_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
            }
        }
    }

    /// <summary>
    /// Short wrappers so the rest of the file reads WMI through WmiUtil.
    /// </summary>
    private static List<ManagementBaseObject> Wmi(string consulta) => WmiUtil.Consultar(consulta);
    private static string Texto(ManagementBaseObject o, string campo) => WmiUtil.Texto(o, campo);
    private static string[] Lista(ManagementBaseObject o, string campo) => WmiUtil.Lista(o, campo);

    private static DateTime? DataWmi(string v)
    {
        // WMI datetime strings start with yyyyMMdd, so only the first eight characters are parsed.
        // Shorter or unparsable text gives null instead of throwing.
        return v.Length >= 8 && DateTime.TryParseExact(v[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// Maps a PnP class to the category label shown for the device. Matching ignores case because
    /// the input is uppercased first; null becomes "", and unknown classes fall to "Outros".
    /// </summary>
    public static string Categoria(string classe) => (classe ?? "").ToUpperInvariant() switch
    {
        "DISPLAY" => "Vídeo",
        "MEDIA" or "AUDIOENDPOINT" => "Áudio",
        "NET" => "Rede",
        "BLUETOOTH" => "Bluetooth",
        "HDC" or "DISKDRIVE" or "SCSIADAPTER" => "Armazenamento",
        "PROCESSOR" or "EXTENSION" or "SYSTEM" or "COMPUTER" or "FIRMWARE" or "SOFTWARECOMPONENT" => "Chipset e sistema",
        "USB" or "USBDEVICE" => "USB",
        "MOUSE" or "HIDCLASS" or "KEYBOARD" => "Periféricos",
        "IMAGE" or "CAMERA" => "Câmera",
        "PRINTER" => "Impressão",
        "MONITOR" => "Monitor",
        "BATTERY" => "Energia",
        "BIOMETRIC" or "SECURITYDEVICES" or "SMARTCARDREADER" => "Segurança",
        "SENSOR" => "Sensores",
        _ => "Outros",
    };

    /// <summary>Lê os dispositivos. Junta a lista PnP (com o código de problema) com os drivers assinados (versão, data, provedor).</summary>
    public static List<Dispositivo> LerDispositivos()
    {
        // Both WMI queries run in parallel on the thread pool. The signed-driver query supplies
        // the version, date, provider and INF that Win32_PnPEntity lacks.
        var tPnp = Task.Run(() => Wmi("SELECT PNPDeviceID, Name, PNPClass, Manufacturer, ConfigManagerErrorCode, HardwareID, CompatibleID FROM Win32_PnPEntity"));
        var tSig = Task.Run(() => Wmi("SELECT DeviceID, DeviceName, DeviceClass, Manufacturer, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned FROM Win32_PnPSignedDriver"));
        // Waits at most 60 seconds and swallows a failure from either query. Each result below is
        // used only if its own task completed successfully, so one failed query still leaves the
        // other's data.
        try { Task.WaitAll(new Task[] { tPnp, tSig }, TimeSpan.FromSeconds(60)); } catch { }

        // Keyed by device ID, ignoring case, so rows can be joined to PNPDeviceID below.
        var drivers = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        if (tSig.IsCompletedSuccessfully)
            foreach (var d in tSig.Result)
            {
                var id = Texto(d, "DeviceID");
                if (id.Length > 0) drivers[id] = d;     // o último com o mesmo ID vence
            }

        var lista = new List<Dispositivo>();
        if (tPnp.IsCompletedSuccessfully)
            foreach (var o in tPnp.Result)
            {
                var id = Texto(o, "PNPDeviceID");
                if (id.Length == 0) continue;

                var codigo = 0;
                // A missing or non-numeric error code stays 0, which means no problem.
                try { codigo = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0); } catch { }
                if (codigo == 45) continue;   // desconectado agora

                var d = new Dispositivo
                {
                    Id = id,
                    Nome = Texto(o, "Name"),
                    Classe = Texto(o, "PNPClass").ToUpperInvariant(),
                    Fabricante = Texto(o, "Manufacturer"),
                    Problema = codigo,
                };
                // IDs are copied into plain lists, so the record keeps them after the WMI objects
                // are disposed at the end.
                d.HardwareIds.AddRange(Lista(o, "HardwareID"));
                d.CompatibleIds.AddRange(Lista(o, "CompatibleID"));

                // A device without a signed-driver row keeps an empty provider and version, and
                // TemDriver stays false.
                if (drivers.TryGetValue(id, out var sig))
                {
                    // PnP data wins for name and class. The signed-driver manufacturer replaces
                    // the PnP one only when it is non-empty.
                    if (d.Nome.Length == 0) d.Nome = Texto(sig, "DeviceName");
                    if (d.Classe.Length == 0) d.Classe = Texto(sig, "DeviceClass").ToUpperInvariant();
                    var fabricante = Texto(sig, "Manufacturer");
                    if (fabricante.Length > 0) d.Fabricante = fabricante;
                    d.Provedor = Texto(sig, "DriverProviderName");
                    d.Versao = Texto(sig, "DriverVersion");
                    d.Data = DataWmi(Texto(sig, "DriverDate"));
                    d.Inf = Texto(sig, "InfName");
                    d.Assinado = Texto(sig, "IsSigned").Equals("True", StringComparison.OrdinalIgnoreCase);
                    // A device counts as having a driver only when a version string was found.
                    d.TemDriver = d.Versao.Length > 0;
                }
                if (d.Nome.Length == 0) d.Nome = "Dispositivo desconhecido";
                // The category is computed after the class may have been filled in from the driver
                // row.
                d.Categoria = Categoria(d.Classe);

                // Principal: com problema; vídeo fora de ROOT\ e SWD\; ou chave de barramento real
                // (PCI\, HDAUDIO\, USB\VID_, INTELAUDIO\) de uma classe principal ou com driver de fabricante.
                var idUp = id.ToUpperInvariant();
                bool chaveReal = idUp.StartsWith(@"PCI\") || idUp.StartsWith(@"HDAUDIO\") || idUp.StartsWith(@"USB\VID_") || idUp.StartsWith(@"INTELAUDIO\");
                // Worked case: a device with ID "USB\VID_...", class "USB", a Microsoft-provided
                // driver and error code 0 is not principal, because USB is not in ClassesChave and
                // the driver is Windows'. The same device with a third-party provider would be
                // principal.
                d.Principal = d.ComProblema
                           || (d.Classe == "DISPLAY" && !idUp.StartsWith(@"ROOT\") && !idUp.StartsWith(@"SWD\"))
                           || (chaveReal && (ClassesChave.Contains(d.Classe) || (d.TemDriver && !d.DoWindows)));
                lista.Add(d);
            }

        // WMI objects from both queries are disposed only after their values were copied into
        // Dispositivo records.
        foreach (var t in new[] { tPnp, tSig })
            if (t.IsCompletedSuccessfully)
                foreach (var o in t.Result) o.Dispose();
        return lista;
    }

    // ── Windows Update (Microsoft.Update.*, via COM) ──────────────────────

    private static object? Get(object o, string nome, params object?[] args)
        => o.GetType().InvokeMember(nome, System.Reflection.BindingFlags.GetProperty, null, o, args);
    /// <summary>
    /// Put and Call, like Get above, use late-bound reflection on the COM object. An error thrown
    /// inside the COM member arrives wrapped, which is why ErroWu unwraps to the innermost
    /// exception.
    /// </summary>
    private static void Put(object o, string nome, object? valor)
        => o.GetType().InvokeMember(nome, System.Reflection.BindingFlags.SetProperty, null, o, new[] { valor });
    private static object? Call(object o, string nome, params object?[] args)
        => o.GetType().InvokeMember(nome, System.Reflection.BindingFlags.InvokeMethod, null, o, args);
    private static string GetS(object o, string nome)
    {
        // Any failure or null value becomes "", so reading optional update fields never throws.
        try { return Convert.ToString(Get(o, nome))?.Trim() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Throws with a readable message when the ProgID is not registered or the object cannot be
    /// created.
    /// </summary>
    private static object NovoCom(string progId)
        => Activator.CreateInstance(Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException("O Windows Update não está disponível neste computador."))
           ?? throw new InvalidOperationException("Não foi possível abrir o Windows Update.");

    /// <summary>Sessão de busca com o servidor oficial. A sessão precisa viver até o fim — a busca, o download e a instalação usam a mesma.</summary>
    private static object NovaBusca(out object sessao)
    {
        sessao = NovoCom("Microsoft.Update.Session");
        // Setters on the session and the searcher are best effort. A failed setter leaves that
        // object's default in place, and the search still proceeds.
        try { Put(sessao, "ClientApplicationID", "BelvaTia"); } catch { }
        var busca = Call(sessao, "CreateUpdateSearcher") ?? throw new InvalidOperationException("Não foi possível iniciar a busca no Windows Update.");
        try { Put(busca, "ServerSelection", 2); } catch { }     // ssWindowsUpdate — o catálogo oficial de drivers
        try { Put(busca, "Online", true); } catch { }
        return busca;
    }

    /// <summary>
    /// Walks a COM collection by index from 0 to Count-1. If Count cannot be read, nothing is
    /// yielded; an item that fails to load or is null is skipped without ending the loop.
    /// </summary>
    private static IEnumerable<object> Itens(object colecao)
    {
        var n = 0;
        try { n = Convert.ToInt32(Get(colecao, "Count")); } catch { }
        for (var i = 0; i < n; i++)
        {
            object? it = null;
            try { it = Get(colecao, "Item", i); } catch { }
            if (it != null) yield return it;
        }
    }

    /// <summary>
    /// Describes an offered driver from either source. Windows Update fills UpdateId, NVIDIA fills
    /// Url, and each leaves the other's field empty.
    /// </summary>
    public class DriverNovo
    {
        public string Origem { get; set; } = "";     // WindowsUpdate | NVIDIA
        public string UpdateId { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Versao { get; set; } = "";
        public DateTime? Data { get; set; }
        public string Provedor { get; set; } = "";
        public string Modelo { get; set; } = "";
        public string Classe { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string Descricao { get; set; } = "";
        /// <summary>
        /// Display text: a formatted MB or KB value for Windows Update, and the service's own size
        /// text for NVIDIA.
        /// </summary>
        public string Tamanho { get; set; } = "";
        public string Url { get; set; } = "";
        public string UrlDetalhes { get; set; } = "";

        /// <summary>Atualização de firmware, não de driver.</summary>
        public bool Firmware => Classe.Equals("Firmware", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies an update's driver fields into a DriverNovo. Each property read is guarded, so a
    /// missing property leaves its field empty instead of dropping the update.
    /// </summary>
    private static DriverNovo LerUpdate(object u)
    {
        var n = new DriverNovo
        {
            Origem = "WindowsUpdate",
            Titulo = GetS(u, "Title"),
            Provedor = GetS(u, "DriverProvider"),
            Modelo = GetS(u, "DriverModel"),
            Classe = GetS(u, "DriverClass"),
            HardwareId = GetS(u, "DriverHardwareID"),
            Descricao = GetS(u, "Description"),
        };
        try { var id = Get(u, "Identity"); if (id != null) n.UpdateId = GetS(id, "UpdateID"); } catch { }
        try
        {
            var dv = Get(u, "DriverVerDate");
            // Only a DateTime later than 1990 is kept; anything else leaves Data null.
            if (dv is DateTime d && d.Year > 1990) n.Data = d;
        }
        catch { }
        try
        {
            var bytes = Convert.ToDecimal(Get(u, "MaxDownloadSize"));
            // Sizes of 1,048,576 bytes or more show in MB with one decimal, smaller ones in whole
            // KB. For example, 2,621,440 bytes gives 2.5 MB and 512,000 bytes gives 500 KB; the
            // decimal separator follows the current culture.
            if (bytes > 0) n.Tamanho = bytes >= 1048576m ? $"{bytes / 1048576m:F1} MB" : $"{bytes / 1024m:F0} KB";
        }
        catch { }
        // The first dotted number with three or four parts in the title becomes the version, so
        // "... - 31.0.101.4502" yields "31.0.101.4502". A title without one leaves Versao empty.
        var m = Regex.Match(n.Titulo, @"\b\d+(?:\.\d+){2,3}\b");
        if (m.Success) n.Versao = m.Value;
        if (n.Modelo.Length == 0) n.Modelo = n.Titulo;
        try { n.UrlDetalhes = GetS(u, "SupportUrl"); } catch { }
        return n;
    }

    /// <summary>Drivers que o Windows Update oferece para esta máquina.</summary>
    public static List<DriverNovo> BuscarWindowsUpdate()
    {
        // The session is thrown away here because only the search is needed; Instalar opens its
        // own.
        var busca = NovaBusca(out _);
        object resultado;
        try
        {
            // The criteria ask only for driver updates that are not installed and not hidden. A
            // search error is rethrown with a readable message from ErroWu.
            resultado = Call(busca, "Search", "IsInstalled=0 and Type='Driver' and IsHidden=0")!;
        }
        catch (Exception ex) { throw new InvalidOperationException(ErroWu(ex)); }

        var lista = new List<DriverNovo>();
        var updates = Get(resultado, "Updates");
        if (updates != null)
            foreach (var u in Itens(updates))
                try { var d = LerUpdate(u); if (d.UpdateId.Length > 0) lista.Add(d); } catch { /* update malformado — ignora */ }
        return lista;
    }

    private static string ErroWu(Exception ex)
    {
        // The innermost exception carries the real COM error, and its HResult picks the message.
        // Known codes map to fixed texts; others show the hex code with the exception message.
        var e = ex;
        while (e.InnerException != null) e = e.InnerException;
        // The uint cast lets negative HResult values match the hex literals and print as eight hex
        // digits.
        var codigo = (uint)e.HResult;
        return codigo switch
        {
            0x80072EE7 or 0x80072EFD or 0x8024401C or 0x8024402C => "Sem conexão com os servidores do Windows Update. Verifique a internet.",
            0x8024002E or 0x80240440 => "O Windows Update está bloqueado por uma política do computador (empresa ou WSUS).",
            0x80070422 => "O serviço Windows Update está desativado. Ative-o na aba Serviços (wuauserv) e tente de novo.",
            _ => $"O Windows Update respondeu com erro 0x{codigo:X8}: {e.Message}",
        };
    }

    // ── Instalação (Windows Update) ──

    private static void Progresso(string? arquivo, int pct, string fase)
    {
        // Without a progress file the call does nothing.
        if (string.IsNullOrEmpty(arquivo)) return;
        // Overwrites the file each time, so it holds only the latest "percent|phase" text, such as
        // "54|Instalando 1 de 1: ...". Write errors are ignored, so progress reporting never stops
        // an install.
        try { File.WriteAllText(arquivo, $"{pct}|{fase}", Encoding.UTF8); } catch { }
    }

    /// <summary>Cria um ponto de restauração do sistema antes de instalar drivers.</summary>
    public static bool CriarPontoRestauracao(string descricao)
    {
        try
        {
            // Calls CreateRestorePoint on the SystemRestore WMI class in root\default; any
            // exception yields false.
            using var cls = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var @params = cls.GetMethodParameters("CreateRestorePoint");
            @params["Description"] = descricao;
            @params["RestorePointType"] = 10;   // DEVICE_DRIVER_INSTALL
            @params["EventType"] = 100;         // BEGIN_SYSTEM_CHANGE
            using var r = cls.InvokeMethod("CreateRestorePoint", @params, null);
            // A null result defaults to 1, so a missing return value counts as not created.
            return Convert.ToUInt32(r?["ReturnValue"] ?? 1u) == 0;   // 0 = criado
        }
        catch { return false; }
    }

    /// <summary>
    /// Instalados holds the UpdateIDs that installed; Falhas holds one readable message per
    /// failure.
    /// </summary>
    public class ResultadoInstalacao
    {
        public List<string> Instalados { get; set; } = new();
        public List<string> Falhas { get; set; } = new();
        public bool PontoCriado { get; set; }
        public bool Reiniciar { get; set; }
    }

    /// <summary>
    /// Baixa e instala os drivers pedidos (UpdateIDs do Windows Update), um por vez, opcionalmente depois de criar
    /// um ponto de restauração.
    /// </summary>
    public static ResultadoInstalacao Instalar(List<string> ids, bool criarPonto, string? arquivoProgresso)
    {
        var res = new ResultadoInstalacao();
        // Keeps only distinct GUID strings. This also limits the UpdateID filter built below to
        // GUID text inside its quotes.
        ids = ids.Where(i => Guid.TryParse(i, out _)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0)
        {
            res.Falhas.Add("Nenhum driver válido foi informado.");
            return res;
        }

        if (criarPonto)
        {
            Progresso(arquivoProgresso, 2, "Criando ponto de restauração");
            // Installation goes on even if the restore point fails; the outcome is only recorded
            // in PontoCriado.
            res.PontoCriado = CriarPontoRestauracao("BelvaTia - atualização de drivers");
        }

        Progresso(arquivoProgresso, 6, "Localizando os drivers no Windows Update");
        // This same session object creates the downloader and the installer below.
        var busca = NovaBusca(out var sessao);
        var updates = new List<object>();
        try
        {
            // First tries a search for just the requested IDs, joined with "or". A failure or an
            // empty result falls back to scanning all pending drivers.
            var col = Get(Call(busca, "Search", string.Join(" or ", ids.Select(i => "UpdateID='" + i + "'")))!, "Updates");
            if (col != null) updates.AddRange(Itens(col));
        }
        catch { /* cai na busca geral logo abaixo */ }
        if (updates.Count == 0)
        {
            // Busca todos os drivers não instalados e casa pelo identificador do update.
            var col = Get(Call(busca, "Search", "IsInstalled=0 and Type='Driver' and IsHidden=0")!, "Updates");
            if (col != null)
                foreach (var u in Itens(col))
                {
                    var uid = "";
                    try { var id = Get(u, "Identity"); if (id != null) uid = GetS(id, "UpdateID"); } catch { }
                    // Keeps only updates whose UpdateID is among the requested IDs, ignoring case.
                    if (ids.Contains(uid, StringComparer.OrdinalIgnoreCase)) updates.Add(u);
                }
        }
        if (updates.Count == 0)
        {
            res.Falhas.Add("Os drivers não estão mais disponíveis no Windows Update (talvez já tenham sido instalados).");
            return res;
        }

        var reboot = false;
        var total = updates.Count;
        for (var i = 0; i < total; i++)
        {
            var u = updates[i];
            var titulo = GetS(u, "Title");
            var uid = "";
            try { var id = Get(u, "Identity"); if (id != null) uid = GetS(id, "UpdateID"); } catch { }
            // The update loop reports progress from 10 to 98. Each update gets a base of 10 +
            // 88*i/total and a band of 88/total, and installing is reported halfway into the band.
            // With total 3 the bases are 10, 39 and 68 with a band of 29, so installs report 24,
            // 53 and 82.
            var baseP = 10 + 88 * i / total;
            var faixa = 88 / total;
            try
            {
                try
                {
                    // Accepts the EULA when it is not already accepted. A failure is ignored and
                    // would surface as a failed install.
                    if (!(Get(u, "EulaAccepted") is bool aceita && aceita)) Call(u, "AcceptEula");
                }
                catch { }

                // Each update gets its own collection and its own download and install pass, so
                // one failed driver is recorded and the loop moves on to the next.
                var col = NovoCom("Microsoft.Update.UpdateColl");
                Call(col, "Add", u);

                Progresso(arquivoProgresso, baseP, $"Baixando {i + 1} de {total}: {titulo}");
                var downloader = Call(sessao, "CreateUpdateDownloader")!;
                Put(downloader, "Updates", col);
                Call(downloader, "Download");

                Progresso(arquivoProgresso, baseP + faixa / 2, $"Instalando {i + 1} de {total}: {titulo}");
                var installer = Call(sessao, "CreateUpdateInstaller")!;
                try { Put(installer, "AllowSourcePrompts", false); } catch { }
                Put(installer, "Updates", col);
                var r = Call(installer, "Install")!;
                var rc = Convert.ToInt32(Get(r, "ResultCode"));
                try { if (Get(r, "RebootRequired") is bool rb && rb) reboot = true; } catch { }

                // Result codes 2 and 3 count as installed. Any other code adds a failure message,
                // with the result's HResult when it can be read.
                if (rc is 2 or 3) res.Instalados.Add(uid);
                else
                {
                    var cod = "";
                    try { cod = $" (código 0x{(uint)Convert.ToInt32(Get(r, "HResult")):X8})"; } catch { }
                    res.Falhas.Add(titulo + ": a instalação não terminou" + cod + ".");
                }
            }
            catch (Exception ex) { res.Falhas.Add(titulo + ": " + ErroWu(ex)); }
        }
        // Reiniciar is set if any single install reported that a restart is needed.
        if (reboot) res.Reiniciar = true;
        Progresso(arquivoProgresso, 100, "Concluído");
        return res;
    }

    // ── NVIDIA (GeForce / Quadro / RTX Workstation) ────────────────────────

    private static HttpClient CriarHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        // A User-Agent that fails to parse is skipped, and requests go out without it.
        try { h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) BelvaTia/1.0"); } catch { }
        return h;
    }

    /// <summary>Tira o prefixo "NVIDIA", junta os espaços e põe em maiúsculas.</summary>
    private static string NormalizarGpu(string nome) => Regex.Replace(Regex.Replace(nome ?? "", @"^\s*NVIDIA\s+", "", RegexOptions.IgnoreCase), @"\s+", " ").Trim().ToUpperInvariant();

    /// <summary>32.0.15.5387 vira 553.87 — a versão da NVIDIA são os últimos cinco dígitos da versão do Windows.</summary>
    public static string VersaoNvidia(string versaoWindows)
    {
        // Keeps only the digits, takes the last five, and puts a dot after the first three,
        // dropping leading zeros. "27.21.14.6079" becomes "2721146079", then "46079", then
        // "460.79". Fewer than five digits gives "".
        var d = new string((versaoWindows ?? "").Where(char.IsDigit).ToArray());
        if (d.Length < 5) return "";
        var resto = d[^5..];
        return $"{int.Parse(resto[..3])}.{resto[3..]}";
    }

    /// <summary>
    /// Product list cached for the process after the first successful download. Each entry holds
    /// the display name and the two IDs the driver lookup needs.
    /// </summary>
    private static List<(string Nome, string PSID, string PFID)>? _nvProdutos;

    /// <summary>
    /// Driver novo para a GPU informada no site da NVIDIA: acha o produto na lista oficial e pede o link de download
    /// do driver WHQL mais recente para o Windows.
    /// </summary>
    public static async Task<DriverNovo?> BuscarNvidiaAsync(string nomeGpu)
    {
        // A failed download or parse throws out of this method and leaves the cache null, so the
        // next call tries again.
        if (_nvProdutos == null)
        {
            var xml = await Http.GetStringAsync("https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3");
            // Entries missing a name, parent ID or value are dropped.
            _nvProdutos = XDocument.Parse(xml).Descendants("LookupValue")
                .Select(e => (Nome: (string?)e.Element("Name") ?? "", PSID: (string?)e.Attribute("ParentID") ?? "", PFID: (string?)e.Element("Value") ?? ""))
                .Where(x => x.Nome.Length > 0 && x.PSID.Length > 0 && x.PFID.Length > 0).ToList();
        }

        // Tries an exact match on normalized names first; "NVIDIA  GeForce   RTX 3060" normalizes
        // to "GEFORCE RTX 3060".
        var alvo = NormalizarGpu(nomeGpu);
        var achado = _nvProdutos.FirstOrDefault(x => NormalizarGpu(x.Nome) == alvo);
        // FirstOrDefault on a tuple list returns a default tuple whose Nome is null, hence the
        // null check. The fallback takes the longest product name contained in the GPU name, so a
        // more specific entry beats a shorter one inside it.
        if (achado.Nome == null || achado.Nome.Length == 0)
            achado = _nvProdutos.Where(x => alvo.Contains(NormalizarGpu(x.Nome)))
                                .OrderByDescending(x => x.Nome.Length).FirstOrDefault();
        if (achado.Nome == null || achado.Nome.Length == 0) return null;

        // Sends the matched product's PSID and PFID, asking for a single non-beta WHQL result.
        var url = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php"
                  + "?func=DriverManualLookup&psid=" + achado.PSID + "&pfid=" + achado.PFID + "&osID=57&languageCode=1033"
                  + "&beta=0&isWHQL=1&dltype=-1&dch=1&upCRD=0&sort1=0&numberOfResults=1";
        var jo = Newtonsoft.Json.Linq.JObject.Parse(await Http.GetStringAsync(url));
        // The newest driver is read from downloadInfo in the first IDS entry. A missing entry or
        // version returns null instead of throwing.
        var item = jo["IDS"]?.FirstOrDefault()?[ "downloadInfo"];
        var versao = item?["Version"]?.ToString() ?? "";
        if (versao.Length == 0) return null;

        var n = new DriverNovo
        {
            Origem = "NVIDIA",
            Versao = versao,
            Titulo = Uri.UnescapeDataString(item?["Name"]?.ToString() ?? "GeForce Game Ready Driver"),
            Provedor = "NVIDIA",
            Modelo = achado.Nome,
            Classe = "Display",
            Url = item?["DownloadURL"]?.ToString() ?? "",
            UrlDetalhes = item?["DetailsURL"]?.ToString() ?? "",
            Tamanho = item?["DownloadURLFileSize"]?.ToString() ?? "",
        };
        // The release date is parsed in invariant culture as weekday, month abbreviation, a one-
        // or two-digit day, and year. Any other form leaves Data null.
        if (DateTime.TryParseExact(item?["ReleaseDateTime"]?.ToString() ?? "",
                new[] { "ddd MMM d, yyyy", "ddd MMM dd, yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt)) n.Data = dt;
        return n;
    }

    /// <summary>
    /// Converts the installed Windows version to the vendor's form and compares both as Version.
    /// Installed "32.0.15.5387" is 553.87, so a site version "560.94" is newer; either side
    /// unparsable gives false.
    /// </summary>
    public static bool NvidiaMaisNova(string instaladaWindows, string site)
        => Version.TryParse(VersaoNvidia(instaladaWindows), out var a) && Version.TryParse(site, out var b) && b > a;

    // ── Atualização da placa-mãe e dos outros fabricantes ──────────────────

    /// <summary>
    /// Endereço do fabricante onde baixar o driver deste dispositivo: vídeo NVIDIA/AMD/Intel, rede e Bluetooth Intel;
    /// o resto vai para a página da placa-mãe.
    /// </summary>
    public static (string Fabricante, string Url) SiteFabricante(Dispositivo d)
    {
        // Display devices are routed by vendor code to one of three vendor pages, and one of those
        // codes also routes network and Bluetooth devices. Everything else, including a null
        // device, goes to the motherboard page.
        if (d != null && d.Classe == "DISPLAY")
            switch (d.Vendor)
            {
                case "10DE": return ("NVIDIA", "https://www.nvidia.com/pt-br/drivers/");
                case "1002": return ("AMD", "https://www.amd.com/en/support/download/drivers.html");
                case "8086": return ("Intel", "https://www.intel.com/content/www/us/en/support/detect.html");
            }
        if (d != null && d.Vendor == "8086" && (d.Classe == "NET" || d.Classe == "BLUETOOTH"))
            return ("Intel", "https://www.intel.com/content/www/us/en/support/detect.html");
        return SitePlacaMae();
    }

    /// <summary>Endereço da página de drivers da placa-mãe (marca detectada pelo nome do produto).</summary>
    public static (string Fabricante, string Url) SitePlacaMae()
    {
        var fabricante = "";
        var modelo = "";
        try
        {
            // The hardware task is not awaited. Its result is used only if it already completed
            // successfully; otherwise manufacturer and model stay empty.
            var t = HardwareService.ObterAsync();
            if (t.IsCompletedSuccessfully) { fabricante = t.Result.PlacaFabricante; modelo = t.Result.PlacaModelo; }
        }
        catch { }

        var fabricanteUp = fabricante.ToUpperInvariant();
        // The first key found in the uppercased manufacturer wins, so longer full names are listed
        // before their short forms.
        foreach (var (chave, nome, url) in new[]
        {
            ("ASUS", "ASUS", "https://www.asus.com/support/download-center/"),
            ("MICRO-STAR", "MSI", "https://www.msi.com/support/download"), ("MSI", "MSI", "https://www.msi.com/support/download"),
            ("GIGABYTE", "GIGABYTE", "https://www.gigabyte.com/Support"),
            ("ASROCK", "ASRock", "https://www.asrock.com/support/index.asp"),
            ("DELL", "Dell", "https://www.dell.com/support/home"),
            ("LENOVO", "Lenovo", "https://pcsupport.lenovo.com"),
            ("HEWLETT", "HP", "https://support.hp.com/drivers"), ("HP", "HP", "https://support.hp.com/drivers"),
            ("ACER", "Acer", "https://www.acer.com/support"),
            ("SAMSUNG", "Samsung", "https://www.samsung.com/br/support/"),
        })
            if (fabricanteUp.Contains(chave)) return (nome, url);

        // Fabricante que não está na lista (ex.: "Biostar", "ECS", "Jetway"): pesquisa os drivers da placa no Google.
        var q = Uri.EscapeDataString((fabricante + " " + modelo + " drivers download").Trim());
        // With nothing detected, the query is just "drivers download" (the leading spaces are
        // trimmed) and the label is "placa-mãe".
        return (fabricante.Length > 0 ? fabricante : "placa-mãe", "https://www.google.com/search?q=" + q);
    }

    // ── Backup ─────────────────────────────────────────────────────────────

    public class ResultadoBackup
    {
        public bool Ok { get; set; }
        public int Quantidade { get; set; }
        public string Pasta { get; set; } = "";
        public string Erro { get; set; } = "";
    }

    /// <summary>
    /// Exporta os pacotes de driver instalados (pnputil /export-driver *) para uma pasta, para guardar ou instalar
    /// depois em outro computador.
    /// </summary>
    public static ResultadoBackup Backup(string pasta)
    {
        var r = new ResultadoBackup { Pasta = pasta };
        try
        {
            Directory.CreateDirectory(pasta);
            // A 32-bit process on 64-bit Windows goes through Sysnative to reach the real System32
            // pnputil instead of the redirected folder.
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "pnputil.exe");
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("/export-driver");
            psi.ArgumentList.Add("*");
            psi.ArgumentList.Add(pasta);
            var inicio = DateTime.UtcNow;
            using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("Não foi possível abrir o pnputil.");
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe fills up and blocks the process.
            var erroT = p.StandardError.ReadToEndAsync();
            var txt = p.StandardOutput.ReadToEnd();
            // After output ends, waits up to 1,200,000 ms (20 minutes), then tries to kill the
            // process.
            if (!p.WaitForExit(1200000)) { try { p.Kill(); } catch { } }
            // Success is judged by the subfolders that this export wrote in the target folder (a
            // folder left by an earlier backup doesn't count), not by pnputil's exit code.
            r.Quantidade = Directory.Exists(pasta) ? Directory.GetDirectories(pasta).Count(d => Directory.GetLastWriteTimeUtc(d) >= inicio) : 0;
            r.Ok = r.Quantidade > 0;
            if (!r.Ok)
            {
                // When nothing was exported, the error comes from standard error if that read
                // already finished, otherwise from standard output. It is cut to 300 characters,
                // with a fixed message if both are empty.
                var err = ((erroT.IsCompleted ? erroT.Result : "").Trim());
                if (err.Length == 0) err = txt.Trim();
                r.Erro = err.Length > 300 ? err[..300] : (err.Length > 0 ? err : "Nenhum driver foi exportado.");
            }
        }
        catch (Exception ex) { r.Erro = ex.Message; }
        return r;
    }
}
