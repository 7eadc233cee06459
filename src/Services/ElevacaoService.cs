/*
 * Runs actions that need administrator rights, either in this process when the current identity is
 * in the Administrators role, or by relaunching the same executable through the shell "runas"
 * verb. The unelevated side writes a JSON request to a temp file, waits for the child to exit, and
 * then reads a sibling ".resultado" file holding a serialized Resposta. The elevated side
 * (ExecutarArquivo) reads that request, sends it through Processar and writes the result file.
 * Both temp files are removed afterwards, whatever the outcome.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Newtonsoft.Json.Linq;

namespace BelvaTia.Services;

/// <summary>
/// Executa ações que exigem administrador. Se a janela já for administradora, roda na hora;
/// senão relança este próprio executável com a ação e os parâmetros (JSON) pedindo UAC, e lê o
/// resultado escrito num arquivo.
/// </summary>
public static class ElevacaoService
{
    /// <summary>
    /// The elevated child is started with this flag followed by the quoted path of the request
    /// file.
    /// </summary>
    public const string Argumento = "--zt-elevado";

    /// <summary>
    /// Any exception while reading the current identity counts as not being an administrator.
    /// </summary>
    public static bool EhAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Travels in both directions as JSON, so its property names form the contract between the
    /// parent and the elevated child.
    /// </summary>
    public class Resposta
    {
        public bool Ok { get; set; }
        public string? Erro { get; set; }
        public JToken? Dados { get; set; }
    }

    private class Pedido
    {
        public string Acao { get; set; } = "";
        public JToken? Parametros { get; set; }
    }

    /// <summary>Lado não-elevado: executa se já for admin; senão pede UAC e espera o resultado.</summary>
    public static async Task<Resposta> ExecutarAsync(string acao, object parametros)
    {
        // The parameters are converted once, so the same token feeds either the in-process call or
        // the request file.
        var p = JToken.FromObject(parametros);

        // Already elevated: Processar runs on a pool thread with no relaunch and no temp files.
        if (EhAdmin())
            return await Task.Run(() => Processar(acao, p));

        // A GUID-based name gives every call its own request file, so concurrent elevations cannot
        // overwrite each other.
        var arq = Path.Combine(Path.GetTempPath(), $"zt_elev_{Guid.NewGuid():N}.json");
        // ExecutarArquivo derives this same path by appending ".resultado" to the request path it
        // receives.
        var res = arq + ".resultado";
        try
        {
            await File.WriteAllTextAsync(arq,
                Newtonsoft.Json.JsonConvert.SerializeObject(new Pedido { Acao = acao, Parametros = p }));

            // If neither process path is available, the file name is empty and Process.Start
            // throws; the outer catch turns that into a failed Resposta.
            var info = new ProcessStartInfo(
                Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "",
                $"{Argumento} \"{arq}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // UseShellExecute must be true for the "runas" verb to show the UAC prompt.
            try
            {
                using var proc = Process.Start(info);
                // With shell execution, Process.Start can return null when no new process handle
                // is obtained.
                if (proc == null) return new Resposta { Ok = false, Erro = "Não foi possível pedir permissão de administrador." };
                // Waiting for exit ensures the child has finished writing the result file. Its
                // exit code is ignored, because the file carries the outcome.
                await proc.WaitForExitAsync();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The code treats native error 1223 from the shell as the user refusing the UAC
                // prompt.
                return new Resposta { Ok = false, Erro = "Permissão de administrador negada." };
            }

            // The file is missing when the child ended before writing it or when its write failed,
            // since ExecutarArquivo swallows that error.
            if (!File.Exists(res))
                return new Resposta { Ok = false, Erro = "O processo de administrador não respondeu." };

            // A file that deserializes to null, such as the JSON literal null, becomes an
            // invalid-response error.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Resposta>(await File.ReadAllTextAsync(res))
                   ?? new Resposta { Ok = false, Erro = "Resposta inválida do processo de administrador." };
        }
        catch (Exception ex)
        {
            // Failures such as writing the request, reading the result or parsing bad JSON are
            // returned as a failed Resposta, not thrown.
            return new Resposta { Ok = false, Erro = ex.Message };
        }
        finally
        {
            // Each delete is guarded on its own, so a cleanup failure never replaces the answer
            // already chosen.
            try { File.Delete(arq); } catch { }
            try { File.Delete(res); } catch { }
        }
    }

    /// <summary>Lado elevado (`--zt-elevado <arq>`): executa o pedido e grava o resultado ao lado.</summary>
    public static int ExecutarArquivo(string arq)
    {
        // Always assigned, so the result file is written even when reading or parsing the request
        // fails.
        Resposta r;
        try
        {
            // A request that deserializes to null is turned into an exception, which the catch
            // below reports like any other error.
            var pedido = Newtonsoft.Json.JsonConvert.DeserializeObject<Pedido>(File.ReadAllText(arq))
                         ?? throw new InvalidOperationException("Pedido vazio.");
            // Without Parametros an empty object is used, so every field lookup yields null and
            // the per-action defaults apply.
            r = Processar(pedido.Acao, pedido.Parametros ?? new JObject());
        }
        catch (Exception ex)
        {
            r = new Resposta { Ok = false, Erro = ex.Message };
        }

        // A failed write is ignored here; the parent then reports that the administrator process
        // did not respond.
        try { File.WriteAllText(arq + ".resultado", Newtonsoft.Json.JsonConvert.SerializeObject(r)); } catch { }
        return r.Ok ? 0 : 1;
    }

    /// <summary>Lado elevado: despacha cada ação para o seu <c>*Service</c>.</summary>
    private static Resposta Processar(string acao, JToken p)
    {
        try
        {
            // Each case reads its own named fields. Fields accessed with ! throw when absent, and
            // that lands in the catch as a failed Resposta.
            switch (acao)
            {
                case "registro":
                    // The restore point is attempted before the registry operations, and its
                    // failure does not stop them. Whatever Criar returns, or its exception
                    // message, is sent back as Ponto; the value stays an empty string when no
                    // point was requested.
                    var ponto = p["PontoRestauracao"]?.ToString();
                    var pontoErro = "";
                    if (!string.IsNullOrWhiteSpace(ponto))
                    { try { pontoErro = RestauracaoService.Criar(ponto!); } catch (Exception ex) { pontoErro = ex.Message; } }
                    var ops = p["Operacoes"]?.ToObject<List<OtimizacaoService.RegOp>>() ?? new();
                    OtimizacaoService.AplicarRegOps(ops);
                    return new Resposta { Ok = true, Dados = JToken.FromObject(new { Ponto = pontoErro }) };

                case "limpeza-profunda":
                    var lr = LimpezaService.Limpar(p["Ids"]?.ToObject<List<string>>() ?? new());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(lr) };

                case "servico":
                    var ra = ServicosService.Acao(p["Nome"]?.ToString() ?? "", p["Operacao"]?.ToString() ?? "", p["Tipo"]?.ToString());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(ra) };

                case "servico-desfazer":
                    var rd = ServicosService.DesfazerInicio(p["Nome"]?.ToString() ?? "");
                    return new Resposta { Ok = true, Dados = JToken.FromObject(rd) };

                case "servico-lote":
                    var rl = ServicosService.Lote(p["Nomes"]?.ToObject<List<string>>() ?? new(), p["Operacao"]?.ToString() ?? "");
                    return new Resposta { Ok = true, Dados = JToken.FromObject(rl) };

                case "rede-dns":
                    // When Automatico is absent it defaults to true, and when Servidores is
                    // missing an empty list is passed.
                    RedeOtimizacaoService.DefinirDns(
                        p["Adaptador"]?.ToString() ?? "",
                        p["Automatico"]?.ToObject<bool>() ?? true,
                        p["Servidores"]?.ToObject<List<string>>() ?? new());
                    return new Resposta { Ok = true };

                case "nvidia-aplicar":
                    var nv = ZTNvDrs.Aplicar(
                        p["Alvo"]!.ToString(), p["Exe"]!.ToString(),
                        p["Ids"]!.ToObject<uint[]>()!, p["Valores"]!.ToObject<uint[]>()!);
                    return new Resposta { Ok = true, Dados = JToken.FromObject(nv) };

                case "nvidia-restaurar":
                    ZTNvDrs.Restaurar(
                        p["Alvo"]!.ToString(), p["Exe"]!.ToString(),
                        p["Ids"]!.ToObject<uint[]>()!, p["Existia"]!.ToObject<bool[]>()!,
                        p["Valores"]!.ToObject<uint[]>()!);
                    return new Resposta { Ok = true };

                case "jogo-arquivo":
                    // The JToken returned by ArquivoComando becomes Dados directly, with no
                    // further conversion.
                    var resultado = JogosService.ArquivoComando(
                        p["Arquivo"]!.ToString(), p["Texto"]?.ToString(), p["Remover"]?.ToObject<bool>() ?? false);
                    return new Resposta { Ok = true, Dados = resultado };

                case "disco-analise":
                    var fragmentacao = ArmazenamentoService.AnalisarFragmentacao(p["Letra"]!.ToString());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(fragmentacao) };

                case "disco-otimizar":
                    var ro = ArmazenamentoService.Otimizar(p["Letra"]!.ToString(), p["ProgressoArquivo"]?.ToString());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(ro) };

                case "drivers-instalar":
                    var ri = DriversService.Instalar(
                        p["Ids"]?.ToObject<List<string>>() ?? new(),
                        p["CriarPonto"]?.ToObject<bool>() ?? true,
                        p["ProgressoArquivo"]?.ToString());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(ri) };

                case "drivers-auto":
                    // This action deserializes the whole parameter object into the request type,
                    // not individual fields.
                    var driversAuto = DriversAutoService.Executar(p.ToObject<DriversAutoService.Pedido>() ?? new());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(driversAuto) };

                case "drivers-backup":
                    var rb = DriversService.Backup(p["Pasta"]!.ToString());
                    return new Resposta { Ok = true, Dados = JToken.FromObject(rb) };

                case "restauracao-ponto":
                    var pt = RestauracaoService.Criar(p["Descricao"]?.ToString() ?? "BelvaTia");
                    return new Resposta { Ok = true, Dados = pt };

                case "restauracao-ativar":
                    var at = RestauracaoService.AtivarProtecao();
                    return new Resposta { Ok = true, Dados = at };

                // An unknown action name returns a failure without throwing.
                default:
                    return new Resposta { Ok = false, Erro = "Ação desconhecida: " + acao };
            }
        }
        catch (Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            // DLL ausente (p.ex. nvapi64.dll) vira mensagem clara em vez do erro cru do SO.
            var msg = ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
                ? "Driver NVIDIA não encontrado neste PC (nvapi64.dll). Essas opções só funcionam com placas GeForce/RTX e driver oficial instalado."
                : ex.Message;
            // The error is unwrapped to the innermost exception, so the message shown comes from
            // the root cause and not from wrappers.
            return new Resposta { Ok = false, Erro = msg };
        }
    }
}
