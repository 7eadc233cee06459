/*
 * Runs a one-shot PC health check and turns each reading into display-ready items grouped by
 * category. Each category builder reads from one or more sources: DriveInfo, WMI, the registry,
 * the process list, a ping or other services. It grades every reading with a status string through
 * NovoItem and wraps the items with NovaCategoria, which derives the category's worst status,
 * colour and glyph. Executar runs all builders in parallel, keeps those that finished with a
 * non-null result, and totals the item statuses into a Resultado. Publicar is a separate step that
 * stores a result in Ultimo and raises Concluido; Executar does not call it, so a caller must do
 * both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;
using BelvaTia.Models;

namespace BelvaTia.Services
{
    // Motor do "Diagnóstico de Saúde do PC": varre disco, memória, processador,
    // temperatura, segurança (Defender/Firewall), inicialização, rede e bateria,
    // agrupando o resultado em categorias com status (OK / Aviso / Atenção).
    //
    // Glifos do Segoe MDL2 Assets via char cast a partir de hex.
    public static class DiagnosticoService
    {
        /// <summary>
        /// Keys must match exactly the names passed to NovaCategoria; a name missing here gets the
        /// generic fallback glyph there instead of an error.
        /// </summary>
        private static readonly Dictionary<string, string> GlifosCat = new()
        {
            ["Armazenamento"] = "EDA2",   // HardDrive
            ["Memória & Processador"] = "E950",
            ["Segurança"] = "E72E",
            ["Sistema & Inicialização"] = "E7F8",
            ["Processos"] = "E71D",
            ["Rede"] = "E968",           // NetworkTower
            ["Bateria"] = "E83F",
        };

        /// <summary>
        /// Parses the code as base 16 and casts it to a single UTF-16 char, so only values up to
        /// FFFF fit; a non-hex string throws a FormatException.
        /// </summary>
        private static string GlifoDe(string hex)
        {
            return ((char)System.Convert.ToInt32(hex, 16)).ToString();
        }

        /// <summary>
        /// Keys are case-sensitive and "Atencao" is spelled without the accent, so "Info" and any
        /// other value get the grey fallback.
        /// </summary>
        public static string StatusCor(string s) => s switch
        {
            "Atencao" => "#F85149", // vermelho
            "Aviso" => "#E3A008",   // âmbar
            "OK" => "#3FB950",      // verde
            _ => "#8B929B",         // cinza
        };

        /// <summary>
        /// The labels shift one level relative to the internal names: internal "Aviso" is shown as
        /// "Atenção" and internal "Atencao" as "Crítico".
        /// </summary>
        private static string StatusTexto(string s) => s switch
        {
            "Atencao" => "Crítico",
            "Aviso" => "Atenção",
            "OK" => "Normal",
            _ => "Info",
        };

        /// <summary>
        /// Cria um item do diagnóstico. <paramref name="status"/> resolve cor e ícone.
        /// </summary>
        private static Item NovoItem(string label, string valor, string detalhe = "", string status = "Info")
        {
            // Uses the same status strings as StatusCor, so an item's colour and icon always
            // agree; any value other than the three graded ones gets the info glyph.
            var icone = status switch
            {
                "OK" => "E73E",      // CheckMark
                "Aviso" => "E7BA",  // Warning
                "Atencao" => "EA39",
                _ => "E946",        // Info
            };
            // ItemCor and StatusGlifo are computed once here from status; changing Status on the
            // returned item later does not update them.
            return new Item
            {
                Label = label,
                Valor = valor,
                Detalhe = detalhe,
                Status = status,
                ItemCor = StatusCor(status),
                StatusGlifo = GlifoDe(icone),
            };
        }

        /// <summary>
        /// Cria uma categoria calculando o pior status entre seus itens
        /// (Atencao > Aviso > OK > Info) e preenchendo a categoria inteira.
        /// </summary>
        private static Categoria NovaCategoria(string nome, List<Item> itens)
        {
            // Ranks statuses so the most severe one wins; Info has weight 0 but is filtered out
            // first, so it only becomes the result when every item is Info or the list is empty.
            var peso = new Dictionary<string, int>
            {
                ["Atencao"] = 3,
                ["Aviso"] = 2,
                ["OK"] = 1,
                ["Info"] = 0,
            };
            // Example: items OK, Aviso and Info leave OK and Aviso here, the descending sort puts
            // Aviso first, and the category becomes Aviso.
            var ruins = itens.Where(i => i.Status != "Info").ToList();
            var status = ruins.Count > 0 ? ruins.OrderByDescending(i => peso[i.Status]).First().Status : "Info";
            // A name not found in GlifosCat falls back to a generic glyph instead of throwing.
            var gCat = GlifosCat.TryGetValue(nome, out var g) ? g : "E9D9";
            return new Categoria
            {
                Nome = nome,
                Itens = itens,
                Status = status,
                StatusCor = StatusCor(status),
                StatusTexto = StatusTexto(status),
                Glifo = GlifoDe(gCat),
            };
        }

        /// <summary>
        /// Wrapper seguro para consultas WMI (retorna lista vazia em caso de erro
        /// e ignora silenciosamente namespaces indisponíveis).
        /// </summary>
        private static IEnumerable<ManagementObject> Wmi(string consulta, string escopo = @"root\cimv2")
        {
            // Results are copied into this list before the searcher and collection are disposed at
            // the end of the using scope, so callers can still enumerate them. On any failure the
            // method returns whatever was collected so far, usually nothing, and every caller
            // treats an empty result as "not available".
            var lista = new List<ManagementObject>();
            try
            {
                using var s = new ManagementObjectSearcher(escopo, consulta);
                using var resultado = s.Get();
                foreach (ManagementObject mo in resultado) lista.Add(mo);
            }
            catch { /* namespace ausente, permissão negada ou WMI corrompido */ }
            return lista;
        }

        /// <summary>Formata um <see cref="TimeSpan"/> de uptime no padrão curto usado na UI.</summary>
        private static string Uptime(System.TimeSpan span)
        {
            // Example: 3 days, 4 hours and 5 minutes gives "3d 04h 05m"; under one day the day
            // part is dropped, giving "04h 05m". Seconds are never shown.
            if (span.Days > 0) return $"{span.Days}d {span.Hours:00}h {span.Minutes:00}m";
            return $"{span.Hours:00}h {span.Minutes:00}m";
        }

        // ---------------- Armazenamento ----------------
        private static Categoria Armazenamento()
        {
            // Each section below appends its own items independently, so a failure while reading
            // drive space still lets the physical-disk section run.
            var itens = new List<Item>();

            // 1) Espaço de cada unidade fixa (DriveInfo).
            //    Uso: >=90% Atenção, >=75% Aviso, com aviso explícito
            //    em Atenção direcionando para a aba Limpeza.
            try
            {
                var drives = DriveInfo.GetDrives().Where(d =>
                {
                    // Reading DriveType or IsReady can throw for some drives; the inner try counts
                    // such a drive as not ready instead of aborting the whole list.
                    try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; }
                }).ToList();
                foreach (var drive in drives)
                {
                    double total = drive.TotalSize, livre = drive.TotalFreeSpace, usado = total - livre;
                    // The percentage is rounded, not truncated. For example, 400 GB used of 500 GB
                    // is 80% and Aviso, while 89.6% rounds to 90 and becomes Atencao. A zero total
                    // reports 0% instead of dividing by zero.
                    int usadoPct = total > 0 ? (int)System.Math.Round(usado / total * 100) : 0;
                    string s = usadoPct >= 90 ? "Atencao" : usadoPct >= 75 ? "Aviso" : "OK";
                    string det = $"{GB(usado)} usados de {GB(total)} — {GB(livre)} livres.";
                    if (s == "Atencao") det += " Espaço crítico: libere arquivos na aba Limpeza.";
                    itens.Add(NovoItem("Unidade " + drive.Name.TrimEnd('\\'), $"{usadoPct}% em uso", det, s));
                }

                // Divides bytes by 2^30 and rounds to one decimal, formatted with the current
                // culture so the decimal separator follows the user's locale; as a static local
                // function it can be declared after its first use.
                static string GB(double x) => System.Math.Round(x / 1_073_741_824.0, 1).ToString(CultureInfo.CurrentCulture) + " GB";

                // Se não houve unidade fixa (caso raro), registra um item Info
                // protetor para a categoria nunca ficar vazia.
                if (drives.Count == 0)
                    itens.Add(NovoItem("Unidades de disco", "--", "Não foi possível ler nenhuma unidade fixa.", "Info"));
            }
            catch
            {
                // Any failure while enumerating drives adds a single Info item, which leaves the
                // category status to the other items.
                itens.Add(NovoItem("Unidades de disco", "--", "Falha ao ler informações de disco.", "Info"));
            }

            // 2) Saúde física S.M.A.R.T (best-effort — pode não existir em
            //    versões antigas do Windows).
            var discos = Wmi(
                "SELECT FriendlyName, HealthStatus, Size, MediaType FROM MSFT_PhysicalDisk",
                @"root\Microsoft\Windows\Storage").ToList();
            // Wmi swallows its own errors, so an empty list here covers both an absent storage
            // namespace and a failed query, and both show the same "unavailable" item.
            if (discos.Count == 0)
            {
                // Fallback informativo: mostra ao menos que o recurso não
                // existe neste Windows, em vez de ocultar a informação.
                itens.Add(NovoItem("Saúde física dos discos (S.M.A.R.T.)", "Indisponível",
                    "Este recurso não está disponível nesta versão do Windows.", "Info"));
            }

            foreach (var d in discos)
            {
                // A missing HealthStatus falls back to 5, which is not 0, so such a disk is graded
                // Atencao and its text becomes the dash from the switch below.
                int health = System.Convert.ToInt32(d["HealthStatus"] ?? 5);
                // HealthStatus: 0=Healthy, 1=Warning, 2=Unhealthy
                // Qualquer valor diferente de 0 é mapeado para Atencao.
                string s = health == 0 ? "OK" : "Atencao";
                string estadoTexto = health switch { 0 => "Saudável", 1 => "Atenção", 2 => "Com problemas", _ => "—" };

                // Size is read in bytes and rounded to whole GB with the same 2^30 divisor; a
                // missing or zero size shows "--".
                double size = System.Convert.ToDouble(d["Size"] ?? 0);
                string tamanho = size > 0 ? $"{System.Math.Round(size / 1_073_741_824.0)} GB" : "--";

                // Only codes 3, 4 and 5 are named; a missing value defaults to 0 and, like any
                // other code, reads "não informado".
                string tipo = System.Convert.ToInt32(d["MediaType"] ?? 0) switch
                {
                    3 => "HD (mecânico)",
                    4 or 5 => "SSD",
                    _ => "não informado",
                };

                itens.Add(NovoItem("Disco físico: " + d["FriendlyName"], estadoTexto,
                    $"{tamanho} · tipo: {tipo}", s));
            }

            return NovaCategoria("Armazenamento", itens);
        }

        // ---------------- Memória & Processador ----------------
        private static Categoria MemoriaCpu()
        {
            var itens = new List<Item>();

            // 1) Uso de memória RAM (Win32_OperatingSystem retorna em kB).
            try
            {
                // First throws when WMI returned no instance, including after a swallowed WMI
                // error; the catch below then adds the Info fallback item.
                var os = Wmi("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").First();
                double total = System.Convert.ToDouble(os["TotalVisibleMemorySize"]);
                double livre = System.Convert.ToDouble(os["FreePhysicalMemory"]);
                double usado = total - livre;
                // Unlike the disk check, the percentage here is truncated, so 89.9% becomes 89 and
                // stays Aviso. In the detail text, dividing kB by 1,048,576 (2^20) yields GB.
                int pct = total > 0 ? (int)(usado / total * 100) : 0;
                string s = pct >= 90 ? "Atencao" : pct >= 75 ? "Aviso" : "OK";
                itens.Add(NovoItem("Memória RAM", $"{pct}% em uso",
                    $"{System.Math.Round(usado / 1_048_576.0, 1)} GB usados de {System.Math.Round(total / 1_048_576.0, 1)} GB totais.", s));
            }
            catch { itens.Add(NovoItem("Memória RAM", "--", "Não foi possível ler o uso de memória.", "Info")); }

            // 2) Carga de CPU pontual (amostragem de 400 ms via TelemetriaService).
            try
            {
                // CPU uses higher thresholds than memory and disk: 80 for Aviso and 95 for
                // Atencao.
                int cpu = TelemetriaService.CpuAgora(400);
                // This call sits inside the same try as the sample, so if either throws, the whole
                // item is replaced by the Info fallback and the load value is not shown on its
                // own.
                string nome = HardwareService.Obter().CpuNome;
                string s = cpu >= 95 ? "Atencao" : cpu >= 80 ? "Aviso" : "OK";
                // ProcessorCount reports logical processors; the zero check only drops the count
                // from the detail text.
                int nucleos = System.Environment.ProcessorCount;
                itens.Add(NovoItem("Processador (uso no momento)", $"{cpu}%",
                    nucleos > 0 ? $"{nucleos} núcleos lógicos · {nome}" : nome, s));
            }
            catch { itens.Add(NovoItem("Processador", "--", "Não foi possível ler o uso de CPU.", "Info")); }

            // 3) Temperatura (nem toda máquina expõe — tratar null com
            //    mensagem amigável "Não disponível").
            var temp = TelemetriaService.LerTemperatura();
            // A null reading becomes a neutral Info item, so a machine without a sensor is never
            // graded worse for it.
            if (!temp.HasValue)
            {
                itens.Add(NovoItem("Temperatura", "Não disponível",
                    "O hardware/BIOS desta máquina não expõe a leitura de temperatura via ACPI.", "Info"));
            }
            else
            {
                // Example: 72 °C is Aviso and 85 °C or more is Atencao. Only Atencao gets the
                // ventilation hint; Aviso and OK share the other detail text.
                string s = temp >= 85 ? "Atencao" : temp >= 70 ? "Aviso" : "OK";
                itens.Add(NovoItem("Temperatura", $"{temp}°C",
                    s == "Atencao" ? "Temperatura elevada: verifique a ventilação/cooler do equipamento."
                        : "Dentro da faixa normal de operação.", s));
            }

            return NovaCategoria("Memória & Processador", itens);
        }

        // ---------------- Segurança ----------------
        /// <summary>
        /// Detecta pendência de reinicialização (Windows Update ou renomeação de
        /// arquivos pendente).
        /// </summary>
        public static bool ReinicioPendente()
        {
            // Checks three registry locations in order and returns at the first hit. For the first
            // two keys only their existence matters; their contents are not read.
            try
            {
                using var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
                if (cbs != null) return true;
                using var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
                if (wu != null) return true;
                using var pfro = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
                // The null-conditional covers a missing Session Manager key, which then counts as
                // no pending rename.
                if (pfro?.GetValue("PendingFileRenameOperations") != null) return true;
            }
            catch { }
            // Also reached when opening the registry throws, so an access error reads as "no
            // reboot pending".
            return false;
        }

        private static Categoria Seguranca()
        {
            var itens = new List<Item>();

            // 1) Windows Defender via MSFT_MpComputerStatus; sem ele, registra
            //    um item Info de antivírus não detectado.
            var defender = Wmi("SELECT RealTimeProtectionEnabled, AntivirusSignatureAge, QuickScanEndTime FROM MSFT_MpComputerStatus",
                @"root\Microsoft\Windows\Defender").FirstOrDefault();

            // A missing Defender namespace or class gives null through Wmi and FirstOrDefault,
            // which produces the neutral Info item below rather than a warning.
            if (defender != null)
            {
                // A missing value counts as disabled, and the item is graded Atencao.
                bool realTime = System.Convert.ToBoolean(defender["RealTimeProtectionEnabled"] ?? false);
                string ultimaVerif = "Nenhuma verificação rápida registrada.";
                try
                {
                    // The value is a DMTF datetime string, which ManagementDateTimeConverter turns
                    // into a DateTime; an unparsable string keeps the default text because of the
                    // empty catch.
                    var qs = defender["QuickScanEndTime"] as string;
                    if (!string.IsNullOrEmpty(qs))
                        ultimaVerif = $"Última verificação rápida: {ManagementDateTimeConverter.ToDateTime(qs):dd/MM/yyyy HH:mm}";
                }
                catch { }
                itens.Add(NovoItem("Proteção em tempo real (Defender)", realTime ? "Ativada" : "Desativada", ultimaVerif, realTime ? "OK" : "Atencao"));

                // If the signature age is missing, no definitions item is added at all.
                if (defender["AntivirusSignatureAge"] != null)
                {
                    int idade = System.Convert.ToInt32(defender["AntivirusSignatureAge"]);
                    // Age in days: 0 to 6 is OK, 7 to 13 is Aviso, and 14 or more is Atencao.
                    string s = idade >= 14 ? "Atencao" : idade >= 7 ? "Aviso" : "OK";
                    itens.Add(NovoItem("Definições de vírus", $"{idade} dia(s) desde a última atualização",
                        "Definições desatualizadas reduzem a eficácia da proteção.", s));
                }
            }
            else
            {
                itens.Add(NovoItem("Antivírus", "Não detectado",
                    "Windows Defender não encontrado nesta máquina, ou outro antivírus está em uso.", "Info"));
            }

            // 2) Firewall — via registro (EnableFirewall: 1=ativo nos
            //    três perfis DomainProfile/StandardProfile/PublicProfile).
            //    Chave ou valor ausente conta como perfil desativado.
            try
            {
                // Pairs the label shown to the user with the registry subkey it is read from; note
                // that "Private" reads StandardProfile.
                var perfis = new[] { ("Domain", "DomainProfile"), ("Private", "StandardProfile"), ("Public", "PublicProfile") };
                int ativos = 0; var desativados = new List<string>();
                foreach (var (nome, sub) in perfis)
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + sub);
                    // Example: Domain and Private set to 1 with Public missing gives 2 active,
                    // which is Aviso, with the detail "Perfis desativados: Public.".
                    if (System.Convert.ToInt32(k?.GetValue("EnableFirewall") ?? 0) == 1) ativos++;
                    else desativados.Add(nome);
                }
                // Only all three on gives OK; none on gives Atencao.
                string s = ativos == 3 ? "OK" : ativos == 0 ? "Atencao" : "Aviso";
                itens.Add(NovoItem("Firewall do Windows", $"{ativos} de 3 perfis ativos",
                    desativados.Count > 0 ? "Perfis desativados: " + string.Join(", ", desativados) + "." : "Todos os perfis de rede estão protegidos.", s));
            }
            catch { }

            // 3) Reinicialização pendente — detecção por chaves de registro.
            if (ReinicioPendente())
                itens.Add(NovoItem("Reinicialização pendente", "Sim",
                    "O Windows aplicou atualizações que só terminam de instalar após reiniciar.", "Aviso"));
            else
                itens.Add(NovoItem("Reinicialização pendente", "Não", "Nenhuma reinicialização pendente encontrada.", "OK"));

            return NovaCategoria("Segurança", itens);
        }

        // ---------------- Sistema & Inicialização ----------------
        private static Categoria Sistema()
        {
            var itens = new List<Item>();

            // 1) Uptime — Environment.TickCount64 não estoura como o antigo
            //    TickCount de 32 bits.
            try
            {
                // TickCount64 counts milliseconds since boot; an uptime of 7 days or more is
                // graded Aviso.
                var uptime = System.TimeSpan.FromMilliseconds(System.Environment.TickCount64);
                string s = uptime.Days >= 7 ? "Aviso" : "OK";
                itens.Add(NovoItem("Tempo ligado (uptime)", Uptime(uptime),
                    s == "Aviso" ? "Muito tempo sem reiniciar pode acumular lentidão. Considere reiniciar o computador."
                        : "Tempo de atividade normal desde o último boot.", s));
            }
            catch { /* best-effort */ }

            // 2) Atualizações do Windows recentes — Win32_QuickFixEngineering
            //    expõe InstalledOn como string com formato variável (às vezes
            //    valor inválido). Tratamos via TryParse defensivo, pulando os
            //    inválidos, e guardamos o mais recente.
            try
            {
                // ultima and ultimaId are always updated together, so the ID shown matches the
                // newest parsed date.
                DateTime? ultima = null;
                string ultimaId = "";
                foreach (var hf in Wmi("SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    // A null InstalledOn becomes an empty string, which fails every parse below
                    // and is skipped. Parsing tries en-US first and then the current culture, so a
                    // string readable both ways is taken month-first. If both fail, the string is
                    // tried as a hex FILETIME before the entry is skipped.
                    var raw = System.Convert.ToString(hf["InstalledOn"]) ?? "";
                    // Formatos possíveis: "5/13/2026" (US), "13/05/2026" (BR).
                    if (!DateTime.TryParse(raw, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out var dt) &&
                        !DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                    {
                        // FILETIME em hex, fallback.
                        if (long.TryParse(raw, NumberStyles.HexNumber, null, out var ft) && (dt = DateTime.FromFileTime(ft)) > DateTime.MinValue) { }
                        else continue;
                    }
                    // The comparison is strict, so when two hotfixes share the newest date, the
                    // first one enumerated keeps its ID.
                    if (ultima == null || dt > ultima) { ultima = dt; ultimaId = System.Convert.ToString(hf["HotFixID"]) ?? ""; }
                }
                if (ultima is DateTime d)
                {
                    // Counts whole days, truncated; 90 days or more since the newest update is
                    // Aviso.
                    int dias = (int)(DateTime.Now - d).TotalDays;
                    itens.Add(NovoItem("Últimas atualizações do Windows", $"há {dias} dia(s)",
                        $"Última atualização instalada: {ultimaId} em {d:dd/MM/yyyy}.", dias >= 90 ? "Aviso" : "OK"));
                }
                else
                {
                    // Reached when no entry had a parseable date, including when WMI returned
                    // nothing.
                    itens.Add(NovoItem("Atualizações do Windows", "--",
                        "Não foi possível determinar a data da última atualização instalada.", "Info"));
                }
            }
            catch { }

            // 3) Inicialização com o Windows — destaca máquinas com excesso
            //    de itens ligados (Aviso acima de 15).
            try
            {
                // Only enabled entries count against the threshold, so 15 is still OK and 16 is
                // Aviso; the total shown in the detail also includes disabled ones.
                var entradas = StartupService.GetStartupItems();
                int habilitados = entradas.Count(s => s.Habilitado);
                itens.Add(NovoItem("Itens iniciando com o Windows", $"{habilitados} ligado(s)",
                    $"Total listado: {entradas.Count}. Muitos programas ligados deixam a inicialização mais lenta — veja a aba Limpeza, em Inicialização.",
                    habilitados > 15 ? "Aviso" : "OK"));
            }
            catch { itens.Add(NovoItem("Itens de inicialização", "--", "Não foi possível ler os itens de inicialização.", "Info")); }

            return NovaCategoria("Sistema & Inicialização", itens);
        }

        // ---------------- Processos ----------------
        private static Categoria Processos()
        {
            var itens = new List<Item>();
            try
            {
                // The process count is an Info item, so it never changes the category status.
                var procs = System.Diagnostics.Process.GetProcesses();
                itens.Add(NovoItem("Processos em execução", procs.Length.ToString(),
                    "Contagem total de processos ativos no momento.", "Info"));

                System.Diagnostics.Process? maior = null;
                long maiorBytes = 0;
                foreach (var p in procs)
                {
                    // A process whose WorkingSet64 cannot be read is skipped; because the
                    // comparison is strict, ties keep the first process found.
                    try
                    {
                        if (p.WorkingSet64 > maiorBytes)
                        {
                            maiorBytes = p.WorkingSet64;
                            maior = p;
                        }
                    }
                    catch { }
                }

                if (maior != null)
                {
                    // Converts bytes to MB with rounding; 2048 MB or more is Aviso, otherwise the
                    // item stays Info, so this category never reaches OK.
                    long mb = (long)System.Math.Round(maiorBytes / 1_048_576.0);
                    itens.Add(NovoItem("Maior consumo de memória", $"{maior.ProcessName} — {mb} MB",
                        $"PID {maior.Id}. Veja a aba Processos para encerrar, se necessário.", mb >= 2048 ? "Aviso" : "Info"));
                }

                // Every Process object in the snapshot is disposed only after the largest one's
                // name and ID were read, since maior points into the same array.
                foreach (var p in procs)
                {
                    p.Dispose();
                }
            }
            catch { itens.Add(NovoItem("Processos", "--", "Não foi possível listar os processos em execução.", "Info")); }

            return NovaCategoria("Processos", itens);
        }

        // ---------------- Rede ----------------
        private static Categoria Rede()
        {
            var itens = new List<Item>();
            try
            {
                // The adapter count is Info, so the category status comes only from the ping
                // result below.
                var adaptadores = RedeService.Adaptadores();
                int ativos = adaptadores.Count(a => a.Ativo);
                itens.Add(NovoItem("Adaptadores de rede ativos", $"{ativos} de {adaptadores.Count}",
                    "Veja a aba Rede para detalhes de cada adaptador.", "Info"));
            }
            catch { }

            try
            {
                using var ping = new Ping();
                // Waits up to 1500 ms. Any reply status other than Success is graded Aviso, while
                // an exception thrown by Send is caught and gives an Info item instead.
                var reply = ping.Send("1.1.1.1", 1500); // cloudflare dns
                bool online = reply.Status == IPStatus.Success;
                itens.Add(NovoItem("Conectividade com a internet", online ? "Conectado" : "Sem resposta",
                    online ? $"Latência: {reply.RoundtripTime} ms." : "Não foi possível alcançar a internet (teste de 1.5s).",
                    online ? "OK" : "Aviso"));
            }
            catch { itens.Add(NovoItem("Conectividade com a internet", "--", "Não foi possível testar a conectividade.", "Info")); }

            return NovaCategoria("Rede", itens);
        }

        // ---------------- Bateria (best-effort, só notebooks) ----------------
        private static Categoria? Bateria()
        {
            // On a machine without a Win32_Battery instance this returns null, and Executar then
            // leaves the category out entirely.
            var b = Wmi("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery").FirstOrDefault();
            if (b == null) return null;
            // A missing charge reads as 0 and is graded Aviso, as is any charge of 20% or less.
            int carga = System.Convert.ToInt32(b["EstimatedChargeRemaining"] ?? 0);
            int estado = System.Convert.ToInt32(b["BatteryStatus"] ?? 0);
            string estadoTxt = estado switch
            {
                1 => "Descarregando (na bateria)",
                2 => "Ligada na tomada",
                3 => "Carregada",
                4 => "Bateria fraca",
                5 => "Bateria crítica",
                6 => "Carregando",
                7 => "Carregando (alta)",
                8 => "Carregando (baixa)",
                9 => "Carregando (crítica)",
                _ => "Estado desconhecido",
            };
            return NovaCategoria("Bateria", new List<Item>
            {
                NovoItem("Carga da bateria", $"{carga}%", estadoTxt + ".",
                    carga <= 20 ? "Aviso" : "OK"),
            });
        }

        // ---------------- Orquestração ----------------
        // Cada categoria roda em paralelo (Task.Run + WaitAll, limite de 45 s).
        public static Resultado Executar()
        {
            // Construtores das categorias (cada um independente, sem
            // estado compartilhado) — Bateria pode retornar null.
            Func<Categoria?>[] construtores =
            {
                () => Armazenamento(),
                () => MemoriaCpu(),
                () => Seguranca(),
                () => Sistema(),
                () => Processos(),
                () => Rede(),
                () => Bateria(),
            };
            // Task.Run puts each builder on the thread pool so slow sections such as the CPU
            // sample and the ping overlap. The inner try turns an exception into a null result
            // rather than a faulted task.
            var tarefas = construtores
                .Select(f => Task.Run(() => { try { return f(); } catch { return null; } }))
                .ToArray();
            // Waits at most 45 s. Tasks still running after that are not cancelled, but they are
            // left out below because they have not completed; the surrounding try keeps any
            // WaitAll exception from escaping.
            try { Task.WaitAll(tarefas, System.TimeSpan.FromSeconds(45)); } catch { }

            // Só inclui categorias completadas com sucesso (Result nulo =
            // categoria de bateria ausente, ou exceção — manter o diagnóstico
            // utilizável mesmo com alguma seção quebrada).
            var cats = tarefas
                .Where(t => t.IsCompletedSuccessfully && t.Result != null)
                .Select(t => t.Result!)
                .ToList();

            // Totals count items across all kept categories, and Info items are counted in none of
            // them. The overall status is Atencao if any item is critical, else Aviso if any has a
            // warning, else OK; that last case includes runs with only Info items or no
            // categories.
            var todos = cats.SelectMany(c => c.Itens).ToList();
            int ok = todos.Count(i => i.Status == "OK");
            int avisos = todos.Count(i => i.Status == "Aviso");
            int criticos = todos.Count(i => i.Status == "Atencao");
            string geral = criticos > 0 ? "Atencao" : avisos > 0 ? "Aviso" : "OK";
            return new Resultado
            {
                GeradoEm = $"concluído às {System.DateTime.Now:HH:mm:ss}",
                Categorias = cats,
                TotalOk = ok,
                TotalAviso = avisos,
                TotalAtencao = criticos,
                StatusGeralCor = StatusCor(geral),
                StatusGeralTexto = geral == "Atencao" ? "Ação necessária" : geral == "Aviso" ? "Requer atenção" : "Tudo certo",
                ResumoTexto = $"{ok} verificações normais · {avisos} aviso(s) · {criticos} crítico(s)",
            };
        }

        /// <summary>
        /// One graded line of the report; Status holds one of the four strings NovoItem
        /// understands.
        /// </summary>
        public class Item
        {
            public string Label { get; set; } = "";
            public string Valor { get; set; } = "";
            public string Detalhe { get; set; } = "";
            public string Status { get; set; } = "Info";   // "OK" "Aviso" "Atencao" "Info"
            public string ItemCor { get; set; } = "#8B929B";
            public string StatusGlifo { get; set; } = "";
        }
        /// <summary>
        /// Status, StatusCor, StatusTexto and Glifo are all set by NovaCategoria from the item list
        /// at construction; adding items later does not recompute them.
        /// </summary>
        public class Categoria
        {
            public string Nome { get; set; } = "";
            public List<Item> Itens { get; set; } = new();
            public string Status { get; set; } = "Info";
            public string StatusCor { get; set; } = "#8B929B";   // pior item
            public string StatusTexto { get; set; } = "Info";    // "Crítico"/"Atenção"/"Normal"/"Info"
            public string Glifo { get; set; } = "";
        }
        /// <summary>
        /// Snapshot of one run, built once by Executar; its three totals match the statuses of the
        /// items inside Categorias.
        /// </summary>
        public class Resultado
        {
            /// <summary>
            /// Holds a finished sentence with the completion time, not a DateTime value.
            /// </summary>
            public string GeradoEm = "";
            public List<Categoria> Categorias = new();
            public int TotalOk, TotalAviso, TotalAtencao;
            public string StatusGeralCor = "", StatusGeralTexto = "", ResumoTexto = "";
        }

        // Guarda o último resultado e avisa os assinantes quando uma nova
        // varredura é publicada.
        public static Resultado? Ultimo { get; set; }
        /// <summary>
        /// Raised by Publicar with the same instance it has just stored in Ultimo.
        /// </summary>
        public static event System.Action<Resultado>? Concluido;
        /// <summary>
        /// Ultimo is set before the event is raised, so a handler that reads Ultimo sees the new
        /// result. Handler exceptions are swallowed, so publishing never throws to the caller.
        /// </summary>
        public static void Publicar(Resultado r)
        {
            Ultimo = r;
            try { Concluido?.Invoke(r); } catch { }
        }
    }
}
