/*
 * Turns a typed request into an intent, reads a snapshot of the PC, answers informational intents
 * with formatted Portuguese text, and builds and runs change plans. Entender normalises the text
 * and walks the ordered Regras table; AnalisarAsync produces the Perfil that MontarPlanoAsync and
 * several answers read. MontarPlanoAsync only lists steps, each with a Tipo and the data it needs,
 * and ExecutarAsync later performs the checked, unblocked ones. Programs closed by a plan are kept
 * in the static _fechados list, which OQueDesfazer counts and DesfazerTudoAsync reopens and
 * empties, so undo covers only programs closed while this process runs.
 */
using System.Globalization;
using System.Text;
using BelvaTia.Models;

namespace BelvaTia.Services;

/// <summary>
/// O cérebro do Z: entende o pedido digitado, mede o PC e monta/executa planos juntando o que
/// as telas já oferecem (Turbo, Limpeza, Rede, GPU). Nada aqui muda o PC sem um plano
/// confirmado; desfazer nunca depende da licença.
/// </summary>
public static class ZService
{
    /// <summary>Do Ping em diante viram plano (o <c>default:</c> do ZBot).</summary>
    public enum Intencao
    {
        /// <summary>
        /// Desconhecida is what Entender returns when no rule matches and no bare "abrir" was seen.
        /// </summary>
        Desconhecida, Saudacao, Obrigado, Ajuda, Status, Relatorio, Diagnostico, Drivers, Desfazer,
        Processos, Inicializacao, Disco, Temperatura, RedeInfo, Uptime, Licenca, Bateria, Restauracao,
        Abrir, Sobre, Piada, Hora, Dica,
        Ping, Jogos, Lento, Limpar, Memoria,
    }

    /// <summary>Retrato do PC (o ZBot guarda por 60 s). A licença NÃO fica aqui: é lida na hora.</summary>
    public class Perfil
    {
        /// <summary>
        /// Hw and Agora start as empty objects, so a telemetry read that throws still leaves usable
        /// defaults.
        /// </summary>
        public HardwareService.Hardware Hw = new();
        public TelemetriaService.Rapido Agora = new();
        public string Cpu = "", Gpu = "";
        public double RamGB;
        /// <summary>
        /// NaTomada defaults to true, so a PC without a battery is treated as plugged in.
        /// </summary>
        public bool Nvidia, Notebook, NaTomada = true;
        /// <summary>
        /// Stays null when Windows reports no battery; BateriaTexto relies on that to give the
        /// desktop answer.
        /// </summary>
        public int? BateriaPct;
    }

    /// <summary>
    /// One plan step; Tipo selects the branch in ExecutarAsync, and only the list or DNS fields for
    /// that kind are filled.
    /// </summary>
    public class Passo
    {
        public string Titulo = "", Detalhe = "";
        /// <summary>
        /// Marcado starts checked. Bloqueado is set by NovoPasso when a Pro step meets an inactive
        /// licence, and ExecutarAsync skips blocked steps.
        /// </summary>
        public bool Marcado = true, Bloqueado, Pro;
        /// <summary>"ajustes", "programas", "nvidia", "dns", "limpeza".</summary>
        public string Tipo = "";
        public List<AjusteDef> Ajustes = new();
        public List<BpLinha> Programas = new();
        public List<OtimizacaoService.NvConfig> Nv = new();
        /// <summary>
        /// Categorias are cleaned in this process, while CategoriasAdmin are sent to the elevated
        /// helper.
        /// </summary>
        public List<string> Categorias = new(), CategoriasAdmin = new();
        public string DnsPrimario = "", DnsSecundario = "", DnsNome = "";
    }

    public class Plano
    {
        /// <summary>
        /// Observacoes are notes shown with the plan; they are never executed.
        /// </summary>
        public string Titulo = "";
        public List<string> Observacoes = new();
        public List<Passo> Passos = new();
        /// <summary>Há ao menos uma etapa que dá para executar com a licença atual.</summary>
        public bool TemAlgo => Passos.Any(p => !p.Bloqueado);
    }

    /// <summary>
    /// Feitos and Falhas collect one line per outcome. Reiniciar is set when any applied tweak
    /// needs a restart, and AlterouAjustes when tweaks, the driver profile or the DNS changed.
    /// </summary>
    public class Resultado
    {
        public List<string> Feitos = new(), Falhas = new();
        public bool Reiniciar, AlterouAjustes;
    }

    /// <summary>O que ainda dá para desfazer.</summary>
    public class Desfazer
    {
        /// <summary>
        /// Backed-up tweaks that can still be reverted, as returned by TurboPendentesNoBackup.
        /// </summary>
        public List<OtimizacaoService.BackupAjuste> Ajustes = new();
        public bool Dns, Nvidia;
        /// <summary>
        /// The number of programs in _fechados when OQueDesfazer ran.
        /// </summary>
        public int Programas;
    }

    // Programas que o Z fechou nesta sessão (reabertos no "desfazer tudo").
    private static readonly List<BpHistoricoItem> _fechados = new();
    /// <summary>
    /// _fechados is only touched under a lock on the list itself, because plan runs and undo reach
    /// it from different tasks; _rnd feeds the joke and tip picks.
    /// </summary>
    private static readonly Random _rnd = new();

    /// <summary>
    /// Read fresh on every call, so a licence that expires during the session is seen by the next
    /// check.
    /// </summary>
    private static bool LicencaAtiva() { var l = LicencaService.GetLicencaLocal(); return l != null && l.Ativa; }

    // ———————————————————————— entender ————————————————————————

