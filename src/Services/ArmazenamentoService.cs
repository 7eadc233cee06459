/*
 * Audits the machine's drives and runs Windows' defrag.exe to analyse or optimise a chosen volume.
 * Listar reads ready fixed and removable drives through DriveInfo and joins each letter to a
 * physical-disk record. Topologia builds that record from two WMI storage queries: partitions
 * supply letter and disk number, and DiscosFisicos supplies media type, model, bus and health. The
 * letter map is a static snapshot guarded by _travaTopologia, rebuilt on request or when an unseen
 * letter appears. AnalisarFragmentacao and Otimizar both go through RodarDefrag; Otimizar also
 * learns the disk type via Listar and writes "pct|phase" progress that LerProgresso reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BelvaTia.Services
{
    /// <summary>
    /// Auditoria e otimização de armazenamento (disco).
    ///
    /// Mapeamento volume↔disco:
    ///   WMI: MSFT_Partition.DriveLetter + .DiskNumber
    ///     → MSFT_PhysicalDisk.DeviceId + .MediaType + .SpindleSpeed + .BusType
    ///   A letra é ligada ao disco físico em que mora — correto mesmo com
    ///   NVMe/SATA/USB e múltiplos modelos.
    /// </summary>
    public static class ArmazenamentoService
    {
        /// <summary>
        /// WMI namespace shared by the MSFT_Partition and MSFT_PhysicalDisk queries; both classes
        /// must come from it for DiskNumber and DeviceId to match.
        /// </summary>
        private const string Escopo = @"root\Microsoft\Windows\Storage";

        // BusType (MS-WS / Storage) — rotulagem legível
        private static readonly Dictionary<int, string> Barramentos = new()
        {
            [1] = "SCSI", [2] = "ATAPI", [3] = "ATA", [4] = "1394", [5] = "SSA", [6] = "Fibre Channel",
            [7] = "USB", [8] = "RAID", [9] = "iSCSI", [10] = "SAS", [11] = "SATA", [12] = "SD",
            [13] = "MMC", [15] = "File Backed Virtual", [16] = "Storage Spaces", [17] = "NVMe",
        };

        /// <summary>
        /// Decodes defrag's console output using the current culture's OEM code page, falling back
        /// to Encoding.Default if that page can't be obtained; relies on the static constructor
        /// having registered the code-pages provider.
        /// </summary>
        private static System.Text.Encoding EncodingOem()
        {
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }

        /// <summary>
        /// A null HealthStatus counts as 0 and so reads "Healthy"; any value outside 0 to 2 becomes
        /// "Unknown".
        /// </summary>
        private static string SaudeTexto(object v)
        {
            string saude;
            switch (System.Convert.ToInt32(v ?? 0))
            {
                case 0: saude = "Healthy"; break;
                case 1: saude = "Warning"; break;
                case 2: saude = "Unhealthy"; break;
                default: saude = "Unknown"; break;
            }
            return saude;
        }

        /// <summary>Discos físicos: TIPO REAL (MediaType), modelo e barramento.</summary>
        private static Dictionary<string, Fisico> DiscosFisicos()
        {
            // Keyed by DeviceId as text, which Topologia later looks up with the partition's
            // DiskNumber converted to text.
            var r = new Dictionary<string, Fisico>();
            try
            {
                using var s = new ManagementObjectSearcher(Escopo,
                    "SELECT DeviceId, MediaType, SpindleSpeed, BusType, FriendlyName, HealthStatus FROM MSFT_PhysicalDisk");
                foreach (ManagementObject o in s.Get())
                {
                    int media = System.Convert.ToInt32(o["MediaType"] ?? 0);
                    int bus = System.Convert.ToInt32(o["BusType"] ?? 0);
                    string tipo;
                    // Media classification runs in three steps, and later steps override earlier
                    // ones: MediaType first, then SpindleSpeed, then bus.
                    switch (media)
                    {
                        case 4: tipo = "SSD"; break;
                        case 3: tipo = "HD"; break;
                        case 5: tipo = "SSD"; break;
                        default: tipo = ""; break;
                    }
                    // A zero spindle speed only counts as SSD when MediaType gave no answer, so a
                    // MediaType 3 disk stays "HD".
                    if (tipo.Length == 0 && System.Convert.ToString(o["SpindleSpeed"]) == "0")
                        tipo = "SSD";
                    // Bus wins over media type: an SSD on bus 7 ends as "USB", and bus 17 forces
                    // "SSD" whatever MediaType said.
                    if (bus == 7) tipo = "USB"; else if (bus == 17) tipo = "SSD";
                    // A missing DeviceId becomes the key "", and a repeated id overwrites the
                    // earlier entry.
                    r[System.Convert.ToString(o["DeviceId"]) ?? ""] = new Fisico
                    {
                        Tipo = tipo,
                        Modelo = (System.Convert.ToString(o["FriendlyName"]) ?? "").Trim(),
                        Barramento = Barramentos.TryGetValue(bus, out var b) ? b : "",
                        Saude = SaudeTexto(o["HealthStatus"]),
                    };
                }
            }
            catch { }
            // If the query fails midway, the disks read before the failure are still returned.
            return r;
        }

        /// <summary>
        /// DriveLetter can arrive as a char or as a numeric code; '\0' or 0 means the partition has
        /// no letter and yields "", so 67 becomes "C".
        /// </summary>
        private static string LetraDe(object? v)
        {
            if (v is null) return "";
            if (v is char ch) return ch == '\0' ? "" : ch.ToString();
            try
            {
                var n = System.Convert.ToInt32(v);
                return n == 0 ? "" : ((char)n).ToString();
            }
            catch { return System.Convert.ToString(v) ?? ""; }
        }

        // Letra → disco físico. SNAPSHOT imutável re-publicado SÓ SOB TRAVA: leitor
        // em qualquer thread pega a referência antiga completa, mas a reconstrução
        // concorrente não pode publicar topologia vazia nem cancelar a atual.
        private static Dictionary<string, Fisico>? _letraTipo;
        /// <summary>
        /// Guards both _letraTipo and _letrasVistas, so the seen-letters check and the rebuild
        /// decision see the same state.
        /// </summary>
        private static readonly object _travaTopologia = new();
        // Letras já vistas — atualiza sob a MESMA trava de _letraTipo
        private static readonly HashSet<string> _letrasVistas = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs before any member of the class is used, so EncodingOem can already resolve OEM code
        /// pages that .NET Core does not ship by default.
        /// </summary>
        static ArmazenamentoService()
        {
            try
            {
                // Necessário em .NET Core/5+ para decodificar OEM-437/850 do defrag.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached map unless forcar is set or none exists yet; otherwise rebuilds it
        /// while holding the lock, so concurrent callers wait and then reuse the new snapshot.
        /// </summary>
        private static Dictionary<string, Fisico> Topologia(bool forcar)
        {
            lock (_travaTopologia)
            {
                // Snapshot reutilizável enquanto não se pede reconstrução: não repete
                // o WMI pesado entre operações.
                if (!forcar && _letraTipo is not null) return _letraTipo;
                // The physical-disk query runs on the thread pool at the same time as the
                // partition query below; its result is awaited only after the partitions are read.
                var tFisicos = Task.Run(DiscosFisicos);
                var pares = new List<(string Letra, string Disco)>();
                try
                {
                    using var s = new ManagementObjectSearcher(Escopo,
                        "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
                    foreach (ManagementObject o in s.Get())
                    {
                        var letra = LetraDe(o["DriveLetter"]);
                        // Partitions without a letter, such as recovery or EFI ones, are skipped.
                        if (letra.Length > 0)
                            pares.Add((letra, System.Convert.ToString(o["DiskNumber"]) ?? ""));
                        o.Dispose();
                    }
                }
                catch { }
                // Blocks until DiscosFisicos finishes; it catches its own errors, so this yields a
                // possibly empty dictionary.
                var fisicos = tFisicos.Result;
                var mapa = new Dictionary<string, Fisico>(System.StringComparer.OrdinalIgnoreCase);
                // A letter whose disk number has no physical record is left out, and Listar then
                // falls back to a generic type.
                foreach (var (Letra, Disco) in pares)
                    if (fisicos.TryGetValue(Disco, out var f)) mapa[Letra] = f;
                // Publishes a new dictionary instead of mutating the old one, so readers holding
                // the previous reference keep a complete map.
                return _letraTipo = mapa;
            }
        }

        /// <summary>Lista unidades com folga/sistema/tipo. Nunca lança.</summary>
        public static List<Disco> Listar(bool forcar = false)
        {
            var logicos = new List<(string Letra, double Total, double Livre, string Fs, string Rotulo, bool Fixo)>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Network, optical and RAM drives are dropped; only fixed and removable drives
                    // are listed.
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    // Drives that are not ready, such as an empty card reader, are skipped; an
                    // exception from one drive skips only that drive.
                    if (!d.IsReady || d.TotalSize <= 0) continue;
                    // Name "C:\" is reduced to the bare letter "C", matching the keys built from
                    // WMI.
                    logicos.Add((d.Name.Substring(0, 1), d.TotalSize, d.TotalFreeSpace,
                        d.DriveFormat, d.VolumeLabel ?? "", d.DriveType == DriveType.Fixed));
                }
                catch { }
            }
            // Letra nova (disco plugado) força reconstrução; remoção o WMI já reflete
            bool novaLetra;
            // A new letter only forces a rebuild once a snapshot exists; the first call builds one
            // anyway.
            lock (_travaTopologia)
                novaLetra = _letraTipo is not null
                    && logicos.Any(v => !_letrasVistas.Contains(v.Letra));
            var letraTipo = Topologia(forcar || novaLetra);
            lock (_travaTopologia)
                foreach (var v in logicos) _letrasVistas.Add(v.Letra);
            // "C:" becomes "C"; if SystemDrive is unset, "C" is assumed.
            var sistemaLetra = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd(':');

            var itens = new List<Disco>();
            void Adicionar(string letra, double total, double livre, string fs, string rotulo, bool fixo)
            {
                var usado = total - livre;
                // Truncates rather than rounds: total 1000, free 333 gives used 667, 66.7, stored
                // as 66.
                var pct = total > 0 ? (int)(usado / total * 100.0) : 0;
                letraTipo.TryGetValue(letra, out var f);
                // Without a physical match or known type, fixed drives are labelled "Disco" and
                // removable ones "USB".
                var tipo = f != null && f.Tipo.Length > 0 ? f.Tipo : (fixo ? "Disco" : "USB");
                var ehSistema = letra.Equals(sistemaLetra, System.StringComparison.OrdinalIgnoreCase);
                itens.Add(new Disco
                {
                    Letra = letra + ":",
                    LetraSo = letra,
                    Rotulo = rotulo.Length > 0 ? rotulo : (ehSistema ? "Windows" : "Disco local"),
                    Sistema = fs,
                    Tipo = tipo,
                    Modelo = f?.Modelo ?? "",
                    Barramento = f?.Barramento ?? "",
                    Saude = f != null && f.Saude.Length > 0 ? f.Saude : "Healthy",
                    TotalBytes = total,
                    UsadoBytes = usado,
                    LivreBytes = livre,
                    PercentUsado = pct,
                    EhSistema = ehSistema,
                    Otimizavel = fixo && tipo != "USB",
                });
            }
            foreach (var (Letra, Total, Livre, Fs, Rotulo, Fixo) in logicos)
                Adicionar(Letra, Total, Livre, Fs, Rotulo, Fixo);

            // Items are sorted by letter whatever order DriveInfo returned them in.
            return itens.OrderBy(i => i.Letra).ToList();
        }

        // ---------------- DEFRAG — mesmo binário nos dois papéis ----------------

        private static string DefragExe =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "defrag.exe");

        /// <summary>
        /// Runs defrag.exe and hands each output line to aoLer, returning the exit code. Stderr
        /// arrives through events on another thread while stdout is read here, so aoLer can be
        /// called concurrently from two threads.
        /// </summary>
        private static int RodarDefrag(string args, Action<string> aoLer)
        {
            var psi = new ProcessStartInfo(DefragExe, args)
            {
                  UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardOutput = true, RedirectStandardError = true,
                  StandardOutputEncoding = EncodingOem(), StandardErrorEncoding = EncodingOem(),
              };
            // Start returning null is turned into an exception, which both callers catch into an
            // error result.
            var pr = Process.Start(psi) ?? throw new System.InvalidOperationException("Não foi possível iniciar o defrag.exe.");
            using (pr)
            {
                pr.ErrorDataReceived += (_, e) => { if (e.Data != null) aoLer(e.Data); };
                pr.BeginErrorReadLine();
                var buf = new StringBuilder();
                int ch;
                // Stdout is read one character at a time and split on both '\r' and '\n', so
                // carriage-return-only updates become separate lines; "\r\n" produces no empty
                // line.
                while ((ch = pr.StandardOutput.Read()) != -1)
                {
                    if (ch == '\r' || ch == '\n')
                    {
                        if (buf.Length > 0) { aoLer(buf.ToString()); buf.Clear(); }
                    }
                    else buf.Append((char)ch);
                }
                // Flushes a last line that had no terminator.
                if (buf.Length > 0) aoLer(buf.ToString());
                // Called after stdout reached end of stream; the parameterless wait also lets the
                // asynchronous stderr reads finish before the exit code is read.
                pr.WaitForExit();
                return pr.ExitCode;
            }
        }

        /// <summary>Análise (/A)</summary>
        public static ResultadoAnalise AnalisarFragmentacao(string letra)
        {
            // Accepts "C:" or "C".
            var l = letra.TrimEnd(':');
            try
            {
                var saida = new StringBuilder();
                // The stderr handler and the stdout loop run on different threads.
                var code = RodarDefrag($"{l}: /A /V", linha => { lock (saida) saida.AppendLine(linha); });
                var t = saida.ToString();
                // A non-zero exit is only reported as a permission problem when the text mentions
                // denial or administrator; other codes still go on to parsing.
                if (code != 0 && Regex.IsMatch(t, "negad|denied|administrator|administrador", RegexOptions.IgnoreCase))
                    return new ResultadoAnalise { Ok = false, Erro = "Precisa de administrador para analisar." };
                int pct = -1;
                // Takes the first number followed by '%' after a word starting with "fragment", so
                // "Total fragmented space = 12%" gives 12; the fallback handles "12 % fragmented".
                var m = Regex.Match(t, @"(?im)fragment\w*[^\d%]*(\d+)\s*%");
                if (!m.Success) m = Regex.Match(t, @"(?im)(\d+)\s*%\s*fragment");
                // Percent stays -1 when neither pattern matches, which also keeps Recomenda false.
                if (m.Success) pct = int.Parse(m.Groups[1].Value);
                // SSD status here comes from defrag's own text, not from the WMI topology.
                var ssd = Regex.IsMatch(t, "SSD|estado sólido|solid state", RegexOptions.IgnoreCase);
                // SSD não é desfragmentado: só recomenda em disco não-SSD com 10% ou mais
                return new ResultadoAnalise { Ok = true, Percent = pct, Recomenda = !ssd && pct >= 10, Ssd = ssd, Texto = t.Trim() };
            }
            catch (System.Exception ex) { return new ResultadoAnalise { Ok = false, Erro = ex.Message }; }
        }

        /// <summary>Grava "pct|fase" no arquivo de progresso.</summary>
        private static void GravarProgresso(string arquivo, int pct, string fase)
        {
            // An empty path disables progress reporting; write errors are ignored so progress
            // never aborts the operation.
            if (string.IsNullOrEmpty(arquivo)) return;
            try { File.WriteAllText(arquivo, $"{pct}|{fase}", Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or malformed; split count 2 keeps any
        /// '|' in the phase, so "42|Pass 1" gives (42, "Pass 1").
        /// </summary>
        public static (int Porcento, string Fase)? LerProgresso(string arquivo)
        {
            try
            {
                if (!File.Exists(arquivo)) return null;
                var p = File.ReadAllText(arquivo).Trim().Split('|', 2);
                return p.Length == 2 && int.TryParse(p[0], out var n) ? (n, p[1]) : null;
            }
            catch { return null; }
        }

        // Tipo conhecido ANTES do defrag rodar, pela topologia da letra
        private static string TipoDaLetra(string l)
        {
            // Uses Listar without forcing, so the cached topology is reused unless a new letter
            // appeared; types other than SSD and HD, such as "USB" or "Disco", map to "".
            var tipo = Listar().FirstOrDefault(x => x.LetraSo.Equals(l, System.StringComparison.OrdinalIgnoreCase))?.Tipo;
            switch (tipo)
            {
                case "SSD": return "SSD";
                case "HD": return "HD";
                default: return "";
            }
        }

        /// <summary>Otimiza</summary>
        public static ResultadoOtimizacao Otimizar(string letra, string progressoArquivo)
        {
            var tipoConhecido = "";
            var l = letra.TrimEnd(':');
            // If the lookup throws, the type stays "" and the generic "Otimização" label is used.
            try { tipoConhecido = TipoDaLetra(l); } catch { }
            var operacaoConhecida = tipoConhecido == "SSD" ? "TRIM"
                : (tipoConhecido == "HD" ? "Desfragmentação" : "Otimização");
            // Written before the defrag.exe check, so a progress reader sees a file even when the
            // run fails immediately.
            GravarProgresso(progressoArquivo, 0, "Iniciando");
            if (!File.Exists(DefragExe))
                return new ResultadoOtimizacao { Ok = false, Operacao = operacaoConhecida, Erro = "defrag.exe não encontrado." };
            // Set from inside the output callback, which may run on the stderr thread.
            bool negado = false;
            try
            {
                int code = RodarDefrag($"{l}: /O /U /V", linha =>
                    {
                        // Any line mentioning denial or privileges marks failure regardless of the
                        // exit code.
                        if (Regex.IsMatch(linha, "negad|denied|Access is denied|privil", RegexOptions.IgnoreCase)) negado = true;
                        // Takes the first one-to-three-digit number before '%'; values above 100
                        // are ignored by the range check.
                        var pm = Regex.Match(linha, @"(\d{1,3})\s*%");
                        if (pm.Success)
                        {
                            var pct = int.Parse(pm.Groups[1].Value);
                            if (pct is >= 0 and <= 100)
                            {
                                // "Pass 1 (of 4): ..." → rótulo real da fase antes dos dois-pontos
                                var fase = "Otimizando";
                                // Text before the first colon becomes the phase only if no '%'
                                // precedes it; otherwise the keyword checks below are tried in
                                // order and the first match wins.
                                var fm = Regex.Match(linha, @"^\s*([^:%]+?)\s*:");
                                if (fm.Success) fase = fm.Groups[1].Value.Trim();
                                else if (Regex.IsMatch(linha, "retrim|trim", RegexOptions.IgnoreCase)) fase = "TRIM";
                                else if (Regex.IsMatch(linha, "defrag|desfrag", RegexOptions.IgnoreCase)) fase = "Desfragmentando";
                                else if (Regex.IsMatch(linha, "analy|análi|analis", RegexOptions.IgnoreCase)) fase = "Analisando";
                                else if (Regex.IsMatch(linha, "consolidat|consolidando|slab", RegexOptions.IgnoreCase)) fase = "Consolidando";
                                GravarProgresso(progressoArquivo, pct, fase);
                            }
                        }
                    });
                // Written once defrag exits, even when the result below is a failure, so progress
                // readers can stop polling.
                GravarProgresso(progressoArquivo, 100, "Concluído");
                // 5 = acesso negado
                if (negado || code == 5)
                    return new ResultadoOtimizacao { Ok = false, Operacao = operacaoConhecida, Erro = "Precisa de administrador." };
                if (code != 0)
                    return new ResultadoOtimizacao { Ok = false, Operacao = operacaoConhecida, Erro = $"O otimizador do Windows retornou um erro (código {code})." };
                // The message depends on the type known before the run, not on what defrag
                // reported.
                var msg = operacaoConhecida switch
                {
                    "TRIM" => $"TRIM concluído no disco {l}: (SSD). As células livres foram avisadas ao disco, mantendo a velocidade de gravação. SSD não é desfragmentado.",
                    "Desfragmentação" => $"Desfragmentação concluída no disco {l}: (HD). Os arquivos foram reorganizados para o computador abri-los mais rápido.",
                    _ => $"Otimização concluída no disco {l}:. O Windows aplicou a operação adequada ao tipo do disco.",
                };
                return new ResultadoOtimizacao { Ok = true, Operacao = operacaoConhecida, Mensagem = msg };
            }
            catch (System.Exception ex) { return new ResultadoOtimizacao { Ok = false, Operacao = operacaoConhecida, Erro = ex.Message }; }
        }

        /// <summary>
        /// Delegates formatting to OtimizacaoService.FormatBytes.
        /// </summary>
        public static string FormatarBytes(double bytes) => OtimizacaoService.FormatBytes(bytes);

        /// <summary>
        /// One row of Listar: Letra carries the colon ("C:") and LetraSo does not ("C"); byte
        /// counts come from DriveInfo and the remaining descriptive fields from the WMI topology or
        /// its fallbacks.
        /// </summary>
        public class Disco
        {
            public double TotalBytes;
            public double UsadoBytes;
            public double LivreBytes;
            public int PercentUsado;
            public bool EhSistema;
            public bool Otimizavel;
            public string Letra = "";
            public string LetraSo = "";
            public string Rotulo = "";
            public string Sistema = "";
            public string Tipo = "";
            public string Modelo = "";
            public string Barramento = "";
            public string Saude = "Healthy";
        }

        public class ResultadoAnalise
        {
            public bool Ok { get; set; }
            public string? Erro { get; set; }
            public bool Recomenda { get; set; }
            public bool Ssd { get; set; }
            /// <summary>
            /// -1 means no fragmentation percentage was found in defrag's output.
            /// </summary>
            public int Percent { get; set; } = -1;
            public string Texto { get; set; } = "";
        }

        public class ResultadoOtimizacao
        {
            public bool Ok { get; set; }
            public string? Erro { get; set; }
            public string Operacao { get; set; } = "";
            public string Mensagem { get; set; } = "";
        }

        /// <summary>
        /// Per-physical-disk data from DiscosFisicos, shared by every letter on the same disk; an
        /// empty Tipo or Saude makes Listar use its fallbacks.
        /// </summary>
        private class Fisico
        {
            public string Tipo = "";
            public string Modelo = "";
            public string Barramento = "";
            public string Saude = "";
        }
    }
}
