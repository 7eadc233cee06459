/*
 * Samples every process's CPU time twice, `amostraMs` apart, then folds all processes that share a
 * name (case-insensitive) into one `Grupo`. Each group sums CPU share, working set and thread
 * counts, and keeps the earliest start time, a window title and the first readable module path. A
 * second pass sorts the PIDs and rounds the figures, then labels each group from the `Conhecidos`
 * table or from a path under the Windows folder. `Finalizar` works separately, killing PIDs one by
 * one and collecting distinct error messages.
 */
using System.Diagnostics;

namespace BelvaTia.Services;

/// <summary>
/// Processos em execução agrupados por nome (um chrome.exe com 20 processos vira um grupo só),
/// com CPU medida numa janela curta e memória, e a finalização de processos por PID.
/// </summary>
public static class ProcessosService
{
    /// <summary>Um programa: todos os processos com o mesmo nome.</summary>
    public class Grupo
    {
        /// <summary>Nome em minúsculas: única por grupo.</summary>
        public string Chave { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Categoria { get; set; } = "";   // App | Segundo plano | Windows
        public string Seguranca { get; set; } = "";   // Essencial | Cuidado | Seguro
        /// <summary>
        /// Share of all logical cores combined, capped at 100 and rounded to one decimal in
        /// `Snapshot`.
        /// </summary>
        public double CpuPct { get; set; }
        public double MemMB { get; set; }
        /// <summary>
        /// Percent of the total memory reported by
        /// `GC.GetGCMemoryInfo().TotalAvailableMemoryBytes`; 0 when that value is not positive.
        /// </summary>
        public double MemPctRam { get; set; }
        public int Instancias { get; set; }
        public int Threads { get; set; }
        public string Janela { get; set; } = "";
        public string Caminho { get; set; } = "";
        public string Empresa { get; set; } = "";
        /// <summary>
        /// Sorted ascending by `Snapshot`, one entry per instance in the group.
        /// </summary>
        public int[] Pids { get; set; } = Array.Empty<int>();
        /// <summary>O início mais antigo entre as instâncias; null quando o Windows nega o acesso.</summary>
        public DateTime? Inicio { get; set; }
    }

    // Componentes do Windows conhecidos: título, explicação simples e se finalizar é proibido.
    static readonly Dictionary<string, (string Titulo, string Descricao, bool Essencial)> Conhecidos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["System"] = ("Sistema (núcleo do Windows)", "O próprio núcleo do Windows: drivers, memória e disco passam por ele.", true),
        ["Registry"] = ("Registro do Windows", "Guarda na memória as configurações do Windows.", true),
        ["Memory Compression"] = ("Compressão de memória", "Comprime a memória pouco usada para caber mais coisa na RAM.", true),
        ["Secure System"] = ("Sistema seguro", "Parte protegida do Windows que guarda credenciais.", true),
        ["smss"] = ("Gerenciador de sessão", "Inicia a sessão do Windows quando o computador liga.", true),
        ["csrss"] = ("Subsistema do Windows", "Cuida das janelas de console e do desligamento. Sem ele o Windows para.", true),
        ["wininit"] = ("Inicialização do Windows", "Inicia os serviços do sistema na partida.", true),
        ["winlogon"] = ("Logon do Windows", "Cuida da entrada, do bloqueio e da saída do usuário.", true),
        ["services"] = ("Gerenciador de serviços", "Liga e desliga todos os serviços do Windows.", true),
        ["lsass"] = ("Autoridade de segurança", "Confere senhas e permissões. Finalizar reinicia o computador.", true),
        ["LsaIso"] = ("Credenciais isoladas", "Protege as senhas num ambiente isolado.", true),
        ["svchost"] = ("Host de serviços do Windows", "Roda os serviços do Windows (rede, som, atualizações...). Cada instância é um grupo de serviços.", true),
        ["dwm"] = ("Gerenciador de janelas", "Desenha as janelas, transparências e animações na tela.", true),
        ["fontdrvhost"] = ("Host de fontes", "Carrega as fontes usadas pelas janelas.", true),
        ["MsMpEng"] = ("Antivírus do Windows", "O Microsoft Defender verificando arquivos em tempo real.", true),
        ["explorer"] = ("Explorador de Arquivos", "A barra de tarefas, o menu Iniciar e as pastas. Finalizar some com a barra até ele reabrir.", false),
        ["sihost"] = ("Host da experiência do shell", "Cuida da central de ações e de partes da interface do Windows.", false),
        ["ctfmon"] = ("Entrada de texto", "Teclado, idiomas e escrita por toque.", false),
        ["RuntimeBroker"] = ("Agente de permissões", "Confere as permissões dos aplicativos da Microsoft Store.", false),
        ["SearchHost"] = ("Pesquisa do Windows", "A caixa de pesquisa da barra de tarefas.", false),
        ["SearchIndexer"] = ("Indexador de pesquisa", "Indexa os arquivos para a pesquisa ficar rápida.", false),
        ["StartMenuExperienceHost"] = ("Menu Iniciar", "Mostra o menu Iniciar.", false),
        ["ShellExperienceHost"] = ("Experiência do shell", "Relógio, notificações e outras partes da barra de tarefas.", false),
        ["TextInputHost"] = ("Teclado de toque e emojis", "Painel de emojis e teclado virtual.", false),
        ["spoolsv"] = ("Spooler de impressão", "Envia os documentos para a impressora.", false),
        ["audiodg"] = ("Áudio do Windows", "Processa o som. Finalizar corta o áudio por alguns segundos.", false),
        ["conhost"] = ("Host de console", "Janela por trás de programas de linha de comando.", false),
        ["dllhost"] = ("Host COM", "Roda componentes de outros programas, como miniaturas de imagens.", false),
        ["taskhostw"] = ("Host de tarefas", "Roda tarefas agendadas do Windows.", false),
        ["WmiPrvSE"] = ("Provedor WMI", "Responde a consultas de informação do sistema (inclusive deste painel).", false),
        ["SecurityHealthService"] = ("Segurança do Windows", "Acompanha o estado do antivírus e do firewall.", false),
        ["smartscreen"] = ("SmartScreen", "Confere se arquivos e sites são confiáveis.", false),
    };

