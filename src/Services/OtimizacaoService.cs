using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelvaTia.Models;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BelvaTia.Tests")]

namespace BelvaTia.Services;

/// <summary>
/// Núcleo das otimizações: ajustes de registro com backup dos valores originais, catálogos do
/// Turbo e da GPU, programas em segundo plano e formatação de tamanhos.
/// </summary>
public static partial class OtimizacaoService
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // ===================== formatação =====================

    /// <summary>Bytes em texto curto: "512 B", "340 KB", "12 MB", "1,5 GB".</summary>
    public static string FormatBytes(double bytes)
    {
        string[] unidades = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        while (Math.Abs(bytes) >= 1024 && i < unidades.Length - 1) { bytes /= 1024; i++; }
        // Só GB e TB ganham casa decimal; abaixo disso o inteiro já diz o bastante.
        return bytes.ToString(i >= 3 ? "N1" : "N0", PtBr) + " " + unidades[i];
    }

    /// <summary>Memória em MB: "350 MB" abaixo de 1 GB, "1,2 GB" a partir dele.</summary>
    public static string FormatMemoria(double mb) => FormatBytes(mb * 1024 * 1024);

    // ===================== ajustes de registro =====================

    public static readonly Dictionary<string, string> TxtStatus = new()
    {
        ["Aplicado"] = "APLICADO",
        ["NaoAplicado"] = "NÃO APLICADO",
        ["Pendente"] = "PENDENTE",
        ["Indisponivel"] = "INDISPONÍVEL",
    };

    /// <summary>Fundo do selo de status.</summary>
    public static readonly Dictionary<string, string> CorStatus = new()
    {
        ["Aplicado"] = "#1F7A3A",
        ["NaoAplicado"] = "#3A414B",
        ["Pendente"] = "#8A6A12",
        ["Indisponivel"] = "#5C2A2D",
    };

    /// <summary>Fundo do selo de impacto.</summary>
    public static readonly Dictionary<string, string> CorImpacto = new()
    {
        ["ALTO"] = "#A8323A",
        ["MÉDIO"] = "#8A6A12",
        ["BAIXO"] = "#3A414B",
    };

    public class ResultadoAjuste
    {
        public string Id { get; set; } = "";
        public string Titulo { get; set; } = "";
        public bool Ok { get; set; }
        public string Erro { get; set; } = "";
        public bool Reinicio { get; set; }
    }

    /// <summary>Uma escrita no registro. Apagar remove o valor; senão grava Valor com o tipo Tipo
    /// (nome de RegistryValueKind: "DWord", "String", ...).</summary>
    public class RegOp
    {
        public string Chave { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "DWord";
        public object? Valor { get; set; }
        public bool Apagar { get; set; }
    }

    public class BackupAjuste
    {
        public string Id { get; set; } = "";
        public string Titulo { get; set; } = "";
    }

    /// <summary>Ajuste aplicado por este programa: as operações que devolvem os valores originais.</summary>
    internal class ItemBackup : BackupAjuste
    {
        public string Escopo { get; set; } = "Usuario";
        public DateTime Quando { get; set; }
        public List<RegOp> Originais { get; set; } = new();
    }

    private static readonly string ArqBackup = Path.Combine(PreferenciasService.PastaDados, "ajustes_backup.json");
    private static readonly SemaphoreSlim _travaAjustes = new(1, 1);

    private static Dictionary<string, ItemBackup> LerBackup()
    {
        try
        {
            return File.Exists(ArqBackup)
                ? JsonConvert.DeserializeObject<Dictionary<string, ItemBackup>>(File.ReadAllText(ArqBackup)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    private static void SalvarBackup(Dictionary<string, ItemBackup> b) =>
        ArquivoUtil.GravarSeguro(ArqBackup, JsonConvert.SerializeObject(b, Formatting.Indented));

    /// <summary>"HKLM:\caminho" ou "HKCU:\caminho" → raiz e subchave.</summary>
    private static (RegistryKey Raiz, string Sub) Abrir(string chave)
    {
        var i = chave.IndexOf(":\\", StringComparison.Ordinal);
        var raiz = i < 0 ? "" : chave[..i].ToUpperInvariant();
        var sub = i < 0 ? chave : chave[(i + 2)..];
        return raiz switch
        {
            "HKLM" => (Registry.LocalMachine, sub),
            "HKCU" => (Registry.CurrentUser, sub),
            _ => throw new ArgumentException("Chave de registro inválida: " + chave),
        };
    }

    /// <summary>Lê o valor como está gravado; lança se a chave não puder ser lida.</summary>
    private static (bool Existe, object? Valor, RegistryValueKind Tipo) Ler(string chave, string nome)
    {
        var (raiz, sub) = Abrir(chave);
        using var k = raiz.OpenSubKey(sub, false);
        var v = k?.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return v == null ? (false, null, RegistryValueKind.Unknown) : (true, v, k!.GetValueKind(nome));
    }

    /// <summary>Valor atual; ausente ou ilegível = (false, null).</summary>
    public static (bool Existe, object? Valor) LerValor(string chave, string nome)
    {
        try { var (e, v, _) = Ler(chave, nome); return (e, v); }
        catch { return (false, null); }
    }

    /// <summary>Compara o valor lido com o pedido. DWord compara os 32 bits (0xFFFFFFFF = -1).</summary>
    private static bool Igual(object? atual, string tipo, object? alvo)
    {
        if (atual == null || alvo == null) return atual == alvo;
        try
        {
            return tipo switch
            {
                "DWord" => unchecked((uint)Convert.ToInt64(atual)) == unchecked((uint)Convert.ToInt64(alvo)),
                "QWord" => Convert.ToInt64(atual) == Convert.ToInt64(alvo),
                _ => string.Equals(Convert.ToString(atual, CultureInfo.InvariantCulture),
                                   Convert.ToString(alvo, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase),
            };
        }
        catch { return false; }
    }

    /// <summary>O valor lido já está no alvo? Um valor ausente conta como o seu Padrao.</summary>
    internal static bool NoAlvo(AjusteValor v, bool existe, object? valor) => Igual(existe ? valor : v.Padrao, v.Tipo, v.Alvo);

    private static DateTime UltimoBoot => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Estado do ajuste no PC. Um valor ausente conta como o seu Padrao. Aplicado depois do último
    /// boot e com Reinicio = "Pendente". Nunca lança: o que não dá para ler vira "Indisponivel".
    /// </summary>
    public static (string Codigo, string Detalhe) Status(AjusteDef def)
    {
        try
        {
            if (def.Valores.Count == 0) return ("Indisponivel", "Nada para verificar neste PC.");
            foreach (var v in def.Valores)
            {
                var (existe, valor, _) = Ler(v.Chave, v.Nome);
                if (!NoAlvo(v, existe, valor)) return ("NaoAplicado", "");
            }
            if (def.Reinicio && LerBackup().TryGetValue(def.Id, out var b) && b.Quando > UltimoBoot)
                return ("Pendente", "Reinicie o PC para valer.");
            return ("Aplicado", "");
        }
        catch (Exception ex) { return ("Indisponivel", "Não deu para ler a configuração: " + ex.Message); }
    }

    /// <summary>Operação que devolve o valor ao estado atual (apaga se ele não existe).</summary>
    private static RegOp LerOriginal(AjusteValor v)
    {
        var (existe, valor, tipo) = Ler(v.Chave, v.Nome);
        return existe
            ? new RegOp { Chave = v.Chave, Nome = v.Nome, Tipo = tipo.ToString(), Valor = valor }
            : new RegOp { Chave = v.Chave, Nome = v.Nome, Tipo = v.Tipo, Apagar = true };
    }

    private static bool Mesmo(RegOp o, AjusteValor v) =>
        o.Chave.Equals(v.Chave, StringComparison.OrdinalIgnoreCase) && o.Nome.Equals(v.Nome, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Guarda o original de cada valor do ajuste que ainda não está no backup. Vale o primeiro
    /// original: um valor já guardado (por este ou por outro ajuste) não é lido de novo, senão
    /// reaplicar guardaria o próprio valor do ajuste. Devolve true se o ajuste entrou agora.
    /// </summary>
    internal static bool GuardarOriginais(Dictionary<string, ItemBackup> backup, AjusteDef def, Func<AjusteValor, RegOp> ler)
    {
        bool novo = !backup.TryGetValue(def.Id, out var item);
        var originais = item?.Originais.ToList() ?? new List<RegOp>();
        foreach (var v in def.Valores)
        {
            if (originais.Any(o => Mesmo(o, v))) continue;
            originais.Add(backup.Values.SelectMany(i => i.Originais).FirstOrDefault(o => Mesmo(o, v)) ?? ler(v));
        }
        // Só entra no backup depois de ler todos: uma leitura que falha não deixa item pela metade.
        if (item == null) backup[def.Id] = new ItemBackup { Id = def.Id, Titulo = def.Titulo, Escopo = def.Escopo, Originais = originais };
        else item.Originais = originais;
        return novo;
    }

    /// <summary>Verdadeiro se todos os valores ainda estão como os originais (nada foi gravado).</summary>
    private static bool NadaMudou(ItemBackup item)
    {
        try
        {
            return item.Originais.All(o =>
            {
                var (existe, valor, _) = Ler(o.Chave, o.Nome);
                return o.Apagar ? !existe : existe && Igual(valor, o.Tipo, o.Valor);
            });
        }
        catch { return false; }
    }

    internal static object Converter(RegOp op, RegistryValueKind tipo) => tipo switch
    {
        // Um DWord acima de int.MaxValue (0xFFFFFFFF) vai como os mesmos 32 bits.
        RegistryValueKind.DWord => unchecked((int)Convert.ToInt64(op.Valor)),
        RegistryValueKind.QWord => Convert.ToInt64(op.Valor),
        RegistryValueKind.MultiString => op.Valor is JArray a ? a.ToObject<string[]>()! : (string[])op.Valor!,
        // byte[] volta do JSON do backup como texto base64.
        RegistryValueKind.Binary => op.Valor is string s ? Convert.FromBase64String(s) : (byte[])op.Valor!,
        _ => Convert.ToString(op.Valor, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>Grava as operações (lado elevado para as de HKLM). Tenta todas e lança no fim com
    /// as que falharam.</summary>
    public static void AplicarRegOps(List<RegOp> ops)
    {
        var erros = new List<string>();
        foreach (var op in ops)
        {
            try
            {
                var (raiz, sub) = Abrir(op.Chave);
                using var k = raiz.CreateSubKey(sub, true);
                if (op.Apagar) { k.DeleteValue(op.Nome, false); continue; }
                var tipo = Enum.TryParse<RegistryValueKind>(op.Tipo, true, out var t) ? t : RegistryValueKind.String;
                k.SetValue(op.Nome, Converter(op, tipo), tipo);
            }
            catch (Exception ex) { erros.Add(op.Nome + ": " + ex.Message); }
        }
        if (erros.Count > 0) throw new InvalidOperationException(string.Join("; ", erros));
    }

    /// <summary>
    /// Aplica os ajustes. Os originais vão para o backup antes de qualquer gravação; os de
    /// administrador vão primeiro, num único pedido elevado (um UAC só, com o ponto de
    /// restauração antes de tudo), e depois os de usuário são gravados aqui.
    /// </summary>
    public static async Task<List<ResultadoAjuste>> AplicarAsync(List<AjusteDef> defs)
    {
        await _travaAjustes.WaitAsync();
        try
        {
            var backup = LerBackup();
            var fila = new List<(AjusteDef Def, ResultadoAjuste R, bool Novo)>();
            var res = new List<ResultadoAjuste>();
            foreach (var d in defs)
            {
                var r = new ResultadoAjuste { Id = d.Id, Titulo = d.Titulo, Reinicio = d.Reinicio };
                res.Add(r);
                try
                {
                    if (d.Valores.Count == 0) throw new InvalidOperationException("Nada para aplicar neste PC.");
                    fila.Add((d, r, GuardarOriginais(backup, d, LerOriginal)));
                }
                catch (Exception ex) { r.Erro = ex.Message; }
            }
            if (fila.Count == 0) return res;
            SalvarBackup(backup);

            static List<RegOp> Ops(AjusteDef d) => d.Valores
                .Select(v => new RegOp { Chave = v.Chave, Nome = v.Nome, Tipo = v.Tipo, Valor = v.Alvo }).ToList();

            var admin = fila.Where(f => f.Def.Escopo == "Admin").ToList();
            if (admin.Count > 0)
            {
                var resp = await ElevacaoService.ExecutarAsync("registro", new
                {
                    Operacoes = admin.SelectMany(f => Ops(f.Def)).ToList(),
                    PontoRestauracao = PreferenciasService.Atual().PontoRestauracao ? "BelvaTia: antes dos ajustes" : "",
                });
                foreach (var f in admin)
                {
                    f.R.Ok = resp.Ok;
                    f.R.Erro = resp.Ok ? "" : resp.Erro ?? "Falha ao gravar como administrador.";
                }
            }
            foreach (var f in fila.Where(f => f.Def.Escopo != "Admin"))
            {
                try { AplicarRegOps(Ops(f.Def)); f.R.Ok = true; }
                catch (Exception ex) { f.R.Erro = ex.Message; }
            }

            foreach (var f in fila)
            {
                if (!backup.TryGetValue(f.Def.Id, out var item)) continue;
                if (f.R.Ok) item.Quando = DateTime.UtcNow;
                // Ajuste novo que falhou sem gravar nada não fica no backup (não há o que desfazer).
                else if (f.Novo && NadaMudou(item)) backup.Remove(f.Def.Id);
            }
            SalvarBackup(backup);
            return res;
        }
        finally { _travaAjustes.Release(); }
    }

    /// <summary>
    /// Devolve os valores originais guardados no backup (apagando os que não existiam) e tira
    /// os ajustes desfeitos do backup.
    /// </summary>
    public static async Task<List<ResultadoAjuste>> DesfazerAsync(List<string> ids)
    {
        await _travaAjustes.WaitAsync();
        try
        {
            var backup = LerBackup();
            var res = new List<ResultadoAjuste>();
            var admin = new List<(ItemBackup Item, ResultadoAjuste R)>();
            foreach (var id in ids)
            {
                if (!backup.TryGetValue(id, out var item))
                {
                    res.Add(new ResultadoAjuste { Id = id, Titulo = id, Erro = "não há valor original guardado para este ajuste" });
                    continue;
                }
                var r = new ResultadoAjuste { Id = id, Titulo = item.Titulo };
                res.Add(r);
                if (item.Escopo == "Admin") { admin.Add((item, r)); continue; }
                try { AplicarRegOps(item.Originais); r.Ok = true; backup.Remove(id); }
                catch (Exception ex) { r.Erro = ex.Message; }
            }
            if (admin.Count > 0)
            {
                var resp = await ElevacaoService.ExecutarAsync("registro", new
                {
                    Operacoes = admin.SelectMany(a => a.Item.Originais).ToList(),
                    PontoRestauracao = "",
                });
                foreach (var (item, r) in admin)
                {
                    r.Ok = resp.Ok;
                    if (resp.Ok) backup.Remove(item.Id);
                    else r.Erro = resp.Erro ?? "Falha ao gravar como administrador.";
                }
            }
            if (res.Any(r => r.Ok)) SalvarBackup(backup);
            return res;
        }
        finally { _travaAjustes.Release(); }
    }

    /// <summary>Ajustes que o backup ainda guarda (aplicados por este programa e não desfeitos).</summary>
    public static List<BackupAjuste> TurboPendentesNoBackup() =>
        LerBackup().Values.Select(i => new BackupAjuste { Id = i.Id, Titulo = i.Titulo }).ToList();

    // ===================== catálogos =====================

    private const string Multimidia = @"HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    private static AjusteValor V(string chave, string nome, object alvo, object? padrao = null, string tipo = "DWord")
        => new() { Chave = chave, Nome = nome, Tipo = tipo, Alvo = alvo, Padrao = padrao };

    /// <summary>
    /// Ajustes do Windows para jogos (aba Sistema do Turbo), com a recomendação ajustada ao
    /// hardware: em notebook o limite de energia dos programas em segundo plano fica.
    /// </summary>
    public static async Task<List<AjusteDef>> ObterAjustesTurboAsync()
    {
        bool notebook = await Task.Run(() =>
        {
            var b = WmiUtil.Consultar("SELECT BatteryStatus FROM Win32_Battery");
            WmiUtil.Liberar(b);
            return b.Count > 0;
        });
        return new List<AjusteDef>
        {
            new()
            {
                Id = "turbo_sys_modo_jogo",
                Recomendado = true,
                Impacto = "MÉDIO",
                Titulo = "Ativar o Modo de Jogo do Windows",
                Descricao = "Com o jogo aberto, o Windows dá prioridade a ele e segura a instalação de " +
                            "atualizações e as notificações de reinício.",
                Valores = { V(@"HKCU:\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 1) },
            },
            new()
            {
                Id = "turbo_sys_gamedvr",
                Recomendado = true,
                Impacto = "ALTO",
                Titulo = "Desligar a gravação em segundo plano do Xbox Game Bar",
                Descricao = "A captura em segundo plano grava o jogo o tempo todo para guardar os últimos " +
                            "minutos, usando GPU e disco. Desligada, esse trabalho para; a Game Bar continua " +
                            "funcionando.",
                Valores =
                {
                    V(@"HKCU:\System\GameConfigStore", "GameDVR_Enabled", 0),
                    V(@"HKCU:\Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0),
                },
            },
            new()
            {
                Id = "turbo_sys_responsividade",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = true,
                Impacto = "MÉDIO",
                Titulo = "Menos CPU reservada para tarefas de fundo",
                Descricao = "O agendador multimídia do Windows reserva 20% da CPU para tarefas de baixa " +
                            "prioridade (SystemResponsiveness). Em 10%, sobra mais processador para o jogo.",
                Valores = { V(Multimidia, "SystemResponsiveness", 10, 20) },
            },
            new()
            {
                Id = "turbo_sys_mmcss_jogos",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = true,
                Impacto = "MÉDIO",
                Titulo = "Prioridade alta para jogos no agendador multimídia",
                Descricao = "Sobe a prioridade de CPU e de disco da tarefa \"Games\" do agendador " +
                            "multimídia (MMCSS), usada pelos jogos que se registram nela; a de GPU fica no padrão (8).",
                Valores =
                {
                    V(Multimidia + @"\Tasks\Games", "GPU Priority", 8),
                    V(Multimidia + @"\Tasks\Games", "Priority", 6),
                    V(Multimidia + @"\Tasks\Games", "Scheduling Category", "High", null, "String"),
                    V(Multimidia + @"\Tasks\Games", "SFIO Priority", "High", null, "String"),
                },
            },
            new()
            {
                Id = "turbo_sys_power_throttling",
                Escopo = "Admin",
                Reinicio = true,
                Recomendado = !notebook,
                Impacto = "MÉDIO",
                Titulo = "Desligar o Power Throttling",
                Descricao = "O Windows reduz a velocidade de programas em segundo plano para economizar " +
                            "energia. Desligado, nada é freado. Em notebook gasta mais bateria, por isso lá " +
                            "vem desmarcado.",
                Valores = { V(@"HKLM:\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1) },
            },
            new()
            {
                Id = "turbo_sys_mouse",
                Reinicio = true,
                Recomendado = false,
                Impacto = "BAIXO",
                Titulo = "Desligar a aceleração do mouse",
                Descricao = "Desmarca \"Aumentar a precisão do ponteiro\": o cursor anda sempre a mesma " +
                            "distância para o mesmo movimento, o que ajuda na mira. Muda a sensação do mouse, " +
                            "por isso vem desmarcado. Vale depois de sair e entrar de novo no Windows.",
                Valores =
                {
                    V(@"HKCU:\Control Panel\Mouse", "MouseSpeed", "0", "1", "String"),
                    V(@"HKCU:\Control Panel\Mouse", "MouseThreshold1", "0", "6", "String"),
                    V(@"HKCU:\Control Panel\Mouse", "MouseThreshold2", "0", "10", "String"),
                },
            },
        };
    }

    /// <summary>Ajustes de GPU do Windows (aba Placa de vídeo).</summary>
    public static List<AjusteDef> CatalogoGpuWindows() => new()
    {
        new()
        {
            Id = "gpu_win_hags",
            Escopo = "Admin",
            Reinicio = true,
            Recomendado = true,
            Impacto = "MÉDIO",
            Titulo = "Agendamento de GPU acelerado por hardware",
            Descricao = "A própria placa de vídeo organiza a fila de trabalho, tirando essa tarefa da CPU " +
                        "e reduzindo a latência. Precisa de placa e driver compatíveis (WDDM 2.7, " +
                        "Windows 10 2004 ou mais novo).",
            Valores = { V(@"HKLM:\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1) },
        },
        new()
        {
            Id = "gpu_win_janela",
            Recomendado = true,
            Impacto = "BAIXO",
            Titulo = "Otimizações para jogos em janela",
            Descricao = "No Windows 11, jogos DirectX 10/11 em janela ou sem borda passam a usar o modo de " +
                        "apresentação moderno (flip), com menos latência. Vale na próxima vez que o jogo abrir.",
            Valores = { V(ChaveDirectX, "DirectXUserGlobalSettings",
                          ComSwapEffectUpgrade(Convert.ToString(LerValor(ChaveDirectX, "DirectXUserGlobalSettings").Valor)), null, "String") },
        },
    };

    private const string ChaveDirectX = @"HKCU:\Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>
    /// DirectXUserGlobalSettings guarda várias opções "nome=valor;". Liga SwapEffectUpgradeEnable
    /// (no lugar, se já existe) sem perder as outras: "VRROptimizeEnable=0;" vira
    /// "VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;".
    /// </summary>
    internal static string ComSwapEffectUpgrade(string? atual)
    {
        var partes = (atual ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        var i = partes.FindIndex(p => p.Trim().StartsWith("SwapEffectUpgradeEnable=", StringComparison.OrdinalIgnoreCase));
        if (i >= 0) partes[i] = "SwapEffectUpgradeEnable=1"; else partes.Add("SwapEffectUpgradeEnable=1");
        return string.Join(";", partes) + ";";
    }

    // ===================== programas em segundo plano =====================

    /// <summary>Drivers de vídeo/áudio e anti-cheat: fechar quebra a imagem, o som ou o jogo.</summary>
    private static readonly string[] PrefixosProtegidos =
    {
        "NVIDIA", "nvcontainer", "NVDisplay", "amdow", "AMDRS", "Radeon", "atiecl", "igfx", "RtkAud",
        "Realtek", "vgc", "vgtray", "EasyAntiCheat", "BEService", "FACEIT", "SecurityHealthSystray",
    };

    /// <summary>Categoria pelo nome do processo; launchers e voz ficam abertos no perfil Jogos.</summary>
    private static readonly Dictionary<string, string> Categorias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["steam"] = "Launcher de jogos", ["steamwebhelper"] = "Launcher de jogos",
        ["EpicGamesLauncher"] = "Launcher de jogos", ["EpicWebHelper"] = "Launcher de jogos",
        ["Battle.net"] = "Launcher de jogos", ["EADesktop"] = "Launcher de jogos",
        ["RiotClientServices"] = "Launcher de jogos", ["upc"] = "Launcher de jogos", ["GalaxyClient"] = "Launcher de jogos",
        ["Discord"] = "Chat e voz", ["Teams"] = "Chat e voz", ["ms-teams"] = "Chat e voz", ["Slack"] = "Chat e voz",
        ["WhatsApp"] = "Chat e voz", ["Telegram"] = "Chat e voz", ["ts3client_win64"] = "Chat e voz",
        ["OneDrive"] = "Nuvem", ["Dropbox"] = "Nuvem", ["GoogleDriveFS"] = "Nuvem",
    };

    /// <summary>Abaixo disso o programa não pesa o bastante para valer fechar.</summary>
    private const double MinimoMB = 25;

    /// <summary>
    /// Programas do usuário rodando sem janela que dá para fechar (a categoria "Segundo plano" do
    /// ProcessosService), com a memória somada. Nunca processos do Windows ou de outra conta (serviços), drivers e anti-cheat,
    /// nem este programa (qualquer cópia). Vem marcado para encerrar o que o usuário não mandou
    /// manter; no perfil Jogos, launchers e voz ficam desmarcados.
    /// </summary>
    public static BpAnalise GetCandidatos(string perfil)
    {
        var manter = new HashSet<string>(GetManter(perfil), StringComparer.OrdinalIgnoreCase);
        string eu;
        using (var p = Process.GetCurrentProcess()) eu = p.ProcessName;
        var grupos = ProcessosService.Snapshot(0)
            .Where(g => !g.Pids.Contains(Environment.ProcessId) && !g.Nome.Equals(eu, StringComparison.OrdinalIgnoreCase))
            .ToList();
        bool Protegido(ProcessosService.Grupo g) => g.Seguranca != "Seguro" ||
            PrefixosProtegidos.Any(x => g.Nome.StartsWith(x, StringComparison.OrdinalIgnoreCase));

        var an = new BpAnalise { Total = grupos.Sum(g => g.Instancias), Protegidos = grupos.Where(Protegido).Sum(g => g.Instancias) };
        an.Itens = grupos
            .Where(g => g.Categoria == "Segundo plano" && !Protegido(g) && g.MemMB >= MinimoMB)
            .OrderByDescending(g => g.MemMB)
            .Select(g =>
            {
                var cat = Categorias.TryGetValue(g.Nome, out var c) ? c
                    : g.Nome.Contains("update", StringComparison.OrdinalIgnoreCase) ? "Atualizador" : "Segundo plano";
                return new BpLinha
                {
                    Nome = g.Nome,
                    Descricao = g.Titulo,
                    Categoria = cat,
                    MemoriaMB = g.MemMB,
                    MemoriaTexto = FormatMemoria(g.MemMB),
                    Pids = g.Pids.ToList(),
                    Caminho = g.Caminho,
                    Encerrar = !manter.Contains(g.Nome) &&
                               !(perfil == "Jogos" && cat is "Launcher de jogos" or "Chat e voz"),
                };
            })
            .ToList();
        return an;
    }

    private static readonly string ArqManter = Path.Combine(PreferenciasService.PastaDados, "bp_manter.json");

    private static Dictionary<string, List<string>> LerManter()
    {
        try
        {
            return File.Exists(ArqManter)
                ? JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(ArqManter)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Programas que o usuário mandou manter abertos neste perfil.</summary>
    public static List<string> GetManter(string perfil) =>
        LerManter().TryGetValue(perfil, out var l) ? l : new List<string>();

    public static void SetManter(string perfil, IEnumerable<string> nomes)
    {
        var tudo = LerManter();
        tudo[perfil] = nomes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Falhar ao lembrar a escolha não impede o encerramento.
        try { ArquivoUtil.GravarSeguro(ArqManter, JsonConvert.SerializeObject(tudo, Formatting.Indented)); } catch { }
    }

    /// <summary>
    /// Encerra os processos de cada linha. Devolve os programas encerrados, os MB que eles
    /// usavam, os que não fecharam e o que reabrir depois.
    /// </summary>
    public static (int Encerrado, double Liberado, List<string> Falharam, List<BpHistoricoItem> Parou) Encerrar(List<BpLinha> itens)
    {
        int encerrado = 0;
        double liberado = 0;
        var falharam = new List<string>();
        var parou = new List<BpHistoricoItem>();
        foreach (var l in itens)
        {
            var (n, falhas) = ProcessosService.Finalizar(l.Pids);
            if (falhas.Count > 0) falharam.Add(l.Descricao);
            else if (n > 0)
            {
                encerrado++;
                liberado += l.MemoriaMB;
                if (l.Caminho.Length > 0) parou.Add(new BpHistoricoItem { Nome = l.Nome, Caminho = l.Caminho });
            }
        }
        return (encerrado, liberado, falharam, parou);
    }

    /// <summary>Reabre os programas encerrados (uma vez cada caminho). Devolve quantos abriram.</summary>
    public static int Reabrir(List<BpHistoricoItem> historico)
    {
        int n = 0;
        foreach (var caminho in historico.Select(h => h.Caminho).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(caminho)) continue;
                using var p = Process.Start(new ProcessStartInfo(caminho)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(caminho) ?? "",
                });
                if (p != null) n++;
            }
            catch { }
        }
        return n;
    }
}
