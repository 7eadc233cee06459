using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelvaTia.Models;

namespace BelvaTia.Services;

/// <summary>A conta logada no BelvaTia (email + senha). A senha nunca fica no PC: o que fica é o token da sessão, gerado no servidor.</summary>
public static class ContaService
{
    static readonly string PastaDados = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BelvaTia");
    static readonly string ArquivoConta = Path.Combine(PastaDados, "conta.json");

    public static ContaInfo? ContaLocal()
    {
        try
        {
            if (!File.Exists(ArquivoConta)) return null;
            var c = JsonConvert.DeserializeObject<ContaInfo>(File.ReadAllText(ArquivoConta));
            // A missing file, unreadable JSON, or a file with no token all count as signed out.
            return string.IsNullOrEmpty(c?.Token) ? null : c;
        }
        catch { return null; }
    }

    /// <summary>Tem conta (logada) neste PC? Ter conta não é o mesmo que ter ativado a licença — a chave é ativada à parte.</summary>
    public static bool Logado => ContaLocal() != null;

    static void Guardar(ContaInfo conta) =>
        ArquivoUtil.GravarSeguro(ArquivoConta, JsonConvert.SerializeObject(conta, Formatting.Indented));

    public static void Sair()
    {
        // Errors are swallowed, so Sair never throws, even inside the error path of ChamarAsync.
        try { if (File.Exists(ArquivoConta)) File.Delete(ArquivoConta); } catch { }
    }

    /// <summary>Tira a conta deste PC — inclusive a licença que tiver ativado nele. Os outros computadores da conta continuam.</summary>
    public static void RemoverDestePc()
    {
        Sair();
        LicencaService.RemoverLicencaLocal();
    }

    // ----------------------------------------------------------------- servidor

