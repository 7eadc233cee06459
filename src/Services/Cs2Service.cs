/*
 * Builds and applies a CS2 tuning plan. Analisar gathers a Diag from the hardware service, the
 * primary display mode, the newest cs2_video.txt, the game's cfg folder and every Steam
 * localconfig.vdf that has the game, and adds findings for the screen. Plano turns that Diag into
 * Cs2ItemLinha rows; each row is pre-selected when its current text differs from its target. The
 * caller then passes the rows to AplicarVideo, AplicarLaunch, TextoCfg and MudarHz. The write
 * methods record the first original value of each setting in a Backup, and SalvarBackup stores
 * that Backup as JSON. Undo reuses GravarVideo and GravarLaunch with the values saved in the
 * Backup.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using BelvaTia.Models;

namespace BelvaTia.Services;

/// <summary>
/// Otimização inteligente do CS2: lê o hardware, o monitor, o cs2_video.txt e as opções de
/// inicialização da Steam, monta um plano por perfil e aplica guardando um backup para desfazer.
/// </summary>
public static class Cs2Service
{
    /// <summary>Resultado da análise do PC e dos arquivos do jogo.</summary>
    public class Diag
    {
        /// <summary>
        /// Empty strings mean the value was not found; RamTipo stays empty when the SMBIOS memory
        /// type is zero.
        /// </summary>
        public string Gpu = "", Driver = "", Cpu = "", RamTipo = "";
        public double VramGB, RamGB;
        /// <summary>
        /// GpuNivel and CpuNivel run from 1 to 3, and stay 0 when there is no GPU or the thread
        /// count is unknown.
        /// </summary>
        public int GpuNivel, CpuNivel, Nucleos, Threads, Pentes, RamMHz;
        /// <summary>
        /// TelaHz is the rate Windows uses now and TelaHzMax the best rate at the same resolution;
        /// Jogo* come from cs2_video.txt and are 0 when missing.
        /// </summary>
        public int TelaHz, TelaHzMax, TelaLarg, TelaAlt, JogoLarg, JogoAlt, JogoHz;
        /// <summary>
        /// Analisar always leaves at least one entry here, because it adds an "ok" finding when no
        /// other finding applies.
        /// </summary>
        public List<Cs2Achado> Achados = new();
        /// <summary>Pasta cfg do jogo (game\csgo\cfg); null se não achou.</summary>
        public string? PastaCfg;
        /// <summary>
        /// Taken from the most recently written vdf that has the game; "" when no account has it or
        /// the line is absent.
        /// </summary>
        public string LaunchAtual = "";
        /// <summary>localconfig.vdf das contas que já têm o CS2, o mais recente primeiro.</summary>
        public List<string> Vdfs = new();
        /// <summary>cs2_video.txt de cada conta e os valores do primeiro.</summary>
        public List<string> ArquivosVideo = new();
        /// <summary>
        /// Empty when no video file exists or the read failed, so every Num lookup then yields 0.
        /// </summary>
        public Dictionary<string, string> Video = new();
        public JogosService.JogoInfo? Jogo;
    }

    /// <summary>O que desfazer precisa. Cada campo guarda o estado de ANTES da primeira
    /// aplicação (as seguintes não sobrescrevem).</summary>
    public class Backup
    {
        /// <summary>arquivo cs2_video.txt → chave → valor original (null = a chave não existia).</summary>
        public Dictionary<string, Dictionary<string, string?>> Video = new();
        /// <summary>localconfig.vdf → linha de inicialização original ("" = não tinha).</summary>
        public Dictionary<string, string> Launch = new();
        /// <summary>cfg gravado pelo programa (apagar ao desfazer).</summary>
        public string? Cfg;
        /// <summary>Taxa do monitor antes da troca.</summary>
        public int? HzAnterior;
        /// <summary>Ids dos AjusteDef aplicados (desfazer pelo OtimizacaoService).</summary>
        public List<string> Ajustes = new();
        /// <summary>true = o perfil NVIDIA do jogo foi gravado (restaurar para cada exe).</summary>
        public bool Nvidia;

        /// <summary>
        /// Vazio is derived from the other fields, so it is kept out of the JSON; SalvarBackup uses
        /// it to delete the file.
        /// </summary>
        [JsonIgnore]
        public bool Vazio => Video.Count == 0 && Launch.Count == 0 && Cfg == null && HzAnterior == null
                             && Ajustes.Count == 0 && !Nvidia;
    }

    /// <summary>
    /// Used both as the cfg file name and inside the +exec command, so the two always stay in step.
    /// </summary>
    const string NomeCfg = "symebex_cs2";
    const string ExecCfg = "+exec " + NomeCfg;

    /// <summary>
    /// Per-user file under LocalApplicationData\BelvaTia; TemBackup only checks that it exists.
    /// </summary>
    static readonly string ArqBackup = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia", "cs2_backup.json");

    // ---------------- Análise ----------------

    public static Diag Analisar(JogosService.JogoInfo j)
    {
        // Jogo is stored so Plano can later list the Windows tweaks and the NVIDIA profile for
        // this install.
        var d = new Diag { Jogo = j };
        var hw = HardwareService.Obter();
        // A placa dedicada vem antes da integrada; entre iguais, a de mais VRAM.
        var gpu = hw.Gpus.OrderBy(g => g.Vendor == "Intel" && !g.Nome.Contains("Arc", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                         .ThenByDescending(g => GB(g.Vram)).FirstOrDefault();
        // With no GPU, the GPU fields keep their defaults and GpuNivel stays 0.
        if (gpu != null)
        {
            d.Gpu = gpu.Nome; d.Driver = gpu.DriverVersion; d.VramGB = GB(gpu.Vram);
            // Intel parts without "Arc" in the name, and Radeon/Vega names matching the regex,
            // count as integrated.
            bool integrada = (gpu.Vendor == "Intel" && !gpu.Nome.Contains("Arc", StringComparison.OrdinalIgnoreCase))
                             || Regex.IsMatch(gpu.Nome, @"Radeon\(TM\) Graphics|Vega \d", RegexOptions.IgnoreCase);
            // Integrated or under 4 GB gives tier 1, under 8 GB tier 2, otherwise tier 3; for
            // example a 6 GB card gives 2.
            d.GpuNivel = integrada || d.VramGB < 4 ? 1 : d.VramGB < 8 ? 2 : 3;
        }
        d.Cpu = hw.CpuNomeLimpo; d.Nucleos = hw.CpuNucleos; d.Threads = hw.CpuThreads;
        // 16 threads gives 3, 8 gives 2, 4 gives 1, and 0 (unknown) gives 0.
        d.CpuNivel = d.Threads >= 12 ? 3 : d.Threads >= 8 ? 2 : d.Threads > 0 ? 1 : 0;
        // Installed bytes are preferred; 17179869184 bytes / 2^30 = 16 GB. Otherwise it falls back
        // to the visible KB / 2^20.
        d.RamGB = hw.RamTotalBytes > 0 ? hw.RamTotalBytes / 1073741824.0 : hw.RamVisivelKB / 1048576.0;
        d.RamTipo = hw.RamTipoSmbios > 0 ? hw.RamTipo : "";
        d.Pentes = hw.Pentes.Count;
        // Uses the configured speed per module when it is set, otherwise the rated speed; 0 when
        // there are no modules.
        d.RamMHz = hw.Pentes.Select(p => p.ConfiguradaMHz > 0 ? p.ConfiguradaMHz : p.VelocidadeMHz).DefaultIfEmpty(0).Max();

        // A failing P/Invoke only leaves the screen fields at 0, which later skips the
        // refresh-rate items.
        try
        {
            var m = Modo(-1);
            d.TelaHz = m.dmDisplayFrequency; d.TelaLarg = m.dmPelsWidth; d.TelaAlt = m.dmPelsHeight;
            // The maximum starts at the current rate, so TelaHzMax is never below TelaHz.
            d.TelaHzMax = d.TelaHz;
            // Maior taxa que o monitor aceita na resolução atual.
            for (int i = 0; EnumDisplaySettings(null, i, ref m); i++)
                if (m.dmPelsWidth == d.TelaLarg && m.dmPelsHeight == d.TelaAlt && m.dmDisplayFrequency > d.TelaHzMax)
                    d.TelaHzMax = m.dmDisplayFrequency;
        }
        catch { }

        // Newest first; a file whose timestamp can't be read sorts last. Only the first file is
        // parsed, but every file is later written.
        d.ArquivosVideo = JogosService.ArquivosVideoCs2()
            .OrderByDescending(x => { try { return File.GetLastWriteTimeUtc(x); } catch { return DateTime.MinValue; } }).ToList();
        if (d.ArquivosVideo.Count > 0)
            try { d.Video = LerVideo(File.ReadAllText(d.ArquivosVideo[0])); } catch { }
        d.JogoLarg = Num(d.Video, "setting.defaultres");
        d.JogoAlt = Num(d.Video, "setting.defaultresheight");
        int den = Num(d.Video, "setting.refreshrate_denominator");
        // The denominator is clamped to 1, so 144000/1000 gives 144 and a missing denominator with
        // 240 gives 240.
        d.JogoHz = (int)Math.Round(Num(d.Video, "setting.refreshrate_numerator") / (double)Math.Max(1, den));

        // Walks two folders up from the exe and then into csgo\cfg; PastaCfg stays null if that
        // folder doesn't exist, and then no cfg can be written.
        if (j.Exe != null)
        {
            // ...\game\bin\win64\cs2.exe → ...\game\csgo\cfg
            var cfg = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(j.Exe)!, "..", "..", "csgo", "cfg"));
            if (Directory.Exists(cfg)) d.PastaCfg = cfg;
        }

        var steam = JogosService.PastaSteam();
        var userdata = steam == null ? null : Path.Combine(steam, "userdata");
        // Each subfolder of userdata is one account; accounts without a localconfig.vdf are
        // filtered out before sorting.
        if (userdata != null && Directory.Exists(userdata))
            foreach (var vdf in Directory.GetDirectories(userdata).Select(c => Path.Combine(c, "config", "localconfig.vdf"))
                         .Where(File.Exists).OrderByDescending(x => File.GetLastWriteTimeUtc(x)))
                try
                {
                    var l = LerLaunch(File.ReadAllText(vdf));
                    // LerLaunch returns null when the account lacks the game block, so such
                    // accounts are never written.
                    if (l == null) continue;
                    // Only the first kept (newest) account sets LaunchAtual, which Plano then uses
                    // as the baseline for every account.
                    if (d.Vdfs.Count == 0) d.LaunchAtual = l;
                    d.Vdfs.Add(vdf);
                }
                catch { }

        var a = d.Achados;
        if (d.Pentes == 1)
            a.Add(new Cs2Achado { Nivel = "aviso", Titulo = "Memória em canal único",
                Texto = "Só um pente de memória: no CS2 isso derruba o FPS mínimo. Um segundo pente igual (dual channel) costuma dar bem mais FPS." });
        if (d.RamGB > 0 && d.RamGB < 12)
            a.Add(new Cs2Achado { Nivel = "aviso", Titulo = "Pouca memória",
                Texto = $"{d.RamGB:0} GB é pouco para o CS2 com Steam e Discord abertos; 16 GB evitam travadas." });
        // This fires whenever a higher rate exists at the current resolution; the windows-hz item
        // in Plano targets it.
        if (d.TelaHzMax > d.TelaHz)
            a.Add(new Cs2Achado { Nivel = "critico", Titulo = "Monitor abaixo da taxa máxima",
                Texto = $"O Windows está usando {d.TelaHz} Hz, mas o monitor aceita {d.TelaHzMax} Hz. O plano abaixo corrige." });
        // JogoHz 0 means unknown, so no warning is raised then.
        if (d.JogoHz > 0 && d.TelaHzMax > d.JogoHz)
            a.Add(new Cs2Achado { Nivel = "aviso", Titulo = "Jogo com taxa de atualização baixa",
                Texto = $"O CS2 está configurado para {d.JogoHz} Hz; o monitor aceita {d.TelaHzMax} Hz." });
        if (d.GpuNivel == 1)
            a.Add(new Cs2Achado { Nivel = "aviso", Titulo = "Placa de vídeo de entrada",
                Texto = "O plano prioriza FPS: resolução e efeitos mais baixos rendem mais nesta placa." });
        if (d.ArquivosVideo.Count == 0)
            a.Add(new Cs2Achado { Titulo = "Configurações de vídeo não encontradas",
                Texto = "Abra o CS2 uma vez e feche: ele cria o cs2_video.txt que as opções de vídeo usam." });
        if (d.Vdfs.Count == 0)
            a.Add(new Cs2Achado { Titulo = "Opções de inicialização da Steam não encontradas",
                Texto = "A linha de inicialização será copiada para você colar na Steam." });
        if (a.Count == 0)
            a.Add(new Cs2Achado { Nivel = "ok", Titulo = "Tudo certo com o hardware",
                Texto = "Nenhum gargalo encontrado. O plano abaixo afina o jogo e o Windows." });
        return d;
    }

    // "8,0 GB" / "512 MB" (formato do HardwareService, na cultura atual) em GB.
    static double GB(string vram)
    {
        // Splits "8,0 GB" into number and unit; the number is parsed with the current culture, as
        // the hardware service writes it.
        var p = (vram ?? "").Split(' ');
        if (p.Length < 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) return 0;
        // "512 MB" gives 0.5, and any unit other than MB is taken as GB; text that can't be parsed
        // gives 0.
        return p[1] == "MB" ? v / 1024 : v;
    }

    /// <summary>
    /// Missing or non-integer values give 0, which callers treat as unknown.
    /// </summary>
    static int Num(Dictionary<string, string> v, string chave)
        => v.TryGetValue(chave, out var s) && int.TryParse(s, out var n) ? n : 0;

    public static string NomeNivel(int n) => n switch { 1 => "BÁSICO", 2 => "MÉDIO", 3 => "ALTO", _ => "?" };

    /// <summary>Fundo do chip de nível (o nível 2 recebe texto escuro).</summary>
    public static string CorNivel(int n) => n switch { 1 => "#C93C37", 2 => "#F5C04A", 3 => "#2F9E44", _ => "#3A414B" };

    // ---------------- Plano ----------------

    static readonly string[] FlagsInuteis = { "-high", "-threads", "-tickrate", "-freq", "-refresh", "+cl_interp_ratio", "-vulkan", "+fps_max" };

    /// <summary>
    /// competitivo lowers the graphics targets, removes the FPS cap and includes every Windows
    /// tweak, not only the recommended ones.
    /// </summary>
    public static List<Cs2ItemLinha> Plano(Diag d, bool competitivo)
    {
        var l = new List<Cs2ItemLinha>();
        int g = d.GpuNivel;
        // Vendor detection uses the GPU name chosen in Analisar.
        bool c = competitivo, nvidia = HardwareService.FabricanteGpu(d.Gpu) == "NVIDIA";

        // Video rows are built only when a cs2_video.txt exists, since AplicarVideo has nothing to
        // write otherwise.
        if (d.ArquivosVideo.Count > 0)
        {
            // 6 GB or more gives "2", 3 to 6 GB gives "1", less gives "0"; a 4 GB card gets "1".
            string tex = d.VramGB >= 6 ? "2" : d.VramGB >= 3 ? "1" : "0";
            int hz = Math.Max(d.TelaHzMax, d.TelaHz);
            if (hz > 0)
                ItemVideo(l, "Taxa de atualização no jogo", "O jogo deve usar a taxa máxima do monitor.", "+ fluidez",
                    hz + " Hz", d.JogoHz > 0 ? d.JogoHz + " Hz" : "",
                    KeyValuePair.Create("setting.refreshrate_numerator", hz.ToString()), KeyValuePair.Create("setting.refreshrate_denominator", "1"));
            // Each tuple is the key, the title, the target, the reason, the gain, and
            // "value=label" pairs used for display.
            foreach (var (chave, titulo, valor, motivo, ganho, rotulos) in new[]
            {
                ("setting.fullscreen", "Modo de tela", "1", "Tela cheia tem menos atraso que janela.", "- atraso", "0=Janela|1=Tela cheia"),
                ("setting.mat_vsync", "Sincronização vertical (VSync)", "0", "O VSync segura o quadro e aumenta o atraso do mouse.", "- atraso", "0=Desligado|1=Ligado"),
                ("setting.r_low_latency", "NVIDIA Reflex", nvidia ? "1" : "", "Corta a fila de quadros da placa: menos atraso.", "- atraso", "0=Desligado|1=Ligado|2=Ligado + Boost"),
                ("setting.msaa_samples", "Antisserrilhamento (MSAA)", c ? (g >= 3 ? "4" : g == 2 ? "2" : "0") : (g >= 3 ? "8" : g == 2 ? "4" : "2"),
                    "Bordas limpas ajudam a ver cabeças de longe; o nível segue a placa.", "visibilidade", "0=Nenhum|2=2x MSAA|4=4x MSAA|8=8x MSAA"),
                ("setting.videocfg_shadow_quality", "Qualidade das sombras", c ? (g >= 2 ? "1" : "0") : (g >= 3 ? "2" : "1"),
                    "Sombras custam FPS; o mínimo que ainda mostra os jogadores.", "+ FPS", "0=Baixa|1=Média|2=Alta|3=Muito alta"),
                ("setting.videocfg_dynamic_shadows", "Sombras dinâmicas", "1", "Mostra a sombra dos inimigos antes de eles aparecerem.", "visibilidade", "0=Só do cenário|1=Todas"),
                ("setting.videocfg_texture_detail", "Detalhe das texturas", c && tex == "2" ? "1" : tex, "Segue a memória da placa de vídeo.", "+ FPS", "0=Baixo|1=Médio|2=Alto"),
                ("setting.r_texturefilteringquality", "Filtragem de textura", !c && g >= 2 ? "5" : "3", "Nitidez do chão e paredes de longe, com custo baixo.", "nitidez",
                    "0=Bilinear|1=Trilinear|2=Anisotrópica 2x|3=Anisotrópica 4x|4=Anisotrópica 8x|5=Anisotrópica 16x"),
                ("setting.shaderquality", "Detalhe dos shaders", !c && g >= 3 ? "1" : "0", "Efeitos de luz pesados que não ajudam a jogar.", "+ FPS", "0=Baixo|1=Alto"),
                ("setting.videocfg_particle_detail", "Detalhe das partículas", !c && g >= 2 ? "1" : "0", "Menos partículas em granadas e tiros: FPS estável no meio da troca.", "+ FPS", "0=Baixo|1=Médio|2=Alto|3=Muito alto"),
                ("setting.videocfg_ao_detail", "Oclusão de ambiente", !c && g >= 3 ? "1" : "0", "Escurece cantos: bonito, mas custa FPS e esconde inimigos.", "+ FPS", "0=Desligado|1=Média|2=Alta"),
                ("setting.videocfg_hdr_detail", "Alto alcance dinâmico", !c && g >= 3 ? "-1" : "3", "Desempenho tira o brilho exagerado sem perder contraste.", "+ FPS", "3=Desempenho|-1=Qualidade"),
                ("setting.videocfg_fsr_detail", "FidelityFX Super Resolution", "0", "O FSR borra a imagem; baixar a resolução é melhor.", "nitidez", "0=Desligado|1=Ultra qualidade|2=Qualidade|3=Equilibrado|4=Desempenho"),
            })
            {
                // An empty target skips the row; Reflex is only offered on NVIDIA.
                if (valor.Length == 0) continue;
                var mapa = rotulos.Split('|').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
                // Values missing from the label map are shown raw, so an unknown current value
                // still differs from the target label.
                string Rotulo(string v) => mapa.TryGetValue(v, out var t) ? t : v;
                // A key absent from the file shows as "", so that row is never already done and
                // starts selected.
                ItemVideo(l, titulo, motivo, ganho, Rotulo(valor), d.Video.TryGetValue(chave, out var atual) ? Rotulo(atual) : "", KeyValuePair.Create(chave, valor));
            }
        }

        // cfg: o limite de FPS, carregado pelo +exec da linha de inicialização.
        int fps = c ? 0 : Math.Max(60, Math.Max(d.TelaHzMax, d.TelaHz)) * 2;
        // It is only read when the launch line already execs the cfg (see LerCfg); otherwise the
        // current value is blank.
        var cfgFps = LerCfg(d).TryGetValue("fps_max", out var f) ? f : null;
        // Outside competitive mode the cap is twice max(60, rate): 144 Hz gives 288 and an unknown
        // rate gives 120; 0 means no limit.
        Item(l, "cfg", "CONFIG", "Limite de FPS", c ? "Sem teto: cada quadro a mais é menos atraso." : "Teto no dobro da taxa do monitor: FPS estável e PC mais frio.",
            "", cfgFps == null ? "" : cfgFps == "0" ? "sem limite" : cfgFps + " FPS", fps == 0 ? "sem limite" : fps + " FPS").Comando = "fps_max " + fps;

        // Current launch groups; a default option counts as done only when a group with the same
        // flag name has exactly the same text.
        var grupos = Grupos(d.LaunchAtual);
        foreach (var o in JogosService.Def("cs2").Opcoes.Where(o => o.Padrao))
            Item(l, "inicio", "INICIALIZAÇÃO", o.Titulo, o.Desc + (o.Aviso.Length > 0 ? " " + o.Aviso : ""), "",
                grupos.FirstOrDefault(x => NomeFlag(x) == NomeFlag(o.Flag)) ?? "", o.Flag).Comando = o.Flag;
        // The target "remover" never equals a group's text, so each useless flag found starts
        // selected.
        foreach (var x in grupos.Where(x => FlagsInuteis.Contains(NomeFlag(x))))
            Item(l, "inicio-remover", "INICIALIZAÇÃO", "Tirar " + NomeFlag(x),
                "Comando que não ajuda no CS2 (ou que o limite de FPS acima já cobre).", "", x, "remover").Comando = x;

        // The row is done when TelaHz equals TelaHzMax; Hz carries the target rate for MudarHz.
        if (d.TelaHzMax > 0)
            Item(l, "windows-hz", "MONITOR", "Monitor na taxa máxima", "O Windows às vezes deixa o monitor em 60 Hz mesmo ele aceitando mais.", "+ fluidez",
                d.TelaHz + " Hz", d.TelaHzMax + " Hz").Hz = d.TelaHzMax;

        if (d.Jogo != null && d.Jogo.Instalado)
            foreach (var def in JogosService.Ajustes(JogosService.Def("cs2"), d.Jogo).Where(x => c || x.Recomendado))
            {
                bool ok = false;
                // Any error while reading the status counts as not applied, so the row stays
                // selected.
                try { ok = OtimizacaoService.Status(def).Codigo != "NaoAplicado"; } catch { }
                Item(l, "ajuste", "WINDOWS", def.Titulo, def.Descricao, "", ok ? "aplicado" : "não aplicado", "aplicado").Def = def;
            }

        if (nvidia && d.Jogo != null && d.Jogo.Instalado)
        {
            // These ids limit the count to the profile settings the game uses.
            var ids = NvConfigs().Select(x => x.Id).ToList();
            string atual = "";
            try
            {
                var r = OtimizacaoService.NvLer("jogo", Path.GetFileName(d.Jogo.Exe!));
                // r.Settings is read by the same index as NvCatalogo; only ids in the subset that
                // have a value equal to the recommended one are counted.
                int certas = OtimizacaoService.NvCatalogo.Select((x, i) => (x, s: r.Settings[i]))
                    .Count(t => ids.Contains(t.x.Id) && t.s.TemValor && t.s.Valor == t.x.Recomendado);
                atual = $"{certas} de {ids.Count} otimizadas";
            }
            catch { }
            // If reading the profile fails, the current text stays "" and the row starts selected.
            Item(l, "nvidia", "NVIDIA", "Perfil do CS2 no driver NVIDIA", "Modo de energia, baixa latência e filtragem ajustados só para o jogo.", "- atraso",
                atual, $"{ids.Count} de {ids.Count} otimizadas");
        }
        return l;
    }

    static Cs2ItemLinha Item(List<Cs2ItemLinha> l, string tipo, string grupo, string titulo, string motivo, string ganho, string atual, string novo)
    {
        // Every row shares this constructor; JaOk compares display text, so both sides must use
        // the same labels.
        var i = new Cs2ItemLinha { Tipo = tipo, Grupo = grupo, Titulo = titulo, Motivo = motivo, Ganho = ganho, Atual = atual, Novo = novo };
        i.JaOk = atual == novo;
        i.Selecionado = !i.JaOk;
        l.Add(i);
        return i;
    }

    /// <summary>
    /// Note the order: the new value comes before the current one here, the reverse of Item.
    /// </summary>
    static void ItemVideo(List<Cs2ItemLinha> l, string titulo, string motivo, string ganho, string novo, string atual,
                      params KeyValuePair<string, string>[] chaves)
        => Item(l, "video", "VÍDEO DO JOGO", titulo, motivo, ganho, atual, novo).Chaves = chaves.ToList();

    // ---------------- Linha de inicialização ----------------

    /// <summary>
    /// A linha nova: tira os comandos que o plano remove, põe os marcados (trocando o valor de um
    /// que já existia) e mantém o resto do usuário. "+exec symebex_cs2" fica só com comCfg (ou
    /// com o cfg já em dia).
    /// </summary>
    public static string TransformarLaunch(string atual, IEnumerable<Cs2ItemLinha> itens, bool comCfg)
    {
        var grupos = Grupos(atual);
        // Both "inicio" and "inicio-remover" rows are handled here.
        var lista = itens.Where(i => i.Tipo.StartsWith("inicio")).ToList();
        bool mudou = false;
        foreach (var i in lista.Where(i => i.Selecionado && !i.JaOk))
        {
            // An option already present exactly is left alone, which keeps the user's position in
            // the line.
            if (i.Tipo == "inicio" && grupos.Contains(i.Comando)) continue;
            // Removes every group with the same flag name, so "-w 1280" is replaced when the new
            // option is "-w 1920".
            mudou |= grupos.RemoveAll(g => NomeFlag(g) == NomeFlag(i.Comando)) > 0;
            if (i.Tipo == "inicio") { grupos.Add(i.Comando); mudou = true; }
        }
        // The exec is wanted when the caller is writing a cfg, or when the cfg row is already done
        // (the existing cfg still needs loading).
        bool querExec = comCfg || itens.Any(i => i.Tipo == "cfg" && i.JaOk);
        // For example, "-novid -high" with -high removed and comCfg true gives "-novid +exec
        // symebex_cs2".
        if (querExec != grupos.Any(EhExecCfg))
        {
            grupos.RemoveAll(EhExecCfg);
            if (querExec) grupos.Add(ExecCfg);
            mudou = true;
        }
        // With no change the original text comes back trimmed, not re-joined, so the user's
        // spacing survives.
        return mudou ? string.Join(" ", grupos) : (atual ?? "").Trim();
    }

    static bool EhExecCfg(string g) => g.Equals(ExecCfg, StringComparison.OrdinalIgnoreCase);

    // "-novid +fps_max 0 -w 1280" → ["-novid", "+fps_max 0", "-w 1280"]: cada comando leva os
    // argumentos que vêm depois dele (números negativos são argumento).
    static List<string> Grupos(string linha)
    {
        var r = new List<string>();
        foreach (var t in (linha ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first token always opens a group; "-1" or "+0.5" match the regex and are joined
            // to the previous group as arguments.
            if (r.Count == 0 || (t[0] is '-' or '+' && !Regex.IsMatch(t, @"^[-+][\d.]"))) r.Add(t);
            else r[^1] += " " + t;
        }
        return r;
    }

    /// <summary>
    /// Case-insensitive flag identity, so "-NoVid" and "-novid" are the same option.
    /// </summary>
    static string NomeFlag(string g) => g.Split(' ')[0].ToLowerInvariant();

    // ---------------- Arquivos do jogo e da Steam ----------------

    static readonly Regex RxVideo = new("^([ \\t]*\"([^\"]+)\"[ \\t]+\")([^\"]*)(\".*)$", RegexOptions.Multiline);

    /// <summary>
    /// A key that appears twice keeps its first occurrence.
    /// </summary>
    static Dictionary<string, string> LerVideo(string texto)
        => RxVideo.Matches(texto).GroupBy(m => m.Groups[2].Value).ToDictionary(x => x.Key, x => x.First().Groups[3].Value);

    /// <summary>
    /// Grava valores num cs2_video.txt mantendo o resto do arquivo; valor null tira a chave.
    /// AplicarVideo usa, e desfazer também (com os valores de Backup.Video).
    /// </summary>
    public static void GravarVideo(string arquivo, IEnumerable<KeyValuePair<string, string?>> valores)
    {
        var texto = File.ReadAllText(arquivo);
        // New lines follow the file's existing line ending.
        var nl = texto.Contains("\r\n") ? "\r\n" : "\n";
        foreach (var (chave, valor) in valores)
        {
            // The regex runs again for each key because every edit shifts the match positions.
            var m = RxVideo.Matches(texto).FirstOrDefault(x => x.Groups[2].Value == chave);
            // Removal also consumes the following '\n'; '.' in group 4 already took any '\r', so
            // the whole line goes.
            if (m != null)
                texto = valor == null
                    ? texto.Remove(m.Index, m.Length + (texto.Length > m.Index + m.Length && texto[m.Index + m.Length] == '\n' ? 1 : 0))
                    : texto.Remove(m.Index, m.Length).Insert(m.Index, m.Groups[1].Value + valor + m.Groups[4].Value);
            else if (valor != null)
            {
                int fim = texto.LastIndexOf('}');
                var linha = "\t\"" + chave + "\"\t\t\"" + valor + "\"" + nl;
                // A new key goes on its own line just before the line that holds the last '}';
                // with no '}', it is appended.
                texto = fim < 0 ? texto + linha : texto.Insert(texto.LastIndexOf('\n', Math.Max(0, fim - 1)) + 1, linha);
            }
        }
        ArquivoUtil.GravarSeguro(arquivo, texto);
    }

    /// <summary>Grava as opções de vídeo marcadas em cada cs2_video.txt. Devolve quantas.</summary>
    public static int AplicarVideo(Diag d, IEnumerable<Cs2ItemLinha> itens, Backup bk)
    {
        // Only selected rows that still differ are written.
        var pares = itens.Where(i => i.Tipo == "video" && i.Selecionado && !i.JaOk).ToList();
        if (pares.Count == 0) return 0;
        // A row can carry several keys; the refresh-rate row has both the numerator and the
        // denominator.
        var novos = pares.SelectMany(i => i.Chaves).Select(p => new KeyValuePair<string, string?>(p.Key, p.Value)).ToList();
        int gravados = 0;
        foreach (var arq in d.ArquivosVideo)
        {
            var atuais = LerVideo(File.ReadAllText(arq));
            if (!bk.Video.TryGetValue(arq, out var orig)) bk.Video[arq] = orig = new();
            // Só o primeiro valor visto é o original.
            foreach (var (k, _) in novos) orig.TryAdd(k, atuais.TryGetValue(k, out var v) ? v : null);
            GravarVideo(arq, novos);
            gravados++;
        }
        // Returns the number of rows, not files; 0 when there are no video files.
        return gravados > 0 ? pares.Count : 0;
    }

    /// <summary>Conteúdo do cfg (comandos dos itens "cfg" marcados ou já em dia); null quando nenhum
    /// item marcado falta (o cfg já gravado fica como está e o desfazer ainda o remove).</summary>
    public static string? TextoCfg(IEnumerable<Cs2ItemLinha> itens)
    {
        var cmds = itens.Where(i => i.Tipo == "cfg" && (i.Selecionado || i.JaOk)).Select(i => i.Comando).ToList();
        // Null when no selected cfg row is pending; otherwise the file holds the rows that are
        // selected or already done, so a row that is already correct isn't dropped.
        return !itens.Any(i => i.Tipo == "cfg" && i.Selecionado && !i.JaOk) ? null : "// " + NomeCfg + ".cfg: gravado pelo otimizador do CS2\r\n" + string.Join("\r\n", cmds) + "\r\n";
    }

    public static string? CaminhoCfg(Diag d) => d.PastaCfg == null ? null : Path.Combine(d.PastaCfg, NomeCfg + ".cfg");

    // Comandos do cfg atual; vazio se não existe ou se a linha da Steam não o carrega.
    static Dictionary<string, string> LerCfg(Diag d)
    {
        var r = new Dictionary<string, string>();
        var arq = CaminhoCfg(d);
        // Without "+exec symebex_cs2" in the launch line the cfg isn't loaded, so its values are
        // ignored.
        if (arq == null || !Grupos(d.LaunchAtual).Any(EhExecCfg)) return r;
        try
        {
            // "fps_max 288" gives key fps_max and value "288"; lines without a space or starting
            // with // are skipped, and later lines overwrite earlier ones.
            foreach (var p in File.ReadAllLines(arq).Select(x => x.Trim().Split(' ', 2)).Where(p => p.Length == 2 && !p[0].StartsWith("//")))
                r[p[0]] = p[1].Trim();
        }
        catch { }
        return r;
    }

    // Trecho entre as chaves do bloco "nome" { ... } dentro de [ini, fim); (-1, -1) se não há.
    static (int ini, int fim) Bloco(string t, string nome, int ini, int fim)
    {
        // The match is limited to [ini, fim), so a nested search can't escape its parent block.
        var m = new Regex("\"" + nome + "\"\\s*\\{", RegexOptions.IgnoreCase).Match(t, ini, fim - ini);
        if (!m.Success) return (-1, -1);
        // The depth starts at 1 because the opening brace is already inside the match.
        int i = m.Index + m.Length, n = 1;
        for (int k = i; k < fim; k++)
        {
            // Quoted text is skipped, honouring backslash escapes, so braces inside strings don't
            // change the depth.
            if (t[k] == '"') { for (k++; k < fim && t[k] != '"'; k++) if (t[k] == '\\') k++; }
            else if (t[k] == '{') n++;
            else if (t[k] == '}' && --n == 0) return (i, k);
        }
        return (-1, -1);
    }

    static (int ini, int fim) Bloco730(string t)
    {
        // Descends Steam → apps → 730; a missing level at any step yields (-1, -1).
        var b = Bloco(t, "Steam", 0, t.Length);
        if (b.ini >= 0) b = Bloco(t, "apps", b.ini, b.fim);
        return b.ini >= 0 ? Bloco(t, "730", b.ini, b.fim) : b;
    }

    /// <summary>
    /// Group 1 is the raw text between the quotes, which may contain \" and \\ escapes.
    /// </summary>
    static readonly Regex RxLaunch = new("\"LaunchOptions\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);

    /// <summary>Linha de inicialização do CS2 num localconfig.vdf; null se a conta não tem o jogo.</summary>
    static string? LerLaunch(string texto)
    {
        var (ini, fim) = Bloco730(texto);
        if (ini < 0) return null;
        var m = RxLaunch.Match(texto, ini, fim - ini);
        // An existing game block without LaunchOptions gives "" rather than null, so that account
        // can still be written.
        return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : "";
    }

    /// <summary>
    /// Troca a linha de inicialização do CS2 num localconfig.vdf (a Steam precisa estar fechada).
    /// AplicarLaunch usa, e desfazer também (com as linhas de Backup.Launch). false se a conta não
    /// tem o jogo.
    /// </summary>
    public static bool GravarLaunch(string vdf, string linha)
    {
        var t = File.ReadAllText(vdf);
        var (ini, fim) = Bloco730(t);
        if (ini < 0) return false;
        // Backslashes are escaped before quotes; the other order would double the backslashes
        // added for quotes.
        var valor = "\"" + linha.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        var m = RxLaunch.Match(t, ini, fim - ini);
        if (m.Success)
            t = t.Remove(m.Groups[1].Index - 1, m.Groups[1].Length + 2).Insert(m.Groups[1].Index - 1, valor);
        else
        {
            // Entra antes do "}" do bloco, com o recuo dele mais um tab.
            int inicioLinha = t.LastIndexOf('\n', fim - 1) + 1;
            // When only whitespace precedes the '}', that indent is put back before it after the
            // insertion; otherwise nothing is added.
            var recuo = t[inicioLinha..fim].Trim().Length == 0 ? t[inicioLinha..fim] : "";
            t = t.Insert(fim, "\t\"LaunchOptions\"\t\t" + valor + "\n" + recuo);
        }
        ArquivoUtil.GravarSeguro(vdf, t);
        return true;
    }

    /// <summary>Grava a linha nova em cada localconfig.vdf que muda. Devolve quantos gravou.</summary>
    public static int AplicarLaunch(Diag d, IEnumerable<Cs2ItemLinha> itens, bool comCfg, Backup bk)
    {
        int n = 0;
        foreach (var vdf in d.Vdfs)
        {
            // The file is read again at apply time, not taken from the analysis, so edits made
            // since then are the base.
            var atual = LerLaunch(File.ReadAllText(vdf));
            if (atual == null) continue;
            var nova = TransformarLaunch(atual, itens, comCfg);
            // Accounts whose line wouldn't change are skipped and get no backup entry.
            if (nova == atual.Trim()) continue;
            // TryAdd keeps the line from before the first apply, as with the video backup.
            bk.Launch.TryAdd(vdf, atual);
            if (GravarLaunch(vdf, nova)) n++;
        }
        return n;
    }

    public static bool SteamAberta()
    {
        // Checks by process name only; each Process handle is disposed before counting.
        var p = Process.GetProcessesByName("steam");
        foreach (var x in p) x.Dispose();
        return p.Length > 0;
    }

    // ---------------- Backup ----------------

    public static bool TemBackup => File.Exists(ArqBackup);

    /// <summary>Nunca lança: sem arquivo (ou corrompido) devolve um backup novo.</summary>
    public static Backup LerBackup()
    {
        try
        {
            // A missing file, unreadable JSON or a null result all give a new Backup.
            if (File.Exists(ArqBackup))
                return JsonConvert.DeserializeObject<Backup>(File.ReadAllText(ArqBackup)) ?? new Backup();
        }
        catch { }
        return new Backup();
    }

    /// <summary>Grava o backup; um backup vazio apaga o arquivo (é assim que desfazer o encerra).</summary>
    public static void SalvarBackup(Backup bk)
    {
        // Deleting on empty is how undo ends; TemBackup then reports false.
        if (bk.Vazio) { if (File.Exists(ArqBackup)) File.Delete(ArqBackup); }
        else ArquivoUtil.GravarSeguro(ArqBackup, JsonConvert.SerializeObject(bk, Formatting.Indented));
    }

    // ---------------- Monitor ----------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        /// <summary>
        /// The fields must match the Win32 DEVMODEW order and sizes, because the struct is passed
        /// by ref to user32.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string? dispositivo, int modo, ref DEVMODE dm);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string? dispositivo, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);

    // -1 = ENUM_CURRENT_SETTINGS (monitor principal).
    static DEVMODE Modo(int modo)
    {
        // dmSize must be set before the call; the API uses it to know the structure size.
        var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        // The result is ignored, so on failure the fields stay 0 and callers see 0 Hz.
        EnumDisplaySettings(null, modo, ref dm);
        return dm;
    }

    /// <summary>Taxa atual do monitor principal (0 se não deu para ler).</summary>
    public static int HzAtual()
    {
        // Gives 0 on an exception, the same as a failed read.
        try { return Modo(-1).dmDisplayFrequency; } catch { return 0; }
    }

    /// <summary>Troca a taxa do monitor principal e grava no registro (CDS_UPDATEREGISTRY).</summary>
    public static bool MudarHz(int hz)
    {
        try
        {
            // Starts from the current mode, so only the refresh rate changes.
            var dm = Modo(-1);
            dm.dmDisplayFrequency = hz;
            dm.dmFields = 0x400000; // DM_DISPLAYFREQUENCY
            // Success is a return value of 0; anything else, or an exception, gives false.
            return ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, 0x01, IntPtr.Zero) == 0;
        }
        catch { return false; }
    }

    // ---------------- NVIDIA ----------------

    /// <summary>As opções do perfil NVIDIA que o CS2 usa (subconjunto do catálogo).</summary>
    public static List<OtimizacaoService.NvConfig> NvConfigs()
        => OtimizacaoService.NvCatalogo.Where(c => IdsNv.Contains(c.Id)).ToList();

    // Baixa latência, energia, VSync e filtragem de textura (o cache de shaders fica no global).
    static readonly uint[] IdsNv = { 0x007BA09E, 0x1057EB71, 0x00A879CF, 0x00CE2691, 0x00E73211 };
}
