/*
 * Tests ContaService, OtimizacaoService.AtivarChaveAsync and RevogacaoService against a fake HTTP
 * server on loopback. The constructor saves and deletes the local account files, starts the
 * listener and points the test Config at it. Dispose closes the listener and writes every saved
 * file back, or deletes it. Each request is recorded in _corpos, and each test sets _resposta
 * before calling the service to choose the status and JSON it gets back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelvaTia.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelvaTia.Tests;

/// <summary>
/// Conta e licença contra um servidor falso em loopback. O Config/belvatia.json da saída dos testes passa a
/// apontar para ele, e os arquivos do app em %LOCALAPPDATA%\BelvaTia (no Linux ~/.local/share/BelvaTia)
/// são guardados antes e devolvidos depois de cada teste.
/// </summary>
[Collection("DadosLocais")]
public sealed class ContaServiceTests : IDisposable
{
    static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia");
    /// <summary>
    /// These per-user files are removed before each test, so the services start logged out, with no
    /// license and no revocation list.
    /// </summary>
    static readonly string[] Arquivos = { "conta.json", "licenca.json", "revogadas.json" };
    static readonly string Config = Path.Combine(AppContext.BaseDirectory, "Config", "belvatia.json");

    /// <summary>
    /// Holds the original contents keyed by full path. A null entry means the file did not exist,
    /// and Dispose deletes it again.
    /// </summary>
    readonly Dictionary<string, string?> _antes = new();
    readonly HttpListener _http = new();
    readonly List<string> _corpos = new();
    (int Status, string Corpo) _resposta = (200, "{}");

    public ContaServiceTests()
    {
        // Num HOME novo a pasta ainda não existe, e File.Delete lançaria.
        Directory.CreateDirectory(Pasta);
        foreach (var a in Arquivos.Append(Config))
        {
            var c = a == Config ? a : Path.Combine(Pasta, a);
            _antes[c] = File.Exists(c) ? File.ReadAllText(c) : null;
            if (c != Config) File.Delete(c);
        }
        // Binding a TcpListener to port 0 lets the OS choose a free port. It is stopped right away
        // so that HttpListener can register the same port as its prefix.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
        tcp.Stop();
        _http.Prefixes.Add(url);
        _http.Start();
        // The accept loop runs in the background and is never awaited. It ends when Close makes
        // GetContextAsync throw.
        _ = Task.Run(Atender);
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        File.WriteAllText(Config, new JObject { ["ServidorUrl"] = url }.ToString());
    }

    async Task Atender()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            // Each entry is the request path, a space and the raw body, so tests can search it for
            // fields such as the password or the normalized key.
            using (var r = new StreamReader(ctx.Request.InputStream)) _corpos.Add(ctx.Request.Url!.AbsolutePath + " " + await r.ReadToEndAsync());
            var b = Encoding.UTF8.GetBytes(_resposta.Corpo);
            // Status and body come from whatever _resposta holds when the request arrives, so a
            // test can change it between calls to script a sequence of replies.
            ctx.Response.StatusCode = _resposta.Status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(b);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _http.Close();
        foreach (var (c, t) in _antes)
            if (t != null) File.WriteAllText(c, t);
            else File.Delete(c);
    }

    [Fact]
    public async Task Entrar_guarda_o_token_e_nunca_a_senha()
    {
        _resposta = (200, "{\"token\":\"sessao-123\",\"nome\":\"Ana\",\"email\":\"ana@x.com\",\"licencas\":[{\"chave\":\"ZTX-AAAA\",\"plano\":\"mensal\"}]}");
        var conta = await ContaService.EntrarAsync("ana@x.com", "senha-secreta");

        Assert.Equal("sessao-123", ContaService.ContaLocal()?.Token);
        Assert.Equal("ZTX-AAAA", Assert.Single(conta.Licencas).Chave);
        Assert.Contains("senha-secreta", Assert.Single(_corpos));
        // The password must reach the server in the login body but must never be stored in
        // conta.json. Only the returned token is kept.
        Assert.DoesNotContain("senha-secreta", File.ReadAllText(Path.Combine(Pasta, "conta.json")));
    }

    [Fact]
    public async Task Sessao_recusada_pelo_servidor_tira_a_conta_deste_pc()
    {
        _resposta = (200, "{\"token\":\"sessao-123\",\"nome\":\"Ana\",\"email\":\"ana@x.com\"}");
        await ContaService.EntrarAsync("ana@x.com", "x");
        _resposta = (401, "{\"erro\":\"Sessão expirada.\"}");

        // A 401 on refresh is expected to raise SessaoExpiradaException and to remove the local
        // session as well.
        await Assert.ThrowsAsync<SessaoExpiradaException>(ContaService.AtualizarAsync);
        Assert.False(ContaService.Logado);
    }

    [Fact]
    public async Task Ativacao_recusada_mostra_o_erro_do_servidor_e_nao_grava_licenca()
    {
        _resposta = (400, "{\"erro\":\"Chave recusada.\"}");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => OtimizacaoService.AtivarChaveAsync(" ztx-1234 "));

        Assert.Equal("Chave recusada.", ex.Message);
        // The input " ztx-1234 " is expected to be trimmed and upper-cased before it is sent.
        Assert.Contains("\"chave\":\"ZTX-1234\"", Assert.Single(_corpos));
        Assert.False(File.Exists(Path.Combine(Pasta, "licenca.json")));
    }

    [Fact]
    public async Task Chave_revogada_na_conta_continua_revogada_depois_de_sair()
    {
        _resposta = (200, "{\"token\":\"t\",\"licencas\":[{\"chave\":\"ZTX-REVO\",\"revogada\":true},{\"chave\":\"ZTX-BOA\"}]}");
        await ContaService.EntrarAsync("ana@x.com", "x");
        Assert.True(RevogacaoService.EstaRevogada("ZTX-REVO"));

        ContaService.Sair();
        // The revocation is still remembered after Sair, and the lookup ignores case.
        Assert.True(RevogacaoService.EstaRevogada("ztx-revo"));
        Assert.False(RevogacaoService.EstaRevogada("ZTX-BOA"));
    }
}
