// Stand-in (substituto local) do servidor de conta e licença do BelvaTia, só para rodar e testar nesta máquina.
// NÃO é o servidor real. Entrar e criar conta funcionam de verdade (contas em dados/contas.json, senha com
// hash PBKDF2, tokens de sessão emitidos e conferidos); os planos vêm de dados/planos.json. Toda ativação
// de licença é recusada com um erro: ele não gera atestado nem guarda chave.
// Iniciar: dotnet run --project stubs/ServidorConta   (escuta em http://127.0.0.1:5217, o Config/belvatia.json do app)
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// Só loopback; --urls na linha de comando troca a porta.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5217");
var app = builder.Build();

var pastaDados = Path.Combine(builder.Environment.ContentRootPath, "dados");
var arqContas = Path.Combine(pastaDados, "contas.json");
var arqPlanos = Path.Combine(pastaDados, "planos.json");
var trava = new object();
var json = new JsonSerializerOptions { WriteIndented = true };

Dados Ler() => File.Exists(arqContas) ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(arqContas)) ?? new() : new();
void Gravar(Dados d) { Directory.CreateDirectory(pastaDados); File.WriteAllText(arqContas, JsonSerializer.Serialize(d, json)); }
static string Sha256(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
static string HashSenha(string senha, byte[] sal) =>
    Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(senha, sal, 100_000, HashAlgorithmName.SHA256, 32));
static IResult Erro(int status, string erro) => Results.Json(new { erro }, statusCode: status);

// Nova sessão: o token só existe na resposta; o arquivo guarda o hash dele.
string NovaSessao(Dados d, Conta c)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    d.Sessoes[Sha256(token)] = c.Email;
    return token;
}
object Resposta(Conta c, string token) => new { token, nome = c.Nome, email = c.Email, usouTeste = c.UsouTeste, licencas = Array.Empty<object>() };
Conta? DaSessao(Dados d, HttpRequest req)
{
    var h = req.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    return d.Sessoes.TryGetValue(Sha256(h[7..].Trim()), out var email) ? d.Contas.FirstOrDefault(c => c.Email == email) : null;
}
string Normalizar(string? email) => (email ?? "").Trim().ToLowerInvariant();

app.MapPost("/api/app/cadastro", (Pedido p) =>
{
    var email = Normalizar(p.Email);
    if (string.IsNullOrWhiteSpace(p.Nome)) return Erro(400, "Informe o seu nome.");
    if (!email.Contains('@')) return Erro(400, "Informe um e-mail válido.");
    if ((p.Senha ?? "").Length < 6) return Erro(400, "A senha precisa ter pelo menos 6 caracteres.");
    lock (trava)
    {
        var d = Ler();
        if (d.Contas.Any(c => c.Email == email)) return Erro(409, "Já existe uma conta com este e-mail.");
        var sal = RandomNumberGenerator.GetBytes(16);
        var conta = new Conta { Nome = p.Nome!.Trim(), Email = email, Sal = Convert.ToBase64String(sal), Hash = HashSenha(p.Senha!, sal) };
        d.Contas.Add(conta);
        var token = NovaSessao(d, conta);
        Gravar(d);
        return Results.Json(Resposta(conta, token));
    }
});

// Senha errada é 400, não 401: o app trata 401/403 como sessão recusada.
app.MapPost("/api/app/login", (Pedido p) =>
{
    var email = Normalizar(p.Email);
    lock (trava)
    {
        var d = Ler();
        var conta = d.Contas.FirstOrDefault(c => c.Email == email);
        if (conta == null || !CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(conta.Hash), Convert.FromBase64String(HashSenha(p.Senha ?? "", Convert.FromBase64String(conta.Sal)))))
            return Erro(400, "E-mail ou senha incorretos.");
        var token = NovaSessao(d, conta);
        Gravar(d);
        return Results.Json(Resposta(conta, token));
    }
});

app.MapGet("/api/app/conta", (HttpRequest req) =>
{
    lock (trava)
    {
        var d = Ler();
        var conta = DaSessao(d, req);
        if (conta == null) return Erro(401, "Sessão expirada. Entre na sua conta de novo.");
        // O app mantém o token atual e ignora este.
        return Results.Json(Resposta(conta, ""));
    }
});

app.MapPost("/api/app/ativar", (HttpRequest req) =>
{
    lock (trava)
        if (DaSessao(Ler(), req) == null) return Erro(401, "Sessão expirada. Entre na sua conta de novo.");
    return Erro(400, "Este servidor local de teste não ativa licenças.");
});

app.MapPost("/api/app/ativar-chave", () => Erro(400, "Este servidor local de teste não ativa licenças."));

app.MapGet("/api/app/planos", () =>
    Results.Json(new { planos = JsonNode.Parse(File.ReadAllText(arqPlanos)) }));

app.Run();

record Pedido(string? Nome, string? Email, string? Senha);

class Conta
{
    public string Nome { get; set; } = "";
    public string Email { get; set; } = "";
    public string Sal { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool UsouTeste { get; set; }
}

class Dados
{
    public List<Conta> Contas { get; set; } = new();
    /// <summary>Hash SHA-256 do token -> e-mail da conta.</summary>
    public Dictionary<string, string> Sessoes { get; set; } = new();
}
