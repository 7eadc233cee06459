/*
 * Finds where each game of a fixed catalog is installed, then builds registry adjustments and
 * launch-command files for it. Procurar gathers candidate root folders from Steam library paths,
 * fixed drives, Program Files and uninstall registry entries. It then scans every catalog entry in
 * parallel for its executables and returns one JogoInfo per entry, in catalog order. Ajustes turns
 * a JogoDef and the executable paths found into AjusteDef items, and Rodando checks running
 * processes against those same executables. ArquivoComando writes or restores a command file while
 * keeping a one-time backup, and ArquivosVideoCs2 lists per-account video config files under the
 * Steam folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BelvaTia.Models;

namespace BelvaTia.Services;

/// <summary>
/// Otimizações por jogo. Cada jogo usa um caminho diferente, então este
/// serviço separa o que é uma mudança de registro do que vira um comando
/// de inicialização, que é mostrado para você colar no launcher.
/// </summary>
public static class JogosService
{
    /// <summary>
    /// One launch option offered for a game, pairing the option text with the user-facing title and
    /// explanation.
    /// </summary>
    public class Opcao
    {
        /// <summary>
        /// Literal option text, for example "-novid" or "+fps_max 0"; a value can carry an argument
        /// after a space.
        /// </summary>
        public string Flag = "";
        public string Titulo = "";
        /// <summary>
        /// Whether the option starts selected; entries that do not set it stay false.
        /// </summary>
        public bool Padrao;
        public string Desc = "";
        /// <summary>
        /// Extra warning shown with the option; empty when the option has none.
        /// </summary>
        public string Aviso = "";
    }

    /// <summary>
    /// Static description of one catalog game: how to find it on disk and in the uninstall list,
    /// plus the text shown to the user.
    /// </summary>
    public class JogoDef
    {
        /// <summary>
        /// Key used by Def and embedded in every adjustment Id built by Ajustes, so it must stay
        /// unique and stable.
        /// </summary>
        public string Id = "";
        public string Nome = "";
        public string Curto = "";

        /// <summary>Nomes do executável. O Battlefield tem mais de um.</summary>
        public string[] Exes = Array.Empty<string>();

        /// <summary>Nomes de pasta (aceita coringa) para procurar.</summary>
        public string[] Pastas = Array.Empty<string>();

        /// <summary>Palavra que aparece no nome exibido no "Adicionar ou remover programas".</summary>
        public string Uninst = "";

        /// <summary>
        /// When true, Ajustes adds the CPU priority adjustment; in the catalog below only the cs2
        /// entry sets it.
        /// </summary>
        public bool Prioridade;

        public string ComoAplicar = "";
        /// <summary>
        /// Explanation shown instead of launch options; the catalog fills it exactly for the
        /// entries that define no Opcoes.
        /// </summary>
        public string SemComandos = "";
        /// <summary>
        /// Name of a command file kept in the game folder; only the gta5 entry sets it.
        /// </summary>
        public string Arquivo = "";
        /// <summary>
        /// Options the user is told not to use, each one a single text line.
        /// </summary>
        public string[] Evitar = Array.Empty<string>();
        public Opcao[] Opcoes = Array.Empty<Opcao>();
        public string[] Dicas = Array.Empty<string>();
    }

    /// <summary>
    /// Fixed list of supported games; its order is the order Procurar returns results in.
    /// </summary>
    public static readonly JogoDef[] Catalogo =
    {
        new()
        {
            Id = "cs2",
            Nome = "Counter-Strike 2",
            Curto = "CS2",
            Exes = new[] { "cs2.exe" },
            Pastas = new[] { "Counter-Strike Global Offensive" },
            Uninst = "Counter-Strike",
            Prioridade = true,
            ComoAplicar = "Steam: Biblioteca > clique com o botão direito em Counter-Strike 2 > Propriedades > Geral > Opções de inicialização > cole o comando.",
            Evitar = new[]
            {
                "-high: no CS2 não tem efeito (a prioridade alta é aplicada pelo Windows, nos ajustes abaixo).",
                "-threads N: forçar núcleos costuma piorar o desempenho; o jogo detecta sozinho.",
                "-tickrate, -freq, -refresh, +cl_interp_ratio: comandos do CS:GO antigo que não fazem nada no CS2.",
                "-vulkan: média de FPS um pouco maior, mas FPS mínimo pior na maioria dos PCs.",
            },
            Opcoes = new[]
            {
                new Opcao { Flag = "-novid", Titulo = "Pular o vídeo de abertura", Padrao = true,
                    Desc = "O jogo abre alguns segundos mais rápido. Não tem nenhuma desvantagem." },
                new Opcao { Flag = "-nojoy", Titulo = "Desativar o suporte a controle (joystick)", Padrao = true,
                    Desc = "Libera um pouco de memória e evita conflitos se você joga só com mouse e teclado.",
                    Aviso = "Não use se joga com controle." },
                new Opcao { Flag = "+fps_max 0", Titulo = "Remover o limite de FPS", Padrao = false,
                    Desc = "Deixa o FPS livre em vez de parar no limite padrão do jogo.",
                    Aviso = "Pode esquentar mais o PC. Se preferir um teto, use por exemplo +fps_max 400." },
            },
            Dicas = new[]
            {
                "Use a OTIMIZAÇÃO INTELIGENTE acima: ela escolhe cada opção de vídeo pelo seu hardware e explica o porquê.",
                "Deixe \"Renderização multinúcleo\" ligada e ative o pré-carregamento de shaders nas opções avançadas de vídeo.",
                "Depois de atualizar o jogo ou o driver, jogue alguns minutos num mapa offline: os shaders são recompilados e as travadas somem.",
                "Se ainda faltar FPS, baixe a resolução (ex.: 1280×960) em vez de ligar o FSR: a imagem fica mais limpa.",
                "Placa AMD: ligue o Anti-Lag 2 no Adrenalin. Se aparecerem micro-travadas, teste desligado.",
            },
        },
        new()
        {
            Id = "gta5",
            Nome = "Grand Theft Auto V",
            Curto = "GTA V",
            Exes = new[] { "GTA5.exe", "GTA5_Enhanced.exe" },
            Pastas = new[] { "Grand Theft Auto V*", "GTAV*", "GTA V*" },
            Uninst = "Grand Theft Auto V",
            ComoAplicar = "Steam: Propriedades > Geral > Opções de inicialização. Rockstar Launcher ou Epic: use o arquivo commandline.txt na pasta do jogo (o botão abaixo grava ele para você).",
            Arquivo = "commandline.txt",
            Opcoes = new[]
            {
                new Opcao { Flag = "-shadowQuality 1", Titulo = "Sombras mais leves",
                    Desc = "Define o nível das sombras (aceita de 1 a 3). Valores menores costumam pesar menos no PC." },
                new Opcao { Flag = "-grassQuality 1", Titulo = "Grama mais leve",
                    Desc = "Define a qualidade da grama (aceita de 0 a 5). A grama é uma das opções mais pesadas do jogo." },
                new Opcao { Flag = "-SSAO 0", Titulo = "Desligar o SSAO",
                    Desc = "Desliga o sombreamento de contato (aceita de 0 a 2). Ganha FPS, mas a cena fica um pouco mais \"chapada\"." },
                new Opcao { Flag = "-borderless", Titulo = "Janela sem bordas",
                    Desc = "Abre o jogo em janela sem bordas: troca de janela mais rápido." },
                new Opcao { Flag = "-safemode", Titulo = "Modo seguro (só para resolver travamentos)",
                    Desc = "Inicia com as configurações no mínimo, sem salvar.",
                    Aviso = "Use só para diagnosticar travamentos ao abrir; deixa o jogo feio." },
            },
            Dicas = new[]
            {
                "O GTA V é limitado pela CPU: em Gráficos Avançados, reduza \"Densidade da população\" e \"Variedade da população\".",
                "Diminua \"Escala de distância estendida\" e \"Sombras estendidas\" antes de mexer na resolução.",
                "Prefira DirectX 11 e FXAA; MSAA e as opções de tesselação pesam bastante.",
                "Limite os quadros um pouco abaixo da taxa do monitor para evitar engasgos.",
            },
        },
        new()
        {
            Id = "bf",
            Nome = "Battlefield",
            Curto = "BF",
            Exes = new[] { "BF6.exe", "BF2042.exe", "bfv.exe", "bf1.exe", "bf4.exe", "bf3.exe" },
            Pastas = new[] { "Battlefield*" },
            Uninst = "Battlefield",
            ComoAplicar = "EA app: Biblioteca > jogo > menu de três pontos > Ver propriedades > Opções avançadas de inicialização. Precisa abrir o jogo pelo EA app (o atalho da área de trabalho ignora).",
            SemComandos = "Não encontrei comandos de inicialização confiáveis que aumentem o FPS no Battlefield, e o SymeBex não vai inventar nenhum. O ganho de verdade vem das opções dentro do jogo e dos ajustes do Windows abaixo.",
            Dicas = new[]
            {
                "No jogo: ligue \"Renderização de quadros futuros\" (Future Frame Rendering) e o NVIDIA Reflex.",
                "Desligue desfoque de movimento, granulação de filme e aberração cromática: ajudam a enxergar e rendem FPS.",
                "Depois de atualizar o driver de vídeo, deixe o jogo recompilar os shaders antes de jogar para evitar travadas.",
                "Este jogo usa anti-cheat: por segurança, o SymeBex não mexe na prioridade dele, só em GPU e tela cheia.",
            },
        },
        new()
        {
            Id = "cod",
            Nome = "Call of Duty",
            Curto = "COD",
            Exes = new[] { "cod.exe", "ModernWarfare.exe", "BlackOps4.exe" },
            Pastas = new[] { "Call of Duty*", "Warzone*", "COD*" },
            Uninst = "Call of Duty",
            ComoAplicar = "Battle.net: abra o jogo, clique em Opções (engrenagem) > Configurações do jogo > Argumentos adicionais de linha de comando. Na versão da Steam: Propriedades > Opções de inicialização.",
            SemComandos = "Não encontrei comandos de inicialização confiáveis que aumentem o FPS no Call of Duty, e o SymeBex não vai inventar nenhum. O ganho de verdade vem das opções dentro do jogo e dos ajustes do Windows abaixo.",
            Dicas = new[]
            {
                "No jogo: ligue o NVIDIA Reflex, desligue a sincronização vertical e ajuste o campo de visão (FOV) ao seu gosto.",
                "Reduza sombras e a qualidade de partículas: são as opções que mais custam FPS sem atrapalhar a visão.",
                "Após atualizar o driver ou o jogo, deixe recompilar os shaders antes da primeira partida.",
                "Este jogo usa anti-cheat: por segurança, o SymeBex não mexe na prioridade dele, só em GPU e tela cheia.",
            },
        },
        new()
        {
            Id = "aion2",
            Nome = "Aion 2",
            Curto = "Aion 2",
            Exes = new[] { "Aion2.exe" },
            Pastas = new[] { "AION2*", "Aion 2*", "Aion2*" },
            Uninst = "AION 2",
            ComoAplicar = "Steam: Biblioteca > clique com o botão direito em AION 2 > Propriedades > Geral > Opções de inicialização > cole o comando. Pela NC PURPLE (launcher da própria NCSoft) não existe opção de inicialização — os ajustes de Windows abaixo valem para as duas versões.",
            SemComandos = "Não encontrei comandos de inicialização documentados que aumentem o FPS na AION 2 (ela usa a Unreal Engine 5), e o SymeBex não vai inventar nenhum. O ganho de verdade vem das opções gráficas dentro do jogo e dos ajustes do Windows abaixo.",
            Evitar = new[]
            {
                "-USEALLAVAILABLECORES, -high e outros parâmetros copiados de jogos antigos da Unreal Engine 3: não há confirmação de que a AION 2 (Unreal Engine 5) reconheça algum deles.",
                "Editar na mão o arquivo de configuração do jogo para forçar gráficos: a AION 2 pode sobrescrever o arquivo a cada login. Use sempre as opções gráficas dentro do jogo.",
            },
            Dicas = new[]
            {
                "Comece pelo preset mais parecido com a sua placa e ajuste a partir dele. Sombra, iluminação global e qualidade de efeitos são as opções mais pesadas da AION 2 — baixe elas antes de tocar na resolução.",
                "Se a sua placa tiver DLSS, FSR ou TSR, ative o upscaler antes de reduzir a escala de resolução: a imagem fica mais nítida com o mesmo ganho de FPS. Em placas RTX, comece em DLSS Qualidade e só desça para Balanceado/Performance se precisar de mais quadros.",
                "No Abyss e em batalhas com muita gente: baixe \"Qualidade de Combate em Massa\" e os efeitos de habilidade dos outros jogadores, e ative \"Aparência Idêntica de Jogador\" — isso recupera muito mais FPS do que baixar a resolução.",
                "Desligue o desfoque de movimento (Motion Blur) e deixe a sincronização vertical (V-Sync) desligada, com um limite de FPS definido (alguns quadros abaixo da taxa do seu monitor): evita picos instáveis sem o atraso do V-Sync.",
                "Instale a AION 2 num SSD: o jogo ocupa cerca de 100 GB e, por usar a Unreal Engine 5, sofre bastante com travadas de carregamento em HDD.",
                "Engasgo só nas primeiras vezes que entra numa área nova é o jogo compilando sombras (shaders) — costuma sumir depois de alguns minutos. Se persistir, verifique os arquivos pela Steam/PURPLE e atualize o driver de vídeo.",
                "Placa NVIDIA: no painel do driver, deixe \"Gerenciamento de Energia\" em Prefere Desempenho Máximo. Placa AMD: ative o Radeon Anti-Lag.",
                "A NCSoft monitora e pune ativamente bots e programas ilegais na AION 2: por segurança, o SymeBex não muda a prioridade de CPU deste jogo, só os ajustes de GPU e tela cheia abaixo.",
            },
        },
    };

    /// <summary>
    /// Exact, case-sensitive lookup by Id; returns null when no entry matches.
    /// </summary>
    public static JogoDef Def(string id) => Catalogo.FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Result of a search for one game: the catalog identity plus every matching executable path
    /// found.
    /// </summary>
    public class JogoInfo
    {
        public string Id = "";
        public string Nome = "";
        public string Curto = "";
        /// <summary>
        /// Full paths, already deduplicated case-insensitively by Procurar.
        /// </summary>
        public List<string> Exes = new();

        /// <summary>
        /// First path found, or null when nothing was found.
        /// </summary>
        public string Exe => Exes.FirstOrDefault();
        /// <summary>
        /// Folder of the first executable, or null when there is none.
        /// </summary>
        public string Pasta => Exe is null ? null : Path.GetDirectoryName(Exe);
        /// <summary>
        /// A game counts as installed as soon as at least one executable was found.
        /// </summary>
        public bool Instalado => Exes.Count > 0;
    }

    // ---------------- Descobrir onde o jogo está ----------------

    public static string PastaSteam()
    {
        // Keys are tried in order and the first value naming an existing folder wins; a value in
        // the user hive is read before the machine-wide ones.
        foreach (var (chave, nome) in new[]
        {
            (@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath"),
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath"),
        })
        {
            // Any registry or file-system error just moves on to the next key.
            try
            {
                // Registry.GetValue returns the given default (null here) when the key or value is
                // missing, and the cast yields null for non-string values.
                var v = Registry.GetValue(chave, nome, null) as string;
                if (!string.IsNullOrEmpty(v))
                {
                    // Normalizes separators and drops the trailing slash, so "C:/Games/Steam/"
                    // becomes "C:\Games\Steam".
                    v = v.Replace('/', '\\').TrimEnd('\\');
                    if (Directory.Exists(v)) return v;
                }
            }
            catch { }
        }
        // Null means no key pointed to an existing folder; callers check for it.
        return null;
    }

    /// <summary>
    /// Lists every Steam library root: the main Steam folder first, then each path declared in
    /// libraryfolders.vdf.
    /// </summary>
    public static List<string> BibliotecasSteam()
    {
        var libs = new List<string>();
        var raiz = PastaSteam();
        // Without a Steam folder there are no libraries, so the result is empty rather than null.
        if (raiz is null) return libs;
        libs.Add(raiz);
        try
        {
            // The library list sits in steamapps under the main folder.
            var vdf = Path.Combine(raiz, @"steamapps\libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                var txt = File.ReadAllText(vdf);
                // Takes the quoted value after each "path" key; the file escapes backslashes, so
                // "D:\\\\SteamLibrary" in the text becomes D:\SteamLibrary.
                foreach (Match m in Regex.Matches(txt, "\"path\"\\s+\"([^\"]+)\""))
                    libs.Add(m.Groups[1].Value.Replace(@"\\", @"\").TrimEnd('\\'));
            }
        }
        catch { }
        // A read or parse error keeps whatever was collected. Distinct keeps the first occurrence,
        // so the main folder stays first even when the file lists it again.
        return libs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the candidate roots and uninstall hints once, then searches each catalog game against
    /// them.
    /// </summary>
    public static List<JogoInfo> Procurar()
    {
        // raízes onde os jogos ficam
        var raizes = new List<string>();
        // Games from each Steam library live in its steamapps\common subfolder.
        foreach (var lib in BibliotecasSteam())
            raizes.Add(Path.Combine(lib, @"steamapps\common"));

        // Folder names tried on every fixed drive; the empty entry stands for the drive root
        // itself.
        var extras = new[]
        {
            "", "Games", "Jogos", "Rockstar Games", "EA Games", "Electronic Arts",
            "Epic Games", "Activision", "Battle.net", @"Program Files\Rockstar Games",
            @"Program Files\EA Games", @"Program Files\Epic Games",
            @"Program Files (x86)\Battle.net", @"Program Files (x86)\Call of Duty",
            @"Program Files\Call of Duty",
        };
        // Drive errors are swallowed per drive, so one faulty drive does not stop the scan.
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed drives that are ready are used; removable, network and optical drives
                // are skipped.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                foreach (var e in extras)
                    raizes.Add(e.Length == 0 ? d.Name : Path.Combine(d.Name, e).TrimEnd('\\'));
            }
            catch { }
        }
        // Program Files folders from the environment are added too, covering installs outside the
        // default drive paths.
        foreach (var env in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            // GetFolderPath can return an empty string, which is skipped instead of producing a
            // relative path.
            if (string.IsNullOrEmpty(env)) continue;
            foreach (var e in new[] { "", "Rockstar Games", "EA Games", "Electronic Arts",
                                      "Epic Games", "Activision", "Battle.net" })
                raizes.Add(e.Length == 0 ? env : Path.Combine(env, e));
        }

        // pistas do desinstalador: o nome de pasta nem sempre dá
        var desinstaladores = new List<(string nome, string loc)>();
        // Reads both machine-wide uninstall lists (native and 32-bit view) plus the per-user list;
        // a missing key is skipped.
        foreach (var (raiz, chave) in new (Microsoft.Win32.RegistryKey hive, string caminho)[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        {
            try
            {
                // The key is disposed at the end of each loop pass.
                using var k = raiz.OpenSubKey(chave);
                if (k is null) continue;
                foreach (var sub in k.GetSubKeyNames())
                {
                    try
                    {
                        using var s = k.OpenSubKey(sub);
                        var nome = s?.GetValue("DisplayName") as string ?? "";
                        // Cleans up quoted or slash-terminated locations, so "\"D:\\Games\\X\\\""
                        // becomes D:\Games\X.
                        var loc = (s?.GetValue("InstallLocation") as string ?? "").Trim().Trim('"').TrimEnd('\\');
                        // Entries without a display name or an install location give no usable
                        // hint and are dropped.
                        if (nome.Length > 0 && loc.Length > 0) desinstaladores.Add((nome, loc));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Removes empty and case-insensitive duplicate roots and keeps only existing folders, so
        // the parallel search does not touch missing paths.
        var raizesExistentes = raizes.Where(r => !string.IsNullOrEmpty(r))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists).ToList();

        // Executables are searched at most three levels below each matched folder, skipping
        // folders that cannot be read.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };

        // Cada jogo é independente dos outros: varrer todos ao mesmo tempo
        // derruba o tempo de espera para uma única varredura.
        return Catalogo.AsParallel().AsOrdered().Select(def =>
        {
            // candidatos pela referência ao jogo no desinstalador, com prioridade
            var porDesinstalador = desinstaladores
                .Where(x => x.nome.Contains(def.Uninst, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.loc).Where(Directory.Exists).ToList();

            // Uninstall locations are searched folders in their own right, as well as roots under
            // which game folders can match.
            var achados = new List<string>(porDesinstalador);

            // Each root is checked for child folders matching every pattern; an error on one root
            // or pattern is ignored.
            foreach (var raiz in raizesExistentes.Concat(porDesinstalador)
                                                 .Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var padrao in def.Pastas)
                    try { achados.AddRange(Directory.GetDirectories(raiz, padrao)); } catch { }

            // Every catalog entry yields a JogoInfo, even with an empty list when nothing was
            // found.
            var exes = new List<string>();
            // A folder reached both through a root and through an uninstall hint is scanned only
            // once.
            foreach (var pasta in achados.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var exe in def.Exes)
                    try
                    {
                        // At most two hits per executable name per folder are taken, which caps
                        // the cost of deep folders. Paths already collected are not added again.
                        foreach (var f in Directory.EnumerateFiles(pasta, exe, opts).Take(2))
                            if (!exes.Contains(f, StringComparer.OrdinalIgnoreCase)) exes.Add(f);
                    }
                    catch { }

            // AsOrdered keeps the results in Catalogo order despite the parallel run.
            return new JogoInfo { Id = def.Id, Nome = def.Nome, Curto = def.Curto, Exes = exes };
        }).ToList();
    }

    /// <summary>O jogo está em execução agora?</summary>
    public static bool Rodando(JogoInfo j)
    {
        // A null game, or one without executables, is never reported as running.
        if (j is null) return false;
        // Process names carry no extension, so each path is reduced to its file name without .exe
        // and repeats are removed.
        foreach (var nome in j.Exes.Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var pr = Process.GetProcessesByName(nome);
                var achou = pr.Length > 0;
                // Each Process object is disposed before returning, whether or not a match was
                // found.
                foreach (var p in pr) p.Dispose();
                if (achou) return true;
            }
            catch { }
        }
        return false;
    }

    // ---------------- Ajustes que o SymeBex aplica direto ----------------

    const string ChaveGpu = @"HKCU:\Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Registry path in the same drive-prefixed form as ChaveGpu, holding per-executable
    /// compatibility layers.
    /// </summary>
    const string ChaveCompat = @"HKCU:\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    /// <summary>
    /// Layer name appended to an executable's compatibility string by the full-screen adjustment.
    /// </summary>
    const string FlagFso = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    /// <summary>
    /// Builds up to three adjustments for a game, each carrying one registry value per found
    /// executable. With no executables the items are still returned, with empty value lists.
    /// </summary>
    public static List<AjusteDef> Ajustes(JogoDef def, JogoInfo info)
    {
        // A null info is treated as no executables found.
        var exes = info?.Exes ?? new List<string>();
        var lista = new List<AjusteDef>();

        // Only games flagged with Prioridade get this item.
        if (def.Prioridade)
        {
            // Keyed by file name under HKLM, so it needs admin scope, and two installs sharing one
            // exe name produce a single value.
            lista.Add(new AjusteDef
            {
                Id = "jogo_" + def.Id + "_prio",
                Escopo = "Admin",
                Recomendado = true,
                Impacto = "BAIXO",
                Titulo = "Prioridade alta de CPU para o " + def.Curto,
                Descricao = "Faz o Windows sempre abrir o jogo com prioridade Alta, para ele não disputar o processador com programas em segundo plano.",
                Valores = exes.Select(e => Path.GetFileName(e)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => new AjusteValor
                    {
                        Chave = @"HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + n + @"\PerfOptions",
                        Nome = "CpuPriorityClass", Tipo = "DWord", Alvo = 3,
                    }).ToList(),
            });
        }

        // Qual placa usar: entra direto no registro que o Windows usa nas
        // Configurações de Gráficos. Afeta menos em PC com uma placa só.
        lista.Add(new AjusteDef
        {
            Id = "jogo_" + def.Id + "_gpu",
            Escopo = "Usuario",
            Recomendado = true,
            Impacto = "MÉDIO",
            Titulo = "Usar a placa de vídeo de alto desempenho no " + def.Curto,
            Descricao = "Define, nas Configurações de Gráficos do Windows, que este jogo use sempre a GPU de alto desempenho. Faz diferença em notebooks e PCs com vídeo integrado; em PCs com uma só placa não muda nada.",
            Valores = exes.Select(e => new AjusteValor
            {
                Chave = ChaveGpu, Nome = e, Tipo = "String", Alvo = "GpuPreference=2;",
            }).ToList(),
        });

        // Desligar o FSO força tela cheia exclusiva. É uma recomendação
        // comum, mas não dá para afirmar que ganha FPS em todo mundo, por
        // isso não vem marcada por padrão.
        lista.Add(new AjusteDef
        {
            Id = "jogo_" + def.Id + "_fso",
            Escopo = "Usuario",
            Recomendado = false,
            Impacto = "BAIXO",
            Titulo = "Desativar otimizações de tela cheia no " + def.Curto,
            Descricao = "Força a tela cheia exclusiva de verdade. Alguns jogadores notam menos input lag; o efeito varia de PC para PC, por isso vem desmarcado.",
            Valores = exes.Select(e =>
            {
                // Reads the executable's current layer string so existing layers are kept instead
                // of overwritten.
                var atual = Convert.ToString(OtimizacaoService.LerValor(ChaveCompat, e).Valor) ?? "";
                // Splits on spaces and drops the "~" marker, which is added back once at the
                // front.
                var partes = atual.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                 .Where(x => x != "~").ToList();
                // The flag is added only if missing, case-insensitively, so applying twice does
                // not duplicate it.
                if (!partes.Contains(FlagFso, StringComparer.OrdinalIgnoreCase)) partes.Add(FlagFso);
                // For example an existing "~ HIGHDPIAWARE" yields "~ HIGHDPIAWARE
                // DISABLEDXMAXIMIZEDWINDOWEDMODE", and an empty value yields "~
                // DISABLEDXMAXIMIZEDWINDOWEDMODE".
                return new AjusteValor { Chave = ChaveCompat, Nome = e, Tipo = "String", Alvo = "~ " + string.Join(" ", partes) };
            }).ToList(),
        });

        // Items are returned in a fixed order: priority (when present), GPU, then full screen.
        return lista;
    }

    // ---------------- Comandos de inicialização ----------------

    public static string ArquivoComando(string arquivo, string texto, bool remover)
    {
        // The backup sits beside the target, with a suffix appended to its full name.
        var backup = arquivo + ".zarkbackup";
        // Marks a file that did not exist before the first write, so a later write backs up no
        // content of this method's own.
        var criado = arquivo + ".zarknovo";
        // Removing undoes a write: the marker is always cleared, a backup is restored and then
        // deleted, otherwise the written file itself is deleted.
        if (remover)
        {
            if (File.Exists(criado)) File.Delete(criado);
            // Restoring overwrites whatever text is current with the saved original.
            if (File.Exists(backup)) { File.Copy(backup, arquivo, true); File.Delete(backup); return "restaurado"; }
            if (File.Exists(arquivo)) { File.Delete(arquivo); return "removido"; }
            // "nada" means there was neither a backup nor a file to act on.
            return "nada";
        }
        // The backup is taken only when none exists yet and the file was not created here. Writing
        // again many times therefore keeps the first original, not a version written by this method.
        if (!File.Exists(arquivo)) { if (!File.Exists(backup)) File.WriteAllText(criado, ""); }
        else if (!File.Exists(backup) && !File.Exists(criado)) File.Copy(arquivo, backup);
        // Written as UTF-8 without a byte order mark; a null text gives an empty file.
        File.WriteAllText(arquivo, texto ?? "", new UTF8Encoding(false));
        // On a write the target path is returned, while removals return one of three status words.
        return arquivo;
    }

    /// <summary>configs do cs2_video.txt da(s) conta(s) Steam presentes nesta máquina.</summary>
    public static List<string> ArquivosVideoCs2()
    {
        // Returns an empty list, never null, when Steam or its userdata folder is missing or any
        // error occurs.
        var arquivos = new List<string>();
        try
        {
            var steam = PastaSteam();
            if (steam is null) return arquivos;
            var userdata = Path.Combine(steam, "userdata");
            if (!Directory.Exists(userdata)) return arquivos;
            // Each subfolder of userdata is treated as one account and checked for the file at a
            // fixed relative path.
            foreach (var conta in Directory.GetDirectories(userdata))
            {
                var a = Path.Combine(conta, @"730\local\cfg\cs2_video.txt");
                if (File.Exists(a)) arquivos.Add(a);
            }
        }
        catch { }
        // Only files that exist are listed, so accounts without the file are skipped.
        return arquivos;
    }
}