    static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(25) };

    static string Servidor()
    {
        var s = OtimizacaoService.GetConfigLicenca().ServidorUrl;
        if (string.IsNullOrEmpty(s)) throw new System.InvalidOperationException("O endereço do servidor não está configurado neste BelvaTia.");
        return s;
    }

    /// <summary>Chamada ao servidor da conta com o tratamento de erro comum (também usada pela loja em OtimizacaoService).</summary>
    internal static async Task<JObject> ChamarAsync(string metodo, string caminho, object? corpo = null, string? token = null)
    {
        // Servidor() throws before any request is built when no URL is configured.
        using var req = new HttpRequestMessage(new HttpMethod(metodo), Servidor() + caminho);
        if (corpo != null)
            req.Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(token))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

        HttpResponseMessage resp;
        // TaskCanceledException must be caught before the general catch, because that is how the
        // 25-second timeout shows up. Any other send failure becomes the no-connection message.
        try { resp = await Http.SendAsync(req); }
        catch (TaskCanceledException) { throw new System.InvalidOperationException("O servidor demorou demais para responder. Tente de novo em alguns minutos."); }
        catch { throw new System.InvalidOperationException("Sem conexão com o servidor do SymeBex System. Verifique a sua internet e tente de novo."); }

        using (resp)
        {
            var texto = await resp.Content.ReadAsStringAsync();
            // Servidor fora do ar / sem conexão devolve uma página de erro (HTML), não JSON.
            // Aí o usuário tem que ver uma frase curta — nunca o HTML nem um erro de .NET.
            JObject r;
            // O servidor rejeitou a sessão (expirada, trocaram a senha em outro lugar, teste vencido) — encerra a sessão local.
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // Deleting the local file makes Logado false, so the next call that needs a
                // session asks the user to sign in again.
                Sair();
                throw new SessaoExpiradaException();
            }

            // This check comes after the 401/403 check, so a rejected session is cleared even when
            // the body is not JSON. A non-JSON body, such as an HTML error page, becomes a short
            // message with the status code.
            try { r = JObject.Parse(texto); }
            catch { throw new System.InvalidOperationException($"O servidor respondeu de um jeito inesperado ({(int)resp.StatusCode}). Tente de novo em alguns minutos."); }
            if (!resp.IsSuccessStatusCode)
                throw new System.InvalidOperationException(r["erro"]?.ToString() ?? $"Erro do servidor ({(int)resp.StatusCode}).");
            return r;
        }
    }

    static bool Bool(JToken? t)
    {
        // A missing, null or unconvertible value, such as "abc", counts as false instead of
        // throwing.
        try { return t != null && t.Type != JTokenType.Null && t.ToObject<bool>(); } catch { return false; }
    }

    static ContaInfo Converter(JObject j, string token)
    {
        // Garante que nunca gravamos uma sessão sem chave.
        if (string.IsNullOrWhiteSpace(token))
            throw new System.InvalidOperationException("O servidor não devolveu a sessão. Tente de novo em alguns minutos.");
        var c = new ContaInfo
        {
            Token = token,
            Nome = j["nome"]?.ToString() ?? "",
            Email = j["email"]?.ToString() ?? "",
            UsouTeste = Bool(j["usouTeste"]),
            CriadoEm = System.DateTime.UtcNow,
            Licencas = new List<LicencaResumo>()
        };
        // A missing "licencas" gives an empty list. An entry that fails to convert is skipped, so
        // one bad license does not lose the whole account.
        foreach (var it in j["licencas"]?.Children<JObject>() ?? System.Linq.Enumerable.Empty<JObject>())
        {
            try
            {
                c.Licencas.Add(new LicencaResumo
                {
                    Chave = it["chave"]?.ToString() ?? "",
                    Plano = it["plano"]?.ToString() ?? "",
                    Expira = LicencaService.LerDataOuPadrao(it["expira"]),
                    Revogada = Bool(it["revogada"]),
                    Origem = it["origem"]?.ToString() ?? "",
                    Ativa = Bool(it["ativa"])
                });
            }
            catch { }
        }
        return c;
    }

    /// <summary>Entra na conta. Guarda o token da sessão — nunca a senha.</summary>
    public static async Task<ContaInfo> EntrarAsync(string email, string senha)
    {
        var r = await ChamarAsync("POST", "/api/app/login", new { email, senha });
        var conta = Converter(r, r["token"]?.ToString() ?? "");
        Guardar(conta);
        return conta;
    }

    public static async Task<ContaInfo> CriarContaAsync(string nome, string email, string senha)
    {
        var r = await ChamarAsync("POST", "/api/app/cadastro", new { nome, email, senha });
        var conta = Converter(r, r["token"]?.ToString() ?? "");
        Guardar(conta);
        return conta;
    }

    /// <summary>Atualiza os dados da conta (licenças, status) conforme o servidor.</summary>
    public static async Task<ContaInfo> AtualizarAsync()
    {
        var atual = ContaLocal() ?? throw new System.InvalidOperationException("Entre na sua conta primeiro.");
        var r = await ChamarAsync("GET", "/api/app/conta", null, atual.Token);
        // The account response's token is ignored and the current session is kept. CriadoEm is
        // reset to now on every refresh.
        var conta = Converter(r, atual.Token);
        Guardar(conta);
        return conta;
    }

    /// <summary>Ativa neste PC uma licença da conta — a sua, um teste, ou uma chave digitada.</summary>
    public static async Task<LicencaInfo> AtivarNestePcAsync(string? chave = null)
    {
        var atual = ContaLocal() ?? throw new System.InvalidOperationException("Entre na sua conta primeiro.");
        // Without a key, only the machine id is sent. A typed key is trimmed and uppercased first.
        object corpo = string.IsNullOrWhiteSpace(chave)
            ? new { maquina = LicencaService.GetMachineId() }
            : new { maquina = LicencaService.GetMachineId(), chave = chave!.Trim().ToUpperInvariant() };
        var r = await ChamarAsync("POST", "/api/app/ativar", corpo, atual.Token);
        var token = r["token"]?.ToString() ?? "";
        // Nothing is saved locally unless the server returned a license token.
        if (token.Length == 0) throw new System.InvalidOperationException("O servidor não devolveu a licença desta conta. Tente de novo em alguns minutos.");
        return LicencaService.SaveLicencaLocal(r["chave"]?.ToString() ?? "", token);
    }
}
