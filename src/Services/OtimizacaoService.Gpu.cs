using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using BelvaTia.Models;

namespace BelvaTia.Services;

public static partial class OtimizacaoService
{
    // ---------------- GPU ao vivo (nvidia-smi) ----------------

    // A ordem dos campos é a ordem das colunas que LerCsvGpu lê.
    const string CamposGpu = "utilization.gpu,temperature.gpu,fan.speed,clocks.gr,clocks.max.gr,clocks.mem,clocks.max.mem," +
                             "power.draw,power.limit,memory.used,memory.total,pstate," +
                             "pcie.link.gen.current,pcie.link.width.current,pcie.link.gen.max,pcie.link.width.max";

    static readonly Lazy<string?> _nvidiaSmi = new(() =>
    {
        // Vem com o driver: no PATH, em System32 (drivers DCH) ou na pasta NVSMI dos drivers antigos.
        var nome = OperatingSystem.IsWindows() ? "nvidia-smi.exe" : "nvidia-smi";
        var pastas = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
        pastas.Add(Environment.SystemDirectory);
        pastas.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI"));
        return pastas.Where(p => p.Length > 0).Select(p => Path.Combine(p, nome)).FirstOrDefault(File.Exists);
    });

    public static bool TemNvidiaSmi => _nvidiaSmi.Value != null;

    static readonly object _travaGpu = new();
    static Process? _monitorGpu;
    static volatile string? _linhaGpu;

