/*
 * Builds the list of installed programs and runs their uninstallers. Listar reads the uninstall
 * keys under HKLM (native and WOW6432Node views on 64-bit Windows) and HKCU. It drops update
 * entries, child components and repeated name and version pairs, and labels each remaining entry
 * through Protecao and the Indesejados pattern. It then appends Start menu entries from PowerShell
 * Get-StartApps whose names the registry list does not already cover, and sorts by name. That
 * PowerShell output is cached in static fields for five minutes. SepararComando and
 * DesinstalarAsync take an uninstall string, start it, optionally elevated, and poll until it
 * exits or the time limit passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BelvaTia.Services;

/// <summary>
/// Programas instalados. Lê as chaves de desinstalação do
/// Registro (64 e 32 bits, computador e usuário), junta programas do menu Iniciar
/// que não estão no Registro (Epic, app da Microsoft Store, atalhos) e separa o
/// que vale a pena proteger (sistema antitrapaça, Steam, PlayStation, hardware,
/// DirectX) do que é bloatware.
/// </summary>
public static class ProgramasService
{
    /// <summary>
    /// One row of the list; registry entries fill most fields, while Start menu entries set only
    /// Chave, Nome, Editor, Escopo, Arquitetura and SemRemocao.
    /// </summary>
    public class Programa
    {
        /// <summary>
        /// Either the full registry path of the entry's subkey (root\Uninstall path\subkey name) or
        /// "MENUINICIAR\" followed by the Start menu AppID.
        /// </summary>
        public string Chave = "";
        public string Nome = "";
        public string Editor = "";
        public string Versao = "";
        /// <summary>
        /// EstimatedSize is in kilobytes, so Listar divides by 1024 and rounds to one decimal;
        /// stays 0 when the value is absent or not numeric.
        /// </summary>
        public double TamanhoMB;
        public DateTime? InstaladoEm;
        public string Local = "";
        public string Icone = "";
        public string Desinstalar = "";
        public string DesinstalarSilencioso = "";
        public string Escopo = "Todos";
        /// <summary>
        /// "64 bits" or "32 bits" for HKLM, empty for HKCU, and a descriptive label for Start menu
        /// entries.
        /// </summary>
        public string Arquitetura = "";
        public bool Msi;
        public string Categoria = "Normal"; // Normal | Essencial | Indesejado
        public string TipoProtecao = "";    // ex.: "Sistema antitrapaça"
        public string Motivo = "";
        /// <summary>
        /// True when NoRemove is 1, when both uninstall strings are empty, when SystemComponent is
        /// 1, and for every Start menu entry.
        /// </summary>
        public bool SemRemocao;
    }

    // Proteção (Steam e PlayStation, DirectX/Runtimes e drivers do Registro).
    private static readonly (string Nome, Regex Re, string Motivo)[] Protegidos = new (string Nome, Regex Re, string Motivo)[]
    {
        ("ANTITRAPAÇA", new Regex(@"(?i)Anti-?Cheat ?Expert|Easy ?Anti-?Cheat|BattlEye|Riot Vanguard|^Vanguard|FACEIT|EA ?Anti-?Cheat|PunkBuster|nProtect|GameGuard|XIGNCODE|Denuvo Anti-?Cheat|Javelin|Anti-?Cheat"),
         "Sistema antitrapaça exigido por jogos online. Sem ele o jogo não abre ou você não consegue entrar nas partidas."),
        ("PLATAFORMA DE JOGOS", new Regex(@"(?i)^Steam$|Epic Games Launcher|Epic Online Services|^Battle\.net|^EA app$|^Origin$|Ubisoft Connect|Riot Client|Rockstar Games Launcher|GOG GALAXY|^Xbox$|Gaming Services|Amazon Games|Bethesda\.net Launcher"),
         "Plataforma onde seus jogos estão instalados. Desinstalar pode apagar ou desativar todos os jogos dela (a Steam, por exemplo, apaga a pasta dos jogos junto)."),
        ("DRIVER", new Regex(@"(?i)NVIDIA (Graphics Driver|HD Audio|PhysX|USBC|Virtual Audio)|AMD Software|AMD Chipset|AMD Radeon (Settings|Software)|AMD Ryzen (Chipset|Balanced)|AMD (PCI|GPIO|SMBus|PSP|I2C|SFH|USB|RAID)|Realtek|Intel\(R\) .*(Driver|Management Engine|Chipset|Graphics|Rapid Storage|Serial IO|Wireless|Bluetooth|Ethernet|Network)|Intel .*(Driver|Management Engine|Chipset|Rapid Storage|Serial IO)|Qualcomm|Killer (Network|Performance|Control|Wireless)|MediaTek|Marvell|Aquantia|Synaptics|ELAN (Touchpad|Smart)|Dolby|Waves MaxxAudio"),
         "Driver de hardware (vídeo, áudio, rede ou chipset). Remover pode desligar o dispositivo, derrubar o FPS ou deixar o PC instável."),
        ("BIBLIOTECA DE JOGOS", new Regex(@"(?i)Microsoft Visual C\+\+|Microsoft \.NET|\.NET (Framework|Runtime|Desktop Runtime)|Windows Desktop Runtime|DirectX|Vulkan Run ?Time|OpenAL|PhysX|Microsoft XNA|Microsoft GameInput|Universal CRT|Windows App Runtime|Windows App SDK"),
         "Biblioteca que jogos e programas usam para funcionar. Sem ela, eles param de abrir com erros como \"VCRUNTIME140.dll não encontrado\"."),
        ("COMPONENTE DO WINDOWS", new Regex(@"(?i)^Microsoft Edge$|Edge WebView2|Microsoft Update Health|Windows PC Health|^Microsoft Store"),
         "Parte do Windows. Remover pode quebrar atualizações, o menu Iniciar, widgets e vários apps que dependem dele.")
    };

    // Itens parecidos que NÃO são protegidos (programas de atualização de driver).
    private static readonly Regex NaoProtegidos = new(@"(?i)Support Assistant|Update Utility|Driver Booster|Driver Easy|DriverPack|Driver Support|Driver Updater|Smart Driver");

    /// <summary>
    /// Listar tests this only after Protecao returns null, so a name matching both a protected
    /// pattern and this list stays Essencial.
    /// </summary>
    private static readonly Regex Indesejados = new(@"(?i)McAfee|Norton (Security|360|AntiVirus|Utilities)|WildTangent|\bToolbar\b|Driver Booster|Driver Easy|DriverPack|PC Optimizer|Advanced SystemCare|Segurazo|SAntivirus|ByteFence|Reimage|Restoro|WebDiscover|OneLaunch|Wave Browser|Shift Browser|PC App Store|\bHola\b|Search Protect|Conduit|Babylon|Mindspark|MyPC Backup|SlimCleaner|Slimware|WinZip Driver Updater|Outbyte|Auslogics Driver|PC Accelerate|Total AV|TotalAV|PC HelpSoft|Driver Support|Smart Driver");

    // Entradas com ReleaseType Update/Hotfix (ou nome tipo "Update for ... (KB...)").
    private static readonly Regex ReAtualizacaoTipo = new("Update|Hotfix");
    /// <summary>
    /// Matches names such as "Security Update for X (KB1234567)", which are hidden from the list.
    /// </summary>
    private static readonly Regex ReAtualizacaoNome = new(@"^(Security )?Update for|\(KB\d+\)|^Hotfix");
    /// <summary>
    /// Exact eight-digit check done before TryParseExact, so values with separators are ignored
    /// outright.
    /// </summary>
    private static readonly Regex ReData = new(@"^\d{8}$");
    private static readonly Regex ReMsi = new("(?i)msiexec");
    /// <summary>
    /// Removes a trailing icon index. For example, after the leading quote is trimmed,
    /// C:\App\app.exe",-101 gives group 1 C:\App\app.exe; the lazy .+? stops at the first extension
    /// after which the rest can still match.
    /// </summary>
    private static readonly Regex ReIcone = new(@"^(.+?\.(exe|ico|dll))(""?\s*,\s*-?\d+)?$", RegexOptions.IgnoreCase);

    // Devolve (tipo, motivo) se o nome bate com um item protegido; null caso contrário.
    public static (string Nome, string Motivo)? Protecao(string nome)
    {
        // The exclusion list is tested first, so driver-updater tools never count as protected
        // even when a protected pattern also matches.
        if (NaoProtegidos.IsMatch(nome))
            return null;
        // The first match in array order wins; "NVIDIA PhysX System Software" matches the DRIVER
        // pattern before the library pattern, so its type is DRIVER.
        foreach (var (tipo, re, motivo) in Protegidos)
        {
            if (re.IsMatch(nome)) return (tipo, motivo);
        }
        return null;
    }

    /// <summary>
    /// Time of the last non-empty Get-StartApps read; MinValue means nothing has been cached yet.
    /// </summary>
    private static DateTime _startAppsEm = DateTime.MinValue;

    /// <summary>Programas instalados (Registro + menu Iniciar), ordenados por nome.</summary>
    public static List<Programa> Listar()
    {
        // As chaves (64 e 32 bits, computador e usuário).
        var escopos = new List<(RegistryKey Aberta, string Raiz, string Caminho, string Escopo, string Arq)>();
        // Opening HKLM with the explicit 64-bit view lets both the native path and WOW6432Node be
        // read whatever the bitness of this process.
        if (Environment.Is64BitOperatingSystem)
        {
            var hklmView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            escopos.Add((hklmView, "HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Todos", "64 bits"));
            escopos.Add((hklmView, "HKEY_LOCAL_MACHINE", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "Todos", "32 bits"));
        }
        else
        {
            escopos.Add((Registry.LocalMachine, "HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Todos", "32 bits"));
        }
        // HKCU is read in the default view and carries no architecture label.
        escopos.Add((Registry.CurrentUser, "HKEY_CURRENT_USER", @"Software\Microsoft\Windows\CurrentVersion\Uninstall", "Usuario", ""));

        // Shared by all scopes, so the first scope in list order (64-bit, then 32-bit, then user)
        // keeps a name and version that appears in several places.
        var vistos = new HashSet<string>();
        var lista = new List<Programa>();
        foreach (var e in escopos)
        {
            RegistryKey? grupo;
            // A scope whose key cannot be opened is skipped and the others still load.
            try { grupo = e.Aberta.OpenSubKey(e.Caminho); } catch { continue; }
            if (grupo is null) continue;
            using (grupo)
            {
                foreach (var sub in grupo.GetSubKeyNames())
                {
                    try
                    {
                        using var k = grupo.OpenSubKey(sub);

                        // Reads without expanding %VARS%; Convert.ToString turns a DWORD 1 into
                        // "1" and a missing value into "", so all checks below compare strings.
                        string LerValor(string n) => Convert.ToString(k!.GetValue(n, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames))?.Trim() ?? "";

                        // Must come before any call to LerValor, which dereferences k.
                        if (k is null) continue;
                        var nome = LerValor("DisplayName");
                        if (nome.Length == 0) continue;                  // sem nome = entrada de controle
                        var sistemaOculto = LerValor("SystemComponent") == "1"; // do Windows, sem remoção

                        // Oculta atualizações do sistema e componentes embutidos em outro programa.
                        if (LerValor("ParentKeyName").Length > 0) continue;
                        // Case-sensitive, so ReleaseType values such as "Security Update" or
                        // "Hotfix" are hidden.
                        if (ReAtualizacaoTipo.IsMatch(LerValor("ReleaseType"))) continue;
                        if (ReAtualizacaoNome.IsMatch(nome)) continue;

                        var uninst = LerValor("UninstallString");
                        var quiet = LerValor("QuietUninstallString");
                        // With no uninstall command at all, the entry is later marked SemRemocao.
                        var semRem = uninst.Length == 0 && quiet.Length == 0;
                        var versao = LerValor("DisplayVersion");

                        // Duplicatas (mesmo nome/versão) contam uma vez só.
                        var dedupe = (nome + "|" + versao).ToLowerInvariant();
                        // Deduplication happens after the filters, so hidden entries never reserve
                        // a key; "App" 1.0 and "app" 1.0 collapse into one row.
                        if (!vistos.Add(dedupe)) continue;

                        double tamanho = 0;
                        // For example, EstimatedSize 204800 gives 200.0; any conversion error
                        // leaves the size at 0.
                        try { var est = k.GetValue("EstimatedSize"); if (est is not null) tamanho = Math.Round(Convert.ToDouble(est) / 1024.0, 1); }
                        catch { }

                        DateTime? instalado = null;
                        var data = LerValor("InstallDate");
                        // A date with an impossible month or day passes the digit check but fails
                        // TryParseExact, which leaves InstaladoEm null.
                        if (ReData.IsMatch(data) && DateTime.TryParseExact(data, "yyyyMMdd",
                                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dataLida))
                            instalado = dataLida;

                        var icone = LerValor("DisplayIcon").Trim('"');
                        var m = ReIcone.Match(icone);
                        if (m.Success) icone = m.Groups[1].Value.Trim('"');
                        // Environment variables are expanded only after the index is stripped, and
                        // a path that does not exist is cleared, so Icone is either empty or an
                        // existing file.
                        icone = Environment.ExpandEnvironmentVariables(icone);
                        if (icone.Length > 0 && !File.Exists(icone)) icone = "";

                        var local = Environment.ExpandEnvironmentVariables(LerValor("InstallLocation").Trim('"'));
                        // InstallLocation is kept when it names either an existing folder or an
                        // existing file.
                        if (local.Length > 0 && !Directory.Exists(local) && !File.Exists(local)) local = "";

                        // Counts as MSI when the WindowsInstaller flag is set or when the
                        // uninstall command invokes msiexec in any case.
                        var msi = LerValor("WindowsInstaller") == "1" || ReMsi.IsMatch(uninst);

                        var categoria = "Normal";
                        var tipoProt = "";
                        var motivo = "";
                        // Protection takes precedence; only unprotected names are tested against
                        // the unwanted list, and everything else stays Normal.
                        var prot = Protecao(nome);
                        if (prot.HasValue)
                        {
                            categoria = "Essencial";
                            tipoProt = prot.Value.Nome;
                            motivo = prot.Value.Motivo;
                        }
                        else if (Indesejados.IsMatch(nome)) categoria = "Indesejado";

                        lista.Add(new Programa
                        {
                            Chave = $@"{e.Raiz}\{e.Caminho}\{sub}",
                            Nome = nome,
                            Editor = LerValor("Publisher"),
                            Versao = versao,
                            TamanhoMB = tamanho,
                            InstaladoEm = instalado,
                            Local = local,
                            Icone = icone,
                            Desinstalar = uninst,
                            DesinstalarSilencioso = quiet,
                            Escopo = e.Escopo,
                            Arquitetura = e.Arq,
                            Msi = msi,
                            Categoria = categoria,
                            TipoProtecao = tipoProt,
                            Motivo = motivo,
                            SemRemocao = LerValor("NoRemove") == "1" | semRem | sistemaOculto
                        });
                    }
                    catch { }
                }
            }
        }

        // A failure while reading the Start menu is ignored, and the registry list is still
        // returned.
        try { AdicionarDoMenuIniciar(lista); } catch { }

        // Sorting uses the current culture and ignores case, so registry and Start menu entries
        // are interleaved by name.
        return lista.OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Start menu shortcuts whose names look like uninstallers, help files, licences, manuals or
    /// websites are never added.
    /// </summary>
    private static readonly Regex ReAtalhoInutil = new(
        @"(?i)uninstall|desinstal|remover|\bhelp\b|ajuda|readme|leia-?me|license|licen[cç]a|manual|website|site oficial|release notes|changelog|documenta");
    private static readonly Regex ReSoLetras = new(@"[^\p{L}\p{N}]+");

    /// <summary>
    /// Lowercases and strips everything but letters and digits, e.g. "Epic Games Launcher" becomes
    /// "epicgameslauncher"; used to compare names from both sources.
    /// </summary>
    private static string Chaveia(string nome) => ReSoLetras.Replace(nome.ToLowerInvariant(), "");

    /// <summary>
    /// Cached Get-StartApps result, paired with _startAppsEm.
    /// </summary>
    private static List<(string Nome, string AppId)>? _startApps;

    // Programas do menu Iniciar (Get-StartApps): Epic, apps da Microsoft Store,
    // atalhos — os que não aparecem no Registro.
    private static List<(string Nome, string AppId)> LerStartApps()
    {
        // A cached result younger than five minutes is returned without starting PowerShell.
        if (_startApps is not null && (DateTime.Now - _startAppsEm).TotalMinutes < 5)
            return _startApps;   // recarrega a cada 5 min
        var res = new List<(string, string)>();
        try
        {
            // Console em UTF-8 para a saída do PowerShell não corromper acentos.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                "[Console]::OutputEncoding=[Text.Encoding]::UTF8; Get-StartApps | ForEach-Object { $_.Name + [char]9 + $_.AppID }\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi);
            if (p is not null)
            {
                var tarefa = p.StandardOutput.ReadToEndAsync();
                // Output reading starts before the wait so the redirected pipe keeps draining;
                // after 20 seconds the process is killed and its output is discarded.
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } }
                else
                {
                    // Each line is expected as Name, a tab, then AppID; lines without exactly two
                    // non-blank columns are skipped.
                    foreach (var l in tarefa.Result.Split('\n'))
                    {
                        var cols = l.TrimEnd('\r').Split('\t');
                        if (cols.Length == 2 && cols[0].Trim().Length > 0 && cols[1].Trim().Length > 0)
                            res.Add((cols[0].Trim(), cols[1].Trim()));
                    }
                }
            }
        }
        catch { }
        // Only a non-empty result replaces the cache, so a failed or empty read returns the
        // previous list even when it is stale, or an empty list when there is none.
        if (res.Count > 0) { _startApps = res; _startAppsEm = DateTime.Now; }
        return _startApps ?? res;
    }

    private static void AdicionarDoMenuIniciar(List<Programa> lista)
    {
        // Nomes que já vieram do Registro.
        var deQuemTemos = lista.Select(p => Chaveia(p.Nome)).Where(c => c.Length > 0).ToList();
        var ids = new HashSet<string>(deQuemTemos);

        foreach (var (raw, appId) in LerStartApps())
        {
            if (ReAtalhoInutil.IsMatch(raw)) continue;   // Uninstall/readme/manual/site
            var n = Chaveia(raw);
            // Drops keys shorter than two characters and exact matches with a registry name or an
            // earlier Start menu entry.
            if (n.Length < 2 || ids.Contains(n)) continue;
            // Comparação por substring só com ≥5 caracteres dos dois lados.
            if (n.Length >= 5 && deQuemTemos.Any(k =>
                k.Length >= 5 && (k.Contains(n) || n.Contains(k)))) continue; // já temos do Registro
            // Recording the key also deduplicates Start menu entries among themselves.
            ids.Add(n);
            var umStore = appId.Contains('!');   // AppIDs do Store/UWP têm '!'
            lista.Add(new Programa
            {
                Chave = "MENUINICIAR\\" + appId,
                Nome = raw,
                Editor = umStore ? "Microsoft Store" : "",
                Escopo = "Usuario",
                Arquitetura = umStore ? "App da Microsoft Store" : "Atalho no menu Iniciar",
                SemRemocao = true
            });
        }
    }

    /// <summary>
    /// Separa o comando do desinstalador em executável + argumentos. Caminho entre aspas;
    /// senão, comando que termina em .exe/.cmd/.bat/.com (com args depois);
    /// senão, do primeiro espaço em diante vira argumento.
    /// </summary>
    public static (string Exe, string Args) SepararComando(string comando)
    {
        var cmd = comando.Trim();
        if (cmd.StartsWith("\""))
        {
            // A leading quote without a closing one falls through to the extension pattern.
            var fim = cmd.IndexOf('"', 1);
            if (fim > 0)
                return (cmd[1..fim], cmd[(fim + 1)..].Trim());
        }
        // The lazy match stops at the first .exe, .cmd, .bat or .com followed by whitespace or the
        // end of the string.
        var executavel = Regex.Match(cmd, @"^(.+?\.(exe|cmd|bat|com))(\s+(.*))?$", RegexOptions.IgnoreCase);
        if (executavel.Success)
            return (executavel.Groups[1].Value, executavel.Groups[4].Value.Trim());
        var sp = cmd.IndexOf(' ');
        if (sp > 0)
            return (cmd[..sp], cmd[(sp + 1)..].Trim());
        return (cmd, "");
    }

    /// <summary>
    /// Lança o desinstalador e aguarda (até <paramref name="esperaMaxSeg"/>)
    /// o processo terminar — assim a lista só é atualizada quando a remoção de fato acabou.
    /// <paramref name="elevado"/>=true pede o aviso de administrador (runas); cancelar lança InvalidOperationException.
    /// </summary>
    public static async Task<(bool Terminou, int? Retorno)> DesinstalarAsync(
        string comando, bool elevado, int esperaMaxSeg = 1800)
    {
        // GUID MSI solto (de msiexec) roda msiexec direto.
        string exe, args;
        // A brace-wrapped GUID of 36 hex and dash characters; with msiexec in the command, e.g.
        // MsiExec.exe /I{GUID}, it runs msiexec.exe /x {GUID} from the system folder, replacing
        // the original switches.
        var guid = Regex.Match(comando, @"(\{[0-9A-Fa-f\-]{36}\})");
        if (Regex.IsMatch(comando, "(?i)msiexec") && guid.Success)
        {
            exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            args = "/x " + guid.Groups[1].Value;
        }
        else
        {
            (exe, args) = SepararComando(comando);
            // Expansion applies only to commands split by SepararComando, since the msiexec path
            // is already absolute.
            exe = Environment.ExpandEnvironmentVariables(exe);
        }
        // Desinstalador com caminho que não existe mais: avisa em vez de tentar abrir.
        if (exe.Contains('\\') || exe.Contains('/'))
        {
            if (!File.Exists(exe))
                throw new InvalidOperationException("O desinstalador deste programa não foi encontrado (" + exe +
                    "). Ele pode já ter sido removido pela metade — use 'Abrir no Windows' para tentar por lá.");
        }
        // Shell execution is required for the runas verb to bring up the elevation prompt.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true };
        if (elevado) psi.Verb = "runas";
        Process? proc;
        try { proc = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("A permissão de administrador foi negada (o aviso do Windows foi cancelado).");
        }
        if (proc is null)
            return (true, null); // nada foi aberto

        using (proc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Espera o desinstalador terminar ou o tempo máximo acabar.
                while (!proc.HasExited && sw.Elapsed.TotalSeconds < esperaMaxSeg)
                    await Task.Delay(500);
                int? ret = null;
                if (proc.HasExited) { try { ret = proc.ExitCode; } catch { } }
                // Terminou is false only on timeout, and then the uninstaller is left running.
                return (proc.HasExited, ret);
            }
            catch
            {
                // Any error while waiting is reported as finished with no exit code, so the caller
                // still refreshes the list.
                return (true, null);
            }
        }
    }
}