    /// <summary>Minúsculas, sem acentos e sem pontuação, com espaço nas pontas (para casar palavras inteiras).</summary>
    private static string Normalizar(string texto)
    {
        // Worked example: "Olá, PC!" is lower-cased and decomposed, and the accent mark is
        // dropped. Punctuation then becomes spaces, and collapsing the repeated spaces gives " ola
        // pc ".
        var sb = new StringBuilder(" ");
        foreach (var c in (texto ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        return System.Text.RegularExpressions.Regex.Replace(sb.Append(' ').ToString(), " {2,}", " ");
    }

    /// <summary>
    /// Because both the text and each phrase are wrapped in spaces, only whole words match: "ip"
    /// matches " meu ip " but not " chip ".
    /// </summary>
    private static bool Tem(string t, params string[] frases) => frases.Any(f => t.Contains(" " + f + " "));

    // A ordem importa: o mais específico primeiro ("o que abre com o Windows" antes de "abrir",
    // "abrir a limpeza" antes de "limpar", saudação só quando nada mais casou).
    private static readonly (Intencao Intencao, string[] Frases)[] Regras =
    {
        (Intencao.Desfazer, new[] { "desfazer", "desfaz", "desfaca", "reverter", "voltar ao original", "voltar como era" }),
        (Intencao.Restauracao, new[] { "ponto de restauracao", "restauracao", "restaurar o sistema" }),
        (Intencao.Inicializacao, new[] { "inicializacao", "abre com o windows", "abrem com o windows", "inicia com o windows", "iniciam com o windows", "startup" }),
        // Vale quando o pedido também nomeia uma tela, ou quando nada mais casou (ver Entender).
        (Intencao.Abrir, new[] { "abrir", "abra", "abre", "abrindo", "ir para", "va para", "vai para", "mostrar a tela", "mostra a tela", "tela de", "tela da", "tela do" }),
        (Intencao.Processos, new[] { "consumindo", "pesando", "processos", "processo", "gastando", "travando o pc" }),
        (Intencao.Ping, new[] { "ping", "lag", "latencia", "internet lenta", "jogar online" }),
        (Intencao.Uptime, new[] { "quanto tempo", "quantas horas", "tempo ligado", "uptime" }),
        (Intencao.Licenca, new[] { "sou pro", "versao pro", "licenca", "assinatura", "meu plano", "sou premium" }),
        (Intencao.Bateria, new[] { "bateria", "carga" }),
        (Intencao.Drivers, new[] { "driver", "drivers" }),
        (Intencao.Diagnostico, new[] { "diagnostico", "diagnosticar", "verificar problemas", "procurar problemas" }),
        (Intencao.Relatorio, new[] { "como esta meu pc", "como esta o meu pc", "como esta meu computador", "como ta meu pc", "relatorio", "saude do pc", "analisar meu pc", "analise meu pc" }),
        (Intencao.Status, new[] { "status", "uso agora", "uso de cpu", "uso do processador", "uso da memoria" }),
        (Intencao.Jogos, new[] { "jogar", "jogo", "jogos", "games", "game", "fps", "gamer" }),
        (Intencao.Lento, new[] { "lento", "lenta", "devagar", "lerdo", "travando", "otimizar", "otimize", "otimiza", "acelerar", "deixar mais rapido" }),
        (Intencao.Memoria, new[] { "memoria", "ram" }),
        (Intencao.Limpar, new[] { "limpar", "limpa", "limpeza", "lixo", "temporarios", "faxina" }),
        (Intencao.Disco, new[] { "disco", "discos", "espaco", "armazenamento", "ssd", "hd" }),
        (Intencao.Temperatura, new[] { "temperatura", "quente", "esquentando", "aquecendo", "graus" }),
        (Intencao.RedeInfo, new[] { "meu ip", "ip", "conexao", "rede", "wifi", "wi fi", "internet" }),
        (Intencao.Dica, new[] { "dica", "dicas", "conselho" }),
        (Intencao.Piada, new[] { "piada", "engracado", "me faca rir" }),
        (Intencao.Hora, new[] { "que horas", "hora", "horas", "que dia e hoje", "data de hoje" }),
        (Intencao.Sobre, new[] { "quem e voce", "quem voce e", "sobre voce", "sobre o belvatia", "versao" }),
        (Intencao.Ajuda, new[] { "ajuda", "ajudar", "help", "o que voce faz", "o que voce sabe fazer", "comandos" }),
        (Intencao.Obrigado, new[] { "obrigado", "obrigada", "valeu", "vlw", "agradecido" }),
        (Intencao.Saudacao, new[] { "oi", "ola", "opa", "bom dia", "boa tarde", "boa noite", "e ai", "hey", "hello" }),
    };

    /// <summary>
    /// Returns the intent of the first rule in Regras that matches. An Abrir match counts only when
    /// EncontrarTela also finds a screen; otherwise the search continues, and Abrir is returned
    /// only if no later rule matches. For example, "abrir a limpeza" gives Abrir, while "abra o
    /// lixo" names no screen and so falls through to Limpar through "lixo".
    /// </summary>
    public static Intencao Entender(string texto)
    {
        var t = Normalizar(texto);
        var abrir = false;
        foreach (var (intencao, frases) in Regras)
            if (Tem(t, frases))
            {
                // "abrir a limpeza": o pedido de tela vence as palavras do assunto ("limpeza").
                if (intencao != Intencao.Abrir || EncontrarTela(texto) != null) return intencao;
                abrir = true;
            }
        // "abrir" sem tela: o ZBot pergunta qual.
        return abrir ? Intencao.Abrir : Intencao.Desconhecida;
    }

    // Ids que MainWindow.Navegar aceita; os específicos antes dos gerais.
    private static readonly (string Id, string Nome, string[] Frases)[] Telas =
    {
        ("Otimizacao:Drivers", "Drivers", new[] { "driver", "drivers" }),
        ("Otimizacao:Turbo", "Turbo", new[] { "turbo" }),
        ("Diagnostico", "Diagnóstico", new[] { "diagnostico" }),
        ("Limpeza", "Limpeza", new[] { "limpeza", "limpar" }),
        ("Processos", "Processos", new[] { "processos", "processo", "gerenciador de tarefas" }),
        ("Programas", "Programas", new[] { "programas", "aplicativos", "apps", "desinstalar" }),
        ("Servicos", "Serviços", new[] { "servicos", "servico" }),
        ("Rede", "Rede", new[] { "rede", "internet", "wifi", "wi fi" }),
        ("Armazenamento", "Armazenamento", new[] { "armazenamento", "disco", "discos" }),
        ("Otimizacao", "Otimização", new[] { "otimizacao", "otimizar", "jogos" }),
        ("Sistema", "Sistema", new[] { "sistema", "hardware", "especificacoes" }),
        ("Configuracoes", "Configurações", new[] { "configuracoes", "configuracao", "preferencias", "opcoes" }),
        ("Conta", "Minha Conta", new[] { "minha conta", "conta", "login", "entrar na conta" }),
        ("Inicio", "Início", new[] { "inicio", "painel", "home", "tela inicial" }),
    };

    /// <summary>
    /// Returns the first screen in Telas whose phrases appear as whole words. Because of the table
    /// order, "abrir otimizacao turbo" resolves to the Turbo page rather than Otimizacao. Null
    /// means no screen was named.
    /// </summary>
    public static (string Id, string Nome)? EncontrarTela(string pedido)
    {
        var t = Normalizar(pedido);
        foreach (var (id, nome, frases) in Telas)
            if (Tem(t, frases)) return (id, nome);
        return null;
    }

    // ———————————————————————— perfil ————————————————————————

    public static Task<Perfil> AnalisarAsync() => Task.Run(async () =>
    {
        // The hardware read is awaited first. The telemetry and battery reads are each wrapped in
        // their own try, so a failure there keeps the defaults.
        var p = new Perfil { Hw = await HardwareService.ObterAsync() };
        try { p.Agora = TelemetriaService.LerRapido(); } catch { }
        // The cleaned CPU name is used unless it is empty.
        p.Cpu = p.Hw.CpuNomeLimpo.Length > 0 ? p.Hw.CpuNomeLimpo : p.Hw.CpuNome;
        // An NVIDIA card is chosen for display even when it is not listed first; otherwise the
        // first GPU is used, or an empty name when there is none.
        var gpu = p.Hw.Gpus.FirstOrDefault(g => HardwareService.FabricanteGpu(g.Nome) == "NVIDIA") ?? p.Hw.Gpus.FirstOrDefault();
        p.Gpu = gpu?.Nome ?? "";
        p.Nvidia = p.Hw.Gpus.Any(g => HardwareService.FabricanteGpu(g.Nome) == "NVIDIA");
        // Bytes to GiB with one decimal: 17,179,869,184 bytes gives 16.0.
        p.RamGB = Math.Round(p.Hw.RamTotalBytes / 1073741824.0, 1);
        try
        {
            var bat = WmiUtil.Consultar("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
            // Any Win32_Battery row marks the PC as a notebook, and only the first battery is
            // read.
            if (bat.Count > 0)
            {
                p.Notebook = true;
                p.BateriaPct = (int)WmiUtil.Numero(bat[0], "EstimatedChargeRemaining");
                // BatteryStatus 2 = ligado na tomada, 3 = carregada, 6 a 9 = carregando.
                p.NaTomada = WmiUtil.Numero(bat[0], "BatteryStatus") is 2 or 3 or (>= 6 and <= 9);
            }
            WmiUtil.Liberar(bat);
        }
        catch { }
        return p;
    });

    /// <summary>
    /// Joins the parts with commas, giving text like "&lt;cpu&gt; (6 núcleos/12 threads), 16 GB de
    /// RAM DDR4, &lt;gpu&gt;, desktop". The core counts are left out when CpuNucleos is 0, and an
    /// unknown RAM type is removed, so "16 GB de RAM Desconhecido" becomes "16 GB de RAM".
    /// </summary>
    public static string DescreverPerfil(Perfil p)
    {
        var partes = new List<string>();
        if (p.Cpu.Length > 0) partes.Add(p.Hw.CpuNucleos > 0 ? $"{p.Cpu} ({p.Hw.CpuNucleos} núcleos/{p.Hw.CpuThreads} threads)" : p.Cpu);
        if (p.RamGB > 0) partes.Add($"{p.RamGB:0.#} GB de RAM {p.Hw.RamTipo}".Replace(" Desconhecido", ""));
        if (p.Gpu.Length > 0) partes.Add(p.Gpu);
        partes.Add(p.Notebook ? "notebook" : "desktop");
        return string.Join(", ", partes);
    }

    // ———————————————————————— respostas ————————————————————————

    public static Task<string> StatusAsync(Perfil p) => Task.Run(() =>
    {
        var r = TelemetriaService.LerRapido();
        var cpu = TelemetriaService.CpuAgora(400);
        var sb = new StringBuilder("Agora no seu PC:\n");
        // The clock is shown in GHz only when a speed was read; 3600 MHz appears as 3.6 GHz, using
        // the current culture's decimal separator.
        sb.Append($"•  Processador: {cpu}%{(r.CpuMHz > 0 ? $" a {r.CpuMHz / 1000.0:0.0} GHz" : "")}\n");
        sb.Append($"•  Memória: {r.RamPercent}% ({r.RamUsedGB:0.0} de {r.RamTotalGB:0.0} GB)\n");
        sb.Append($"•  Disco do sistema: {r.DiscoPercent}% usado ({r.DiscoLivreGB:0} GB livres)\n");
        sb.Append($"•  {r.Processos} processos · ligado há {r.Uptime}");
        // The hint is added when either the CPU or the memory is at 85% or more.
        if (cpu >= 85 || r.RamPercent >= 85) sb.Append("\n\nEstá bem carregado. Peça \"o que está pesando?\" que eu mostro o culpado.");
        return sb.ToString();
    });

    public static Task<string> RelatorioAsync(Perfil p) => Task.Run(async () =>
    {
        var r = TelemetriaService.LerRapido();
        var cpu = TelemetriaService.CpuAgora(400);
        var sb = new StringBuilder("RELATÓRIO DO SEU PC\n\n");
        sb.Append("Máquina: " + DescreverPerfil(p) + "\n");
        if (p.Hw.SoNome.Length > 0) sb.Append($"Sistema: {p.Hw.SoNome} {p.Hw.SoVersao}\n");
        sb.Append($"Uso agora: CPU {cpu}% · RAM {r.RamPercent}% · disco {r.DiscoPercent}% · ligado há {r.Uptime}\n");
        var temp = TelemetriaService.LerTemperatura();
        if (temp is double tc) sb.Append($"Temperatura do processador: {tc:0} °C\n");

        // Each optional suggestion source has its own try, so a failing service only drops its
        // suggestion and the rest of the report still builds.
        var sugestoes = new List<string>();
        try
        {
            var pendentes = AjustesPendentes(await OtimizacaoService.ObterAjustesTurboAsync());
            if (pendentes.Count > 0) sugestoes.Add($"{pendentes.Count} ajuste(s) do Turbo ainda não aplicado(s) — peça \"otimize meu PC\".");
        }
        catch { }
        try
        {
            var ligados = StartupService.GetStartupItems().Count(i => i.Habilitado);
            if (ligados > 8) sugestoes.Add($"{ligados} programas abrem com o Windows — veja em \"o que abre com o Windows?\".");
        }
        catch { }
        // Suggests cleaning when less than 15% of the system disk is free; for example, 40 GB free
        // of 500 GB is 8%.
        if (r.DiscoTotalGB > 0 && r.DiscoLivreGB / r.DiscoTotalGB < 0.15) sugestoes.Add($"O disco do sistema está quase cheio ({r.DiscoLivreGB:0} GB livres) — peça \"limpar arquivos\".");
        if (r.RamPercent >= 80) sugestoes.Add("A memória está alta — peça \"liberar memória\".");
        // temp is nullable, so without a sensor the comparison is false and no heat advice is
        // added.
        if (temp >= 85) sugestoes.Add("O processador está quente: confira a ventilação e a poeira.");
        // Uptime comes from TickCount64, the milliseconds since boot, so seven days is the
        // threshold here.
        if (TimeSpan.FromMilliseconds(Environment.TickCount64).TotalDays >= 7) sugestoes.Add("O PC está ligado há mais de uma semana: reiniciar de vez em quando ajuda.");
        if (DiagnosticoService.Ultimo is { } d) sb.Append($"Último diagnóstico: {d.StatusGeralTexto} ({d.ResumoTexto})\n");

        sb.Append(sugestoes.Count == 0 ? "\nTudo em ordem por aqui. ✅" : "\nO que eu mudaria:\n" + string.Join("\n", sugestoes.Select(s => "•  " + s)));
        return sb.ToString();
    });

    public static async Task<string> DiagnosticoAsync()
    {
        // The checks run on a pool thread, and the await returns to the caller's context before
        // the result is published.
        var r = await Task.Run(() => DiagnosticoService.Executar());
        // Publicado na thread de quem chama (a da UI, como a tela Diagnóstico faz): Início e
        // Diagnóstico mostram o mesmo resultado.
        DiagnosticoService.Publicar(r);
        var sb = new StringBuilder($"Diagnóstico: {r.StatusGeralTexto}\n{r.ResumoTexto}");
        // Only Atencao and Aviso items are listed, Atencao first, six at most.
        var problemas = r.Categorias.SelectMany(c => c.Itens).Where(i => i.Status is "Atencao" or "Aviso")
            .OrderBy(i => i.Status == "Atencao" ? 0 : 1).Take(6).ToList();
        if (problemas.Count > 0)
            sb.Append("\n\n" + string.Join("\n", problemas.Select(i => $"{(i.Status == "Atencao" ? "✗" : "!")}  {i.Label}: {i.Valor}")));
        return sb.ToString();
    }

    public static Task<string> ProcessosAsync() => Task.Run(() =>
    {
        // A single snapshot feeds both top-five lists, so the CPU and memory rankings describe the
        // same moment.
        var grupos = ProcessosService.Snapshot(800);
        var cpu = grupos.OrderByDescending(g => g.CpuPct).Take(5).ToList();
        var mem = grupos.OrderByDescending(g => g.MemMB).Take(5).ToList();
        var sb = new StringBuilder("Quem mais usa o processador agora:\n");
        sb.Append(string.Join("\n", cpu.Select(g => $"•  {g.Nome} — {g.CpuPct:0.#}%")));
        sb.Append("\n\nQuem mais usa memória:\n");
        // The process count is appended only for groups with more than one instance.
        sb.Append(string.Join("\n", mem.Select(g => $"•  {g.Nome} — {OtimizacaoService.FormatMemoria(g.MemMB)}{(g.Instancias > 1 ? $" ({g.Instancias} processos)" : "")}")));
        return sb.ToString();
    });

    public static Task<string> InicializacaoAsync() => Task.Run(() =>
    {
        var itens = StartupService.GetStartupItems();
        var ligados = itens.Where(i => i.Habilitado).ToList();
        // An empty list returns early, before the count text is built.
        if (itens.Count == 0) return "Nenhum programa abre com o Windows. 👍";
        var txt = $"{ligados.Count} de {itens.Count} programa(s) abrem com o Windows";
        // Up to ten names are listed; with 13 enabled, the text ends with "... e mais 3".
        if (ligados.Count > 0) txt += ":\n" + string.Join("\n", ligados.Take(10).Select(i => "•  " + i.Nome)) + (ligados.Count > 10 ? $"\n... e mais {ligados.Count - 10}" : "");
        return txt + "\n\nDá para desligar cada um na tela Limpeza, em Inicialização.";
    });

    public static Task<string> DiscosAsync() => Task.Run(() =>
    {
        var discos = ArmazenamentoService.Listar();
        if (discos.Count == 0) return "Não consegui ler os discos agora.";
        // A warning mark is added at 90% used or more.
        return "Seus discos:\n" + string.Join("\n", discos.Select(d =>
            $"•  {d.Letra} {d.Rotulo} ({d.Tipo}) — {OtimizacaoService.FormatBytes(d.LivreBytes)} livres de {OtimizacaoService.FormatBytes(d.TotalBytes)} ({d.PercentUsado}% usado){(d.PercentUsado >= 90 ? " ⚠" : "")}"));
    });

    public static Task<string> TemperaturaAsync() => Task.Run(() =>
    {
        var linhas = new List<string>();
        if (TelemetriaService.LerTemperatura() is double c) linhas.Add($"•  Processador: {c:0} °C{(c >= 85 ? " — quente!" : "")}");
        // The GPU line needs nvidia-smi and a successful reading that includes a temperature; if
        // neither temperature is available, the no-sensor text is returned.
        if (OtimizacaoService.TemNvidiaSmi && OtimizacaoService.LerGpuAoVivo() is { Ok: true, Temp: double g }) linhas.Add($"•  Placa de vídeo: {g:0} °C{(g >= 85 ? " — quente!" : "")}");
        return linhas.Count == 0
            ? "Este PC não expõe os sensores de temperatura para o Windows, então não consigo ler agora."
            : "Temperaturas agora:\n" + string.Join("\n", linhas);
    });

    public static Task<string> RedeInfoAsync() => Task.Run(async () =>
    {
        var sb = new StringBuilder("Sua conexão:\n");
        // IP e tipo do mesmo adaptador do roteador/DNS abaixo (uma VPN pode vir antes na lista).
        var adp = RedeOtimizacaoService.AdaptadorAtivo();
        var adaptadores = RedeService.Adaptadores();
        // Picks the RedeService adapter whose name matches the one RedeOtimizacaoService considers
        // active, falling back to the first connected adapter.
        var ativo = adaptadores.FirstOrDefault(a => a.Ativo && a.Nome == adp?.Nome) ?? adaptadores.FirstOrDefault(a => a.Ativo);
        if (ativo == null) return "Nenhum adaptador de rede conectado agora.";
        sb.Append($"•  {ativo.Nome} ({ativo.Tipo}, {ativo.Velocidade})\n•  IP local: {ativo.IPv4}\n");
        if (adp != null && adp.Gateway.Length > 0) sb.Append($"•  Roteador: {adp.Gateway}\n");
        // The server list is shown only when the DNS is not automatic.
        if (adp != null) sb.Append($"•  DNS: {(adp.DnsAutomatico ? "automático" : string.Join(" / ", adp.Dns))}\n");
        // The public IP is optional; a failed snapshot only leaves that line out.
        try { var snap = await TelemetriaService.LerSnapshotAsync(); if (!string.IsNullOrEmpty(snap.IpPublico)) sb.Append($"•  IP público: {snap.IpPublico}\n"); } catch { }
        if (TelemetriaService.LerRapido().Ping is int ms && ms >= 0) sb.Append($"•  Ping: {ms} ms");
        // TrimEnd drops the trailing newline left by the last line when the ping line is not
        // added.
        return sb.ToString().TrimEnd();
    });

    public static Task<string> UptimeAsync() => Task.Run(() =>
    {
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Worked example: 26 hours and 15 minutes gives "1 dia(s) e 2 hora(s)"; under one day it
        // shows hours and minutes instead.
        var txt = up.TotalDays >= 1 ? $"{up.Days} dia(s) e {up.Hours} hora(s)" : $"{up.Hours} hora(s) e {up.Minutes} minuto(s)";
        return $"O PC está ligado há {txt}." + (up.TotalDays >= 7 ? " Vale reiniciar: o Windows limpa a memória e termina as atualizações." : "");
    });

    public static string LicencaTexto()
    {
        // Checks in order: no local licence, revoked, not active, and finally lifetime versus a
        // dated plan; a revoked licence gets its own text before the expiry message.
        var l = LicencaService.GetLicencaLocal();
        if (l == null) return "Você está na versão grátis. O PRO libera o Turbo, a limpeza profunda, os drivers e os planos completos do Z.";
        if (l.Revogada) return "A licença deste PC foi cancelada. Veja os detalhes em Minha Conta.";
        if (!l.Ativa) return $"Sua licença PRO venceu em {l.Expira.ToLocalTime():dd/MM/yyyy}. Dá para renovar em Minha Conta.";
        return l.Vitalicio ? "Sim! Você é PRO vitalício. ⭐" : $"Sim! Você é PRO (plano {l.Plano}), válido até {l.Expira.ToLocalTime():dd/MM/yyyy} — {l.DiasRestantes} dia(s). ⭐";
    }

    /// <summary>
    /// The low-battery warning appears only when the PC is running on battery below 20%.
    /// </summary>
    public static string BateriaTexto(Perfil p) => p.BateriaPct is int b
        ? $"Bateria em {b}%{(p.NaTomada ? ", ligado na tomada" : ", na bateria")}." + (!p.NaTomada && b < 20 ? " Ligue o carregador logo." : "")
        : "Este PC não tem bateria (é um desktop ou ela não aparece para o Windows).";

    /// <summary>
    /// Version.ToString(3) keeps major, minor and build, for example "2.4.1".
    /// </summary>
    public static string SobreTexto() =>
        $"Eu sou o Z, o assistente do BelvaTia (versão {typeof(ZService).Assembly.GetName().Version?.ToString(3)}). Analiso o seu PC, monto planos sob medida e só mudo algo depois que você confirma — e tudo pode ser desfeito.";

    private static readonly string[] Piadas =
    {
        "Por que o computador foi ao médico? Porque estava com vírus. 🤒",
        "O que o Windows disse para o usuário? \"Aguarde enquanto eu penso em algo para atualizar.\" 😅",
        "Por que o programador usa óculos? Porque ele não consegue C#. 🤓",
        "Qual é o lanche preferido do PC? Batata chips. 🍟",
    };

    public static string PiadaTexto() => Piadas[_rnd.Next(Piadas.Length)];

    public static string HoraTexto()
    {
        var agora = DateTime.Now;
        // The date uses pt-BR whatever the user's culture is, so weekday and month names come out
        // in Portuguese.
        return $"Agora são {agora:HH:mm} de {agora.ToString("dddd, dd 'de' MMMM 'de' yyyy", new CultureInfo("pt-BR"))}.";
    }

    public static string DicaTexto(Perfil p)
    {
        // Four general tips are always present, and the profile adds the notebook, low-RAM and
        // NVIDIA tips; one tip is then picked at random.
        var dicas = new List<string>
        {
            "Reinicie o PC pelo menos uma vez por semana: o Windows libera a memória e termina as atualizações.",
            "Programas que abrem com o Windows deixam a inicialização lenta. Peça \"o que abre com o Windows?\".",
            "Mantenha pelo menos 15% do disco do sistema livre: o Windows precisa de espaço para trabalhar.",
            "Antes de mexer em drivers, crie um ponto de restauração: peça \"criar ponto de restauração\".",
        };
        if (p.Notebook) dicas.Add("Em notebook, jogue sempre ligado na tomada: na bateria o Windows segura o desempenho.");
        if (p.RamGB > 0 && p.RamGB < 8) dicas.Add($"Com {p.RamGB:0} GB de RAM, feche o navegador antes de jogar: ele costuma ser o que mais come memória.");
        if (p.Nvidia) dicas.Add("Com placa NVIDIA, o perfil do driver faz diferença nos jogos: peça \"otimize meu PC para jogar\".");
        return "💡 " + dicas[_rnd.Next(dicas.Count)];
    }

    public static string RestauracaoTexto()
    {
        return RestauracaoService.Ler().Resumo;
    }

    /// <summary>null = ponto criado; senão o texto do erro.</summary>
    public static async Task<string?> CriarPontoAsync()
    {
        // The point is created through the elevated "restauracao-ponto" action; a failed call
        // returns its error, or a generic text when there is none.
        var r = await ElevacaoService.ExecutarAsync("restauracao-ponto", new { Descricao = "BelvaTia (Z)" });
        if (!r.Ok) return r.Erro ?? "Erro desconhecido.";
        // On success, non-empty text in Dados is treated as the error message; empty text means
        // the point was created.
        var erro = r.Dados?.ToString() ?? "";
        return erro.Length == 0 ? null : erro;
    }

    // ———————————————————————— planos ————————————————————————

    // Lê o registro: só é chamado de dentro dos Task.Run das respostas e dos planos.
    private static List<AjusteDef> AjustesPendentes(List<AjusteDef> defs) =>
        defs.Where(d => d.Recomendado && OtimizacaoService.Status(d).Codigo == "NaoAplicado").ToList();

    /// <summary>
    /// A step is blocked only when it is Pro and the licence was inactive when the plan was built;
    /// free steps are never blocked.
    /// </summary>
    private static Passo NovoPasso(string tipo, string titulo, string detalhe, bool pro, bool ativa) =>
        new() { Tipo = tipo, Titulo = titulo, Detalhe = detalhe, Pro = pro, Bloqueado = pro && !ativa };

    public static Task<Plano> MontarPlanoAsync(Intencao intencao, Perfil perfil) => Task.Run(async () =>
    {
        // The licence is read once per plan and decides which Pro steps are blocked.
        bool ativa = LicencaAtiva();
        var plano = new Plano();
        var passos = plano.Passos;

        // Adds a Pro step with the recommended tweaks still not applied, and adds nothing when all
        // are applied. The detail names the first four and appends "..." when there are more.
        void Ajustes(string titulo, List<AjusteDef> defs)
        {
            var pend = AjustesPendentes(defs);
            if (pend.Count == 0) return;
            var p = NovoPasso("ajustes", $"{titulo} ({pend.Count})", string.Join(", ", pend.Take(4).Select(d => d.Titulo)) + (pend.Count > 4 ? "..." : ""), true, ativa);
            p.Ajustes = pend;
            passos.Add(p);
        }
        // Adds a step with the candidates marked to close under the given profile, with their
        // summed memory; the caller decides whether the step is Pro.
        void Programas(string perfilBp, string titulo, bool pro)
        {
            var itens = OtimizacaoService.GetCandidatos(perfilBp).Itens.Where(i => i.Encerrar).ToList();
            if (itens.Count == 0) return;
            var p = NovoPasso("programas", $"{titulo}: {itens.Count} programa(s), ~{OtimizacaoService.FormatMemoria(itens.Sum(i => i.MemoriaMB))}",
                string.Join(", ", itens.Take(5).Select(i => i.Descricao)) + (itens.Count > 5 ? "..." : "") + " (dá para reabrir depois)", pro, ativa);
            p.Programas = itens;
            passos.Add(p);
        }
        // One scan feeds both cleanups, using default-selected categories that have bytes to free,
        // split by whether they need admin or are marked "Cuidado". The light cleanup (profunda
        // false) takes the others and is free, while the deep cleanup takes those and is Pro.
        void Limpeza(bool profunda)
        {
            var res = LimpezaService.Escanear(_ => { }, CancellationToken.None)
                .Where(r => r.Padrao && r.Bytes > 0 && (r.Admin || r.Nivel == "Cuidado") == profunda).ToList();
            if (res.Count == 0) return;
            var p = NovoPasso("limpeza", (profunda ? "Limpeza profunda do Windows" : "Limpar arquivos temporários") + $": {OtimizacaoService.FormatBytes(res.Sum(r => r.Bytes))}",
                string.Join(", ", res.Select(r => r.Nome)), profunda, ativa);
            // Categories are split so ExecutarAsync can clean the plain ones in-process and send
            // the admin ones to the elevated helper.
            p.Categorias = res.Where(r => !r.Admin).Select(r => r.Id).ToList();
            p.CategoriasAdmin = res.Where(r => r.Admin).Select(r => r.Id).ToList();
            passos.Add(p);
        }
        void Nvidia()
        {
            // Skipped without an NVIDIA card or when the driver API is unavailable; a read failure
            // becomes an observation instead of a step.
            if (!perfil.Nvidia || !OtimizacaoService.TemNvApi) return;
            try
            {
                var lido = OtimizacaoService.NvLer("global", "cs2.exe");
                // Each catalogue entry is compared with the setting at the same index of the read
                // profile, so the read result is expected in catalogue order. An entry is kept
                // when it has no value or a value other than the recommended one.
                var faltam = OtimizacaoService.NvCatalogo.Where((c, i) => !(lido.Settings[i].TemValor && lido.Settings[i].Valor == c.Recomendado)).ToList();
                if (faltam.Count == 0) return;
                var p = NovoPasso("nvidia", $"Perfil global do driver NVIDIA ({faltam.Count} opção(ões))", string.Join(", ", faltam.Take(4).Select(c => c.Nome)), true, ativa);
                p.Nv = faltam;
                passos.Add(p);
            }
            catch (Exception ex) { plano.Observacoes.Add("Não consegui ler o driver NVIDIA: " + ex.Message); }
        }

        // Intents outside these cases get an empty plan titled "PLANO".
        switch (intencao)
        {
            case Intencao.Jogos:
                plano.Titulo = "PLANO: OTIMIZAR PARA JOGOS";
                Ajustes("Ajustes do Windows para jogos", await OtimizacaoService.ObterAjustesTurboAsync());
                Ajustes("Ajustes de GPU do Windows", OtimizacaoService.CatalogoGpuWindows());
                Programas("Jogos", "Fechar o que roda em segundo plano", true);
                Nvidia();
                if (perfil.Notebook && !perfil.NaTomada) plano.Observacoes.Add("O notebook está na bateria: ligue na tomada para o desempenho máximo.");
                if (perfil.RamGB > 0 && perfil.RamGB < 8) plano.Observacoes.Add($"Com {perfil.RamGB:0} GB de RAM, jogos novos sofrem: mais memória é o upgrade que mais ajuda.");
                break;
            case Intencao.Lento:
                plano.Titulo = "PLANO: DEIXAR O PC MAIS RÁPIDO";
                Ajustes("Ajustes de desempenho do Windows", await OtimizacaoService.ObterAjustesTurboAsync());
                Limpeza(false);
                Programas("Escritorio", "Liberar memória", false);
                try
                {
                    var ligados = StartupService.GetStartupItems().Count(i => i.Habilitado);
                    if (ligados > 8) plano.Observacoes.Add($"{ligados} programas abrem com o Windows: desligue os que não usa em Limpeza › Inicialização.");
                }
                catch { }
                // Warns below 10% free, using the profile's snapshot rather than a fresh reading.
                if (perfil.Agora.DiscoTotalGB > 0 && perfil.Agora.DiscoLivreGB / perfil.Agora.DiscoTotalGB < 0.1) plano.Observacoes.Add("O disco do sistema está quase cheio: isso deixa tudo lento.");
                break;
            case Intencao.Limpar:
                plano.Titulo = "PLANO: LIMPAR ARQUIVOS";
                // The light cleanup is listed before the deep one, so a free user still sees an
                // unblocked first step.
                Limpeza(false);
                Limpeza(true);
                break;
            case Intencao.Memoria:
                plano.Titulo = "PLANO: LIBERAR MEMÓRIA";
                Programas("Escritorio", "Fechar programas em segundo plano", false);
                break;
            case Intencao.Ping:
                plano.Titulo = "PLANO: MELHORAR O PING";
                // Without an active adapter the plan gets only this observation and no steps.
                var adp = RedeOtimizacaoService.AdaptadorAtivo();
                if (adp == null) { plano.Observacoes.Add("Nenhum adaptador de rede conectado."); break; }
                if (adp.Tipo.Contains("Wi", StringComparison.OrdinalIgnoreCase)) plano.Observacoes.Add("Você está no Wi-Fi: para jogar, o cabo de rede é o que mais reduz o ping e as oscilações.");
                // Servers that did not answer (negative average) are dropped, and the rest are
                // sorted fastest first, so melhor below is the fastest server not currently in
                // use.
                var dns = RedeOtimizacaoService.TestarDns(adp).Where(r => r.Media >= 0).OrderBy(r => r.Media).ToList();
                // Atual: a linha do DNS em uso (a do roteador/provedor ou a do provedor conhecido).
                var atual = dns.FirstOrDefault(r => r.Atual);
                var melhor = dns.FirstOrDefault(r => !r.Atual);
                // Só troca quando o ganho é real (pelo menos 5 ms ou o atual não responde).
                if (melhor != null && (atual == null || atual.Media - melhor.Media >= 5))
                {
                    // Worked example: a current server at 28 ms and a best at 21 ms differ by 7,
                    // which is at least 5, so the switch is offered; with the current at 24 ms,
                    // the 3 ms gain is too small. If the current server did not answer, any
                    // responding server is offered.
                    var p = NovoPasso("dns", $"Trocar o DNS para {melhor.Nome} ({melhor.Media:0} ms)",
                        atual != null ? $"o atual responde em {atual.Media:0} ms; o original fica guardado" : "o original fica guardado", true, ativa);
                    p.DnsPrimario = melhor.Primario; p.DnsSecundario = melhor.Secundario; p.DnsNome = melhor.Nome;
                    passos.Add(p);
                }
                // Network tweaks are added after the DNS step.
                Ajustes("Ajustes de rede do Windows", RedeOtimizacaoService.CatalogoRede());
                break;
            default:
                plano.Titulo = "PLANO";
                break;
        }
        return plano;
    });

    /// <summary>
    /// Runs the steps in plan order, skipping unchecked and blocked ones, and reports each title to
    /// progress before the step starts. Each step has its own try, so an exception becomes a line
    /// in Falhas and the next step still runs.
    /// </summary>
    public static async Task<Resultado> ExecutarAsync(Plano plano, IProgress<string> progresso)
    {
        var r = new Resultado();
        foreach (var p in plano.Passos.Where(p => p.Marcado && !p.Bloqueado))
        {
            // A licença pode ter vencido entre o plano e a execução.
            if (p.Pro && !LicencaAtiva()) { r.Falhas.Add(p.Titulo + ": precisa do PRO"); continue; }
            progresso.Report(p.Titulo + "...");
            try
            {
                switch (p.Tipo)
                {
                    case "ajustes":
                        // The apply runs on a pool thread. Successes and failures are tallied
                        // separately, and any success that needs a restart sets Reiniciar.
                        var res = await Task.Run(() => OtimizacaoService.AplicarAsync(p.Ajustes));
                        var ok = res.Where(x => x.Ok).ToList();
                        if (ok.Count > 0) r.Feitos.Add($"{ok.Count} ajuste(s) aplicado(s)");
                        r.Falhas.AddRange(res.Where(x => !x.Ok).Select(x => $"{x.Titulo}: {x.Erro}"));
                        r.Reiniciar |= ok.Any(x => x.Reinicio);
                        r.AlterouAjustes |= ok.Count > 0;
                        break;
                    case "programas":
                        var enc = await Task.Run(() => OtimizacaoService.Encerrar(p.Programas));
                        // Closed programs are remembered for DesfazerTudoAsync, under the list's
                        // lock.
                        lock (_fechados) _fechados.AddRange(enc.Parou);
                        if (enc.Encerrado > 0) r.Feitos.Add($"{enc.Encerrado} programa(s) fechado(s), ~{OtimizacaoService.FormatMemoria(enc.Liberado)} liberados");
                        else r.Falhas.Add(p.Titulo + ": nenhum programa fechado");
                        if (enc.Falharam.Count > 0) r.Falhas.Add("Não fechou: " + string.Join(", ", enc.Falharam));
                        break;
                    case "nvidia":
                        // Applies only the options that differed when the plan was built.
                        var erroNv = await OtimizacaoService.NvAplicarAsync("global", p.Nv, "cs2.exe");
                        if (erroNv == null) { r.Feitos.Add($"Perfil NVIDIA: {p.Nv.Count} opção(ões) aplicada(s)"); r.AlterouAjustes = true; }
                        else r.Falhas.Add("NVIDIA: " + erroNv);
                        break;
                    case "dns":
                        // The adapter is looked up again at run time, since it can change after
                        // planning; when there is none, the exception becomes a failure line.
                        var adp = RedeOtimizacaoService.AdaptadorAtivo() ?? throw new InvalidOperationException("Nenhum adaptador de rede conectado.");
                        var erroDns = await RedeOtimizacaoService.UsarDnsAsync(adp, p.DnsPrimario, p.DnsSecundario);
                        if (erroDns == null) { r.Feitos.Add("DNS trocado para " + p.DnsNome); r.AlterouAjustes = true; }
                        else r.Falhas.Add("DNS: " + erroDns);
                        break;
                    case "limpeza":
                        var lr = new List<LimpezaService.LimpezaResultado>();
                        // Plain categories are cleaned in this process on a pool thread.
                        if (p.Categorias.Count > 0) lr.AddRange(await Task.Run(() => LimpezaService.Limpar(p.Categorias)));
                        if (p.CategoriasAdmin.Count > 0)
                        {
                            // Admin categories go to the elevated "limpeza-profunda" action, and
                            // its results are deserialised into the same list so the totals cover
                            // both parts.
                            var el = await ElevacaoService.ExecutarAsync("limpeza-profunda", new { Ids = p.CategoriasAdmin });
                            if (el.Ok) lr.AddRange(el.Dados?.ToObject<List<LimpezaService.LimpezaResultado>>() ?? new());
                            else r.Falhas.Add("Limpeza profunda: " + el.Erro);
                        }
                        // A cleanup that frees zero bytes is reported as a failure even when no
                        // category reported an error.
                        if (lr.Sum(x => x.Bytes) > 0) r.Feitos.Add($"{OtimizacaoService.FormatBytes(lr.Sum(x => x.Bytes))} liberados ({lr.Sum(x => x.Arquivos)} arquivo(s))");
                        else r.Falhas.Add(p.Titulo + ": nada foi liberado");
                        // Per-category errors are added after the totals line.
                        r.Falhas.AddRange(lr.Where(x => !string.IsNullOrEmpty(x.Erro)).Select(x => $"{x.Id}: {x.Erro}"));
                        break;
                }
            }
            catch (Exception ex) { r.Falhas.Add($"{p.Titulo}: {ex.Message}"); }
        }
        return r;
    }

    // ———————————————————————— desfazer ————————————————————————

    public static Desfazer OQueDesfazer(Perfil perfil)
    {
        // Each source is read in its own try, so a failure only means nothing to undo for that
        // part.
        var d = new Desfazer();
        try { d.Ajustes = OtimizacaoService.TurboPendentesNoBackup(); } catch { }
        try { d.Dns = RedeOtimizacaoService.LerDnsBackup() != null; } catch { }
        lock (_fechados) d.Programas = _fechados.Count;
        // O driver só diz se foi alterado na hora de restaurar ("Nada para restaurar").
        d.Nvidia = perfil.Nvidia && OtimizacaoService.TemNvApi;
        return d;
    }

    /// <summary>Na ordem do "desfazer tudo" do Turbo: reabre programas, volta os ajustes, depois driver e DNS.</summary>
    public static async Task<Resultado> DesfazerTudoAsync(Desfazer d, IProgress<string> progresso)
    {
        var r = new Resultado();
        List<BpHistoricoItem> fechados;
        // The list is copied and cleared under its lock, so a second undo does not reopen the same
        // programs, and plans run meanwhile add to a fresh list.
        lock (_fechados) { fechados = _fechados.ToList(); _fechados.Clear(); }
        if (fechados.Count > 0)
        {
            progresso.Report("Reabrindo os programas que eu fechei...");
            // The count shown is whatever Reabrir returns.
            r.Feitos.Add($"{OtimizacaoService.Reabrir(fechados)} programa(s) reaberto(s)");
        }
        if (d.Ajustes.Count > 0)
        {
            progresso.Report("Voltando os ajustes ao valor original...");
            try
            {
                // Only the Ids of the backed-up tweaks are passed to DesfazerAsync, which runs on
                // a pool thread.
                var res = await Task.Run(() => OtimizacaoService.DesfazerAsync(d.Ajustes.Select(a => a.Id).ToList()));
                var ok = res.Count(x => x.Ok);
                if (ok > 0) { r.Feitos.Add($"{ok} ajuste(s) desfeito(s)"); r.AlterouAjustes = true; }
                r.Falhas.AddRange(res.Where(x => !x.Ok).Select(x => $"{x.Titulo}: {x.Erro}"));
            }
            catch (Exception ex) { r.Falhas.Add("Ajustes: " + ex.Message); }
        }
        if (d.Nvidia)
        {
            progresso.Report("Restaurando o perfil do driver NVIDIA...");
            try
            {
                var e = await OtimizacaoService.NvRestaurarAsync("global", "cs2.exe");
                // A reply starting with "Nada para restaurar" means the profile was never changed,
                // so it counts as neither a success nor a failure.
                if (e == null) { r.Feitos.Add("Perfil NVIDIA restaurado"); r.AlterouAjustes = true; }
                else if (!e.StartsWith("Nada para restaurar", StringComparison.Ordinal)) r.Falhas.Add("NVIDIA: " + e);
            }
            catch (Exception ex) { r.Falhas.Add("NVIDIA: " + ex.Message); }
        }
        if (d.Dns)
        {
            progresso.Report("Voltando ao DNS original...");
            try
            {
                // The original DNS is restored on the adapter that is active now; like the other
                // parts, this has its own try so one failure does not stop the rest.
                var e = await RedeOtimizacaoService.RestaurarDnsAsync(RedeOtimizacaoService.AdaptadorAtivo());
                if (e == null) { r.Feitos.Add("DNS original de volta"); r.AlterouAjustes = true; }
                else r.Falhas.Add("DNS: " + e);
            }
            catch (Exception ex) { r.Falhas.Add("DNS: " + ex.Message); }
        }
        return r;
    }
}