    /// <summary>
    /// Used only as a path prefix test; when it is empty, the prefix test is skipped and only the
    /// `Conhecidos` table marks a group as Windows.
    /// </summary>
    static readonly string PastaWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Tira duas leituras do tempo de CPU separadas por <paramref name="amostraMs"/> e agrupa os
    /// processos por nome. A CPU é em relação a todos os núcleos (100% = máquina inteira ocupada).
    /// </summary>
    public static List<Grupo> Snapshot(int amostraMs)
    {
        // First CPU sample keyed by PID; a process that refuses the read is left out, and each
        // `Process` object is disposed right after.
        var antes = new Dictionary<int, TimeSpan>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { antes[p.Id] = p.TotalProcessorTime; } catch { }
        // The stopwatch starts after the first pass and is read after the second pass, so the
        // window covers the sleep plus the second read.
        var relogio = Stopwatch.StartNew();
        Thread.Sleep(amostraMs);

        var procs = Process.GetProcesses();
        // Lidos numa passada rápida como a primeira: o resto (janelas, módulos) é lento e
        // esticaria a janela dos últimos processos da lista.
        var depois = new Dictionary<int, TimeSpan>();
        foreach (var p in procs) try { depois[p.Id] = p.TotalProcessorTime; } catch { }
        // Capacity of the whole machine in CPU milliseconds: 1000 ms elapsed on 8 logical
        // processors gives 8000 ms, so a process that used 400 ms of CPU time in between scores
        // 400 / 8000 * 100 = 5%.
        double decorrido = relogio.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
        // Total memory in MB, the basis for `MemPctRam`.
        double ramMB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0;
        // Value holds the group, its PID list and whether any instance had a main window; names
        // that differ only in case share one entry.
        var grupos = new Dictionary<string, (Grupo G, List<int> Pids, bool Janela)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in procs)
        {
            using (p)
            {
                // PID 0 é o "Processo Ocioso": o tempo livre da CPU, não um programa.
                if (p.Id == 0) continue;
                string nome;
                try { nome = p.ProcessName; } catch { continue; }
                // The first process seen with a name creates the group, and `Nome` keeps that
                // casing.
                if (!grupos.TryGetValue(nome, out var e))
                    grupos[nome] = e = (new Grupo { Chave = nome.ToLowerInvariant(), Nome = nome }, new List<int>(), false);
                var g = e.G;
                e.Pids.Add(p.Id);
                g.Instancias++;
                try
                {
                    // Processos que nasceram durante a amostra não têm leitura anterior: contam 0.
                    if (antes.TryGetValue(p.Id, out var t0) && depois.TryGetValue(p.Id, out var t1) && decorrido > 0)
                        g.CpuPct += Math.Max(0, (t1 - t0).TotalMilliseconds) / decorrido * 100;
                }
                catch { }
                // Each property is read in its own try, so one refused read does not drop the
                // other figures for that instance.
                try { g.MemMB += p.WorkingSet64 / 1048576.0; } catch { }
                try { g.Threads += p.Threads.Count; } catch { }
                // The earliest readable start time wins; it stays null only if every instance
                // refuses the read.
                try { var ini = p.StartTime; if (g.Inicio is null || ini < g.Inicio) g.Inicio = ini; } catch { }
                try
                {
                    // Any windowed instance marks the group as having a window, which later
                    // selects the "App" category.
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        e.Janela = true;
                        // Keeps the first non-empty title; an empty title from an earlier instance
                        // can still be replaced.
                        if (g.Janela == "") g.Janela = p.MainWindowTitle ?? "";
                    }
                }
                catch { }
                // The module path is tried on each instance until one succeeds.
                if (g.Caminho == "")
                    try { g.Caminho = p.MainModule?.FileName ?? ""; } catch { }
                // `e` is a copy of the tuple, so it must be stored back or the `Janela` flag set
                // above is lost.
                grupos[nome] = e;
            }
        }

        var lista = new List<Grupo>();
        foreach (var (g, pids, janela) in grupos.Values)
        {
            g.Pids = pids.OrderBy(x => x).ToArray();
            // Summed instances are capped: two processes at 60% each report 100, not 120.
            g.CpuPct = Math.Round(Math.Min(100, g.CpuPct), 1);
            g.MemMB = Math.Round(g.MemMB, 1);
            // Uses the already rounded MB value: 819.2 MB of 16384 MB gives 5.0.
            g.MemPctRam = ramMB > 0 ? Math.Round(g.MemMB / ramMB * 100, 1) : 0;
            string descArquivo = "";
            if (g.Caminho != "")
                try
                {
                    // Company and file description come from the version resource of the path
                    // found above; a failed read leaves both empty.
                    var v = FileVersionInfo.GetVersionInfo(g.Caminho);
                    g.Empresa = (v.CompanyName ?? "").Trim();
                    descArquivo = (v.FileDescription ?? "").Trim();
                }
                catch { }

            // When the lookup fails, `c` stays default (null title and description, `Essencial`
            // false), so the fallbacks below apply. Being known or under the Windows folder gives
            // "Windows" even if the process has a window.
            bool doWindows = Conhecidos.TryGetValue(g.Nome, out var c)
                || (g.Caminho != "" && PastaWindows != "" && g.Caminho.StartsWith(PastaWindows, StringComparison.OrdinalIgnoreCase));
            g.Categoria = doWindows ? "Windows" : janela ? "App" : "Segundo plano";
            // Sem caminho legível: processo de outra conta (sistema/serviço), não dá para dizer que é seguro.
            g.Seguranca = c.Essencial ? "Essencial" : doWindows || g.Caminho == "" ? "Cuidado" : "Seguro";
            // Falls back to the table title, then the file description, then the process name.
            g.Titulo = c.Titulo ?? (descArquivo != "" ? descArquivo : g.Nome);
            g.Descricao = c.Descricao ?? g.Categoria switch
            {
                "App" => "Programa aberto por você, com janela na tela.",
                "Windows" => "Componente do Windows ou serviço do sistema.",
                _ => "Roda em segundo plano, sem janela: atualizadores, sincronização ou ajudantes de outros programas.",
            };
            lista.Add(g);
        }
        return lista;
    }

    /// <summary>
    /// Finaliza os processos. Devolve quantos terminaram e as mensagens de falha distintas;
    /// um PID que já não existe conta como finalizado.
    /// </summary>
    public static (int, List<string>) Finalizar(IEnumerable<int> pids)
    {
        int n = 0;
        var falhas = new List<string>();
        // `Distinct` keeps a repeated PID from being killed or counted twice.
        foreach (var id in pids.Distinct())
        {
            try
            {
                // `GetProcessById` throws `ArgumentException` for a PID that is no longer running,
                // and the catch below counts that as finished.
                using var p = Process.GetProcessById(id);
                p.Kill();
                // Waits up to 3 seconds; the count goes up even if the wait times out.
                p.WaitForExit(3000);
                n++;
            }
            catch (ArgumentException) { n++; }
            catch (Exception e) { if (!falhas.Contains(e.Message)) falhas.Add(e.Message); }
        }
        // Returns the count plus the distinct failure messages, which is empty when every PID
        // ended or was already gone.
        return (n, falhas);
    }
}