    /// <summary>
    /// Última leitura da GPU 0. O nvidia-smi fica rodando em modo contínuo (uma linha por segundo),
    /// em vez de abrir um processo a cada leitura; <see cref="PararMonitorGpu"/> o encerra.
    /// </summary>
    public static GpuAoVivo LerGpuAoVivo()
    {
        var smi = _nvidiaSmi.Value;
        if (smi == null) return new GpuAoVivo();
        Process? p;
        lock (_travaGpu)
        {
            // Saiu (sem placa, driver com erro): abre de novo na próxima leitura.
            if (_monitorGpu == null || _monitorGpu.HasExited)
            {
                PararMonitorGpu();
                var novo = new Process
                {
                    StartInfo = new ProcessStartInfo(smi, $"--query-gpu={CamposGpu} --format=csv,noheader,nounits -i 0 -lms 1000")
                    { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }
                };
                novo.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _linhaGpu = e.Data; };
                novo.Start();
                novo.BeginOutputReadLine();
                _monitorGpu = novo;
            }
            p = _monitorGpu;
        }
        // A primeira linha demora um pouco (o nvidia-smi inicializa o driver).
        for (int i = 0; i < 30 && _linhaGpu == null && !p.HasExited; i++) Thread.Sleep(100);
        return LerCsvGpu(_linhaGpu);
    }

    /// <summary>Uma linha do CSV (sem cabeçalho nem unidades). "[N/A]"/"[Not Supported]" viram null.</summary>
    static GpuAoVivo LerCsvGpu(string? linha)
    {
        var c = (linha ?? "").Split(',').Select(s => s.Trim()).ToArray();
        // Mensagem de erro do nvidia-smi (ou nada) no lugar da leitura.
        if (c.Length < 16) return new GpuAoVivo();
        double? N(int i) => double.TryParse(c[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        string Link(int gen, int largura) => N(gen) is { } g && N(largura) is { } l ? $"Gen{g} x{l}" : "";
        return new GpuAoVivo
        {
            Ok = true,
            Uso = N(0), Temp = N(1), Fan = N(2),
            Clock = N(3), ClockMax = N(4), Mem = N(5), MemMax = N(6),
            Energia = N(7), EnergiaMax = N(8),
            VramUsada = N(9), VramTotal = N(10),        // MiB
            Pstate = c[11].StartsWith('[') ? "" : c[11],
            Pcie = Link(12, 13), PcieMax = Link(14, 15),
        };
    }

    /// <summary>Encerra o nvidia-smi contínuo (saída do app).</summary>
    public static void PararMonitorGpu()
    {
        lock (_travaGpu)
        {
            if (_monitorGpu == null) return;
            try { if (!_monitorGpu.HasExited) _monitorGpu.Kill(true); } catch { }
            _monitorGpu.Dispose();
            _monitorGpu = null;
            _linhaGpu = null;
        }
    }

    // ---------------- Perfis do driver NVIDIA (NVAPI DRS) ----------------

    /// <summary>Uma configuração do driver (Id do NvApiDriverSettings.h) com o valor recomendado e os rótulos dos valores.</summary>
    public class NvConfig
    {
        public uint Id { get; init; }
        public string Nome { get; init; } = "";
        public string Descricao { get; init; } = "";
        public string Impacto { get; init; } = "MÉDIO";
        /// <summary>Texto mostrado quando o perfil não define valor (o padrão do driver).</summary>
        public string Padrao { get; init; } = "";
        public uint Recomendado { get; init; }
        public Dictionary<uint, string> Rotulos { get; init; } = new();
    }

    public static bool TemNvApi => _temNvApi.Value;
    static readonly Lazy<bool> _temNvApi = new(() =>
    {
        if (!NativeLibrary.TryLoad("nvapi64.dll", out var h)) return false;
        NativeLibrary.Free(h);
        return true;
    });

    public static readonly List<NvConfig> NvCatalogo = new()
    {
        new() { Id = 0x007BA09E, Nome = "Quadros pré-renderizados (baixa latência)", Impacto = "ALTO",
            Descricao = "Quantos quadros a CPU pode preparar à frente da GPU. Com 1, o quadro mostrado fica mais próximo do seu comando (menos atraso de entrada).",
            Padrao = "Controlado pelo aplicativo", Recomendado = 1,
            Rotulos = new() { [0] = "Controlado pelo aplicativo", [1] = "1 quadro", [2] = "2 quadros", [3] = "3 quadros", [4] = "4 quadros" } },
        new() { Id = 0x1057EB71, Nome = "Modo de gerenciamento de energia", Impacto = "ALTO",
            Descricao = "Mantém a placa nos clocks altos durante o jogo, sem quedas de frequência entre cenas leves e pesadas.",
            Padrao = "Ideal (padrão do driver)", Recomendado = 1,
            Rotulos = new() { [0] = "Adaptável", [1] = "Preferir desempenho máximo", [2] = "Controlado pelo driver", [3] = "Desempenho consistente", [4] = "Preferir consumo mínimo", [5] = "Ideal" } },
        new() { Id = 0x00A879CF, Nome = "Sincronização vertical", Impacto = "MÉDIO",
            Descricao = "Desligada, a placa não espera o monitor para mostrar o quadro: mais FPS e menos atraso, com possível 'rasgo' na imagem.",
            Padrao = "Controlada pelo aplicativo", Recomendado = 0x08416747,
            Rotulos = new() { [0x60925292] = "Controlada pelo aplicativo", [0x08416747] = "Desligada", [0x47814940] = "Ligada", [0x18888888] = "Rápida" } },
        new() { Id = 0x00CE2691, Nome = "Filtragem de textura: qualidade", Impacto = "MÉDIO",
            Descricao = "Troca um pouco da nitidez das texturas por velocidade na filtragem.",
            Padrao = "Qualidade", Recomendado = 0x14,
            Rotulos = new() { [0xFFFFFFF6] = "Alta qualidade", [0x00] = "Qualidade", [0x0A] = "Desempenho", [0x14] = "Alto desempenho" } },
        new() { Id = 0x00E73211, Nome = "Filtragem de textura: otimização de amostras anisotrópicas", Impacto = "BAIXO",
            Descricao = "Usa menos amostras na filtragem anisotrópica, aliviando a placa com perda visual pequena.",
            Padrao = "Desligada", Recomendado = 1,
            Rotulos = new() { [0] = "Desligada", [1] = "Ligada" } },
        new() { Id = 0x198FFC0B, Nome = "Cache de shaders", Impacto = "BAIXO",
            Descricao = "Guarda no disco os shaders já compilados, evitando travadinhas quando o jogo os usa de novo.",
            Padrao = "Ligado", Recomendado = 1,
            Rotulos = new() { [0] = "Desligado", [1] = "Ligado" } },
    };

    public static string NvRotulo(NvConfig c, uint valor) =>
        c.Rotulos.TryGetValue(valor, out var r) ? r : "0x" + valor.ToString("X8");

    /// <summary>Lê no perfil (global ou do jogo) as configurações do catálogo, na ordem do catálogo.</summary>
    public static ZTNvResultado NvLer(string alvo, string exe) =>
        ZTNvDrs.Ler(alvo, exe, NvCatalogo.Select(c => c.Id).ToArray());

    // Originais de cada perfil alterado: chave do perfil -> Id -> (existia, valor).
    static readonly string ArquivoNvOriginais = Path.Combine(PreferenciasService.PastaDados, "nvidia_originais.json");
    static readonly object _travaNv = new();

    class NvOriginal { public bool Existia { get; set; } public uint Valor { get; set; } }

    // O global é um só, qualquer que seja o exe; o perfil do jogo é por exe (o Windows ignora maiúsculas).
    static string ChaveNv(string alvo, string exe) => alvo == "global" ? "global" : alvo + "|" + exe.ToLowerInvariant();

    static Dictionary<string, Dictionary<uint, NvOriginal>> LerNvOriginais()
    {
        try { return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<uint, NvOriginal>>>(File.ReadAllText(ArquivoNvOriginais)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Grava os recomendados (elevado). Guarda o primeiro original de cada configuração para desfazer. Nulo = ok; senão o erro.</summary>
    public static async Task<string?> NvAplicarAsync(string alvo, List<NvConfig> configs, string exe)
    {
        var r = await ElevacaoService.ExecutarAsync("nvidia-aplicar", new
        {
            Alvo = alvo, Exe = exe,
            Ids = configs.Select(c => c.Id).ToArray(),
            Valores = configs.Select(c => c.Recomendado).ToArray(),
        });
        if (!r.Ok) return r.Erro ?? "Não foi possível gravar no driver NVIDIA.";
        var lidos = r.Dados?.ToObject<ZTNvResultado>()?.Settings ?? Array.Empty<ZTNvSetting>();
        lock (_travaNv)
        {
            var todos = LerNvOriginais();
            var chave = ChaveNv(alvo, exe);
            if (!todos.TryGetValue(chave, out var orig)) todos[chave] = orig = new();
            // Só o primeiro: reaplicar não pode trocar o original pelo valor que nós mesmos gravamos.
            foreach (var s in lidos)
                orig.TryAdd(s.Id, new NvOriginal { Existia = s.TemValor, Valor = s.Valor });
            ArquivoUtil.GravarSeguro(ArquivoNvOriginais, JsonConvert.SerializeObject(todos, Formatting.Indented));
        }
        return null;
    }

    /// <summary>Devolve ao perfil os originais guardados (elevado) e os esquece. Nulo = ok; senão o erro.</summary>
    public static async Task<string?> NvRestaurarAsync(string alvo, string exe)
    {
        var chave = ChaveNv(alvo, exe);
        Dictionary<uint, NvOriginal>? orig;
        lock (_travaNv) LerNvOriginais().TryGetValue(chave, out orig);
        if (orig == null || orig.Count == 0) return "Nada para restaurar: o SymeBex não alterou este perfil.";
        var r = await ElevacaoService.ExecutarAsync("nvidia-restaurar", new
        {
            Alvo = alvo, Exe = exe,
            Ids = orig.Keys.ToArray(),
            Existia = orig.Values.Select(o => o.Existia).ToArray(),
            Valores = orig.Values.Select(o => o.Valor).ToArray(),
        });
        if (!r.Ok) return r.Erro ?? "Não foi possível restaurar o driver NVIDIA.";
        lock (_travaNv)
        {
            var todos = LerNvOriginais();
            todos.Remove(chave);
            ArquivoUtil.GravarSeguro(ArquivoNvOriginais, JsonConvert.SerializeObject(todos, Formatting.Indented));
        }
        return null;
    }
}
