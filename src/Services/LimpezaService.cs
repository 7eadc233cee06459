using System.Runtime.InteropServices;

namespace BelvaTia.Services;

/// <summary>
/// Limpeza de arquivos: catálogo fixo de categorias, medição (sem apagar) e limpeza arquivo por
/// arquivo. As pastas saem das variáveis de ambiente (TEMP, LOCALAPPDATA, SystemRoot,
/// ProgramData) e cada uma passa pelo CaminhoSeguro antes de ser medida ou limpa.
/// </summary>
public static class LimpezaService
{
    /// <summary>Nivel "Cuidado" = limpeza profunda; Glifo é o código hex do Segoe MDL2 Assets.</summary>
    public record Categoria
    {
        public string Id { get; init; } = "";
        public string Nome { get; init; } = "";
        public string Descricao { get; init; } = "";
        public string Glifo { get; init; } = "";
        public string Nivel { get; init; } = "Seguro";
        public bool Admin { get; init; }
        public bool Padrao { get; init; }
    }

    /// <summary>Uma categoria com o que foi medido nela.</summary>
    public record ScanResultado : Categoria
    {
        public ScanResultado(Categoria c) : base(c) { }
        public double Bytes { get; set; }
        public int Arquivos { get; set; }
        /// <summary>False quando uma pasta existe mas não abre (pede administrador).</summary>
        public bool Acessivel { get; set; } = true;
    }

    /// <summary>Resultado de uma categoria; vai e volta em JSON pelo processo elevado.</summary>
    public class LimpezaResultado
    {
        public string Id { get; set; } = "";
        public double Bytes { get; set; }
        public int Arquivos { get; set; }
        /// <summary>Arquivos em uso ou sem permissão, deixados onde estavam.</summary>
        public int Pulados { get; set; }
        public string? Erro { get; set; }
    }

    public class Disco
    {
        public double Total { get; set; }
        public double Livre { get; set; }
    }

    /// <summary>
    /// Pasta de uma categoria: Var é a variável de ambiente da base ("TEMP" usa
    /// CaminhoSeguro.PastaTemp), Sub o resto separado por "/" ("*" = cada subpasta, como os perfis
    /// dos navegadores). Sub pode terminar num arquivo (MEMORY.DMP).
    /// </summary>
    private record Alvo(string Var, string Sub, string Padrao = "*", bool SubPastas = true);

    private static Categoria Cat(string id, string nome, string descricao, string glifo, bool padrao, bool admin = false, string nivel = "Seguro")
        => new() { Id = id, Nome = nome, Descricao = descricao, Glifo = glifo, Padrao = padrao, Admin = admin, Nivel = nivel };

    private static readonly (Categoria Cat, Alvo[] Alvos)[] Catalogo =
    {
        (Cat("temp_usuario", "Arquivos temporários", "Sobras que os programas deixam na pasta temporária do usuário.", "E8B7", true),
            new[] { new Alvo("TEMP", "") }),
        (Cat("cache_internet", "Cache da internet", "Páginas e imagens guardadas pelo Windows e por apps que usam o navegador do sistema.", "E774", true),
            new[] { new Alvo("LOCALAPPDATA", "Microsoft/Windows/INetCache") }),
        (Cat("cache_navegadores", "Cache dos navegadores", "Cache do Chrome, Edge, Brave e Firefox. Logins e favoritos ficam.", "E774", true),
            new[]
            {
                new Alvo("LOCALAPPDATA", "Google/Chrome/User Data/*/Cache"),
                new Alvo("LOCALAPPDATA", "Google/Chrome/User Data/*/Code Cache"),
                new Alvo("LOCALAPPDATA", "Microsoft/Edge/User Data/*/Cache"),
                new Alvo("LOCALAPPDATA", "Microsoft/Edge/User Data/*/Code Cache"),
                new Alvo("LOCALAPPDATA", "BraveSoftware/Brave-Browser/User Data/*/Cache"),
                new Alvo("LOCALAPPDATA", "Mozilla/Firefox/Profiles/*/cache2"),
            }),
        (Cat("miniaturas", "Miniaturas do Explorer", "Prévias de fotos e vídeos; o Windows refaz quando precisar.", "E8B9", true),
            new[] { new Alvo("LOCALAPPDATA", "Microsoft/Windows/Explorer", "thumbcache_*.db", false) }),
        (Cat("despejos_apps", "Despejos de programas", "Cópias da memória de programas que travaram.", "E7BA", true),
            new[] { new Alvo("LOCALAPPDATA", "CrashDumps") }),
        (Cat("temp_windows", "Temporários do Windows", "Pasta temporária do sistema.", "E8B7", true, admin: true),
            new[] { new Alvo("SystemRoot", "Temp") }),
        (Cat("windows_update", "Downloads do Windows Update", "Instaladores de atualizações já aplicadas.", "E896", true, admin: true),
            new[] { new Alvo("SystemRoot", "SoftwareDistribution/Download") }),
        (Cat("otimizacao_entrega", "Otimização de Entrega", "Pedaços de atualizações guardados para outros PCs.", "E895", true, admin: true),
            new[] { new Alvo("SystemRoot", "ServiceProfiles/NetworkService/AppData/Local/Microsoft/Windows/DeliveryOptimization/Cache") }),
        (Cat("relatorios", "Relatórios de erro", "Relatórios de falhas já enviados ou na fila.", "E939", true, admin: true),
            new[] { new Alvo("ProgramData", "Microsoft/Windows/WER/ReportArchive"), new Alvo("ProgramData", "Microsoft/Windows/WER/ReportQueue") }),
        (Cat("dumps", "Despejos de memória", "MEMORY.DMP e minidumps: a pista da causa de telas azuis.", "E7BA", false, admin: true, nivel: "Cuidado"),
            new[] { new Alvo("SystemRoot", "MEMORY.DMP"), new Alvo("SystemRoot", "Minidump") }),
        (Cat("logs", "Logs do sistema", "Registros antigos de manutenção do Windows.", "E8A5", false, admin: true),
            new[] { new Alvo("SystemRoot", "Logs/CBS"), new Alvo("SystemRoot", "Logs/DISM") }),
        (Cat("shaders", "Cache de shaders", "Shaders compilados de jogos; o primeiro jogo depois pode engasgar.", "E7FC", false, nivel: "Cuidado"),
            new[]
            {
                new Alvo("LOCALAPPDATA", "D3DSCache"),
                new Alvo("LOCALAPPDATA", "NVIDIA/DXCache"),
                new Alvo("LOCALAPPDATA", "NVIDIA/GLCache"),
                new Alvo("LOCALAPPDATA", "AMD/DxCache"),
            }),
        (Cat("lixeira", "Lixeira", "Arquivos que você já apagou.", "E74D", false, nivel: "Cuidado"),
            Array.Empty<Alvo>()),
    };

    /// <summary>Hidden entra; atalhos/junções não são seguidos, então nada fora da pasta é tocado.</summary>
    private static readonly EnumerationOptions Recursivo = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    private static readonly EnumerationOptions Raso = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    public static List<Categoria> Categorias() => Catalogo.Select(c => c.Cat).ToList();

    /// <summary>Mede cada categoria, na ordem do catálogo, sem apagar nada. Cancelado, devolve o
    /// que já mediu (a categoria em curso, medida em parte) sem lançar.</summary>
    public static List<ScanResultado> Escanear(Action<ScanResultado> progresso, CancellationToken ct)
    {
        var lista = new List<ScanResultado>();
        foreach (var (cat, alvos) in Catalogo)
        {
            if (ct.IsCancellationRequested) break;
            var r = new ScanResultado(cat);
            if (cat.Id == "lixeira")
            {
                if (ConsultarLixeira() is (long bytes, long itens)) { r.Bytes = bytes; r.Arquivos = (int)itens; }
                else r.Acessivel = false;
            }
            foreach (var (a, raiz) in Raizes(alvos, null))
            {
                try
                {
                    foreach (var f in ArquivosDe(a, raiz))
                    {
                        if (ct.IsCancellationRequested) break;
                        r.Bytes += f.Length;
                        r.Arquivos++;
                    }
                }
                catch (UnauthorizedAccessException) { r.Acessivel = false; }
                catch (IOException) { }
            }
            lista.Add(r);
            progresso?.Invoke(r);
        }
        return lista;
    }

    /// <summary>Apaga arquivo por arquivo; o que está em uso é pulado, nunca forçado. Um resultado por id.</summary>
    public static List<LimpezaResultado> Limpar(IEnumerable<string> ids)
    {
        var lista = new List<LimpezaResultado>();
        foreach (var id in ids)
        {
            var r = new LimpezaResultado { Id = id };
            lista.Add(r);
            var (cat, alvos) = Catalogo.FirstOrDefault(c => c.Cat.Id == id);
            if (cat == null) { r.Erro = "Categoria desconhecida."; continue; }
            if (id == "lixeira") { EsvaziarLixeira(r); continue; }

            var recusadas = new List<string>();
            foreach (var (a, raiz) in Raizes(alvos, recusadas))
            {
                try
                {
                    foreach (var f in ArquivosDe(a, raiz).ToList())
                    {
                        try
                        {
                            var tamanho = f.Length;
                            f.Delete();
                            r.Bytes += tamanho;
                            r.Arquivos++;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { r.Pulados++; }
                    }
                    // Subpastas que ficaram vazias saem, das mais fundas para cima; a raiz fica.
                    if (a.Padrao == "*" && a.SubPastas && Directory.Exists(raiz))
                        foreach (var d in Directory.EnumerateDirectories(raiz, "*", Recursivo).OrderByDescending(d => d.Length).ToList())
                            try { Directory.Delete(d); } catch { }
                }
                catch (UnauthorizedAccessException) { r.Erro = "Sem permissão para abrir " + raiz; }
                catch (IOException ex) { r.Erro = ex.Message; }
            }
            if (recusadas.Count > 0) r.Erro ??= "Pasta recusada por segurança: " + string.Join(", ", recusadas);
        }
        return lista;
    }

    /// <summary>Espaço da unidade do Windows; zeros se não der para ler.</summary>
    public static Disco DiscoSistema()
    {
        try
        {
            var d = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:");
            return new Disco { Total = d.TotalSize, Livre = d.AvailableFreeSpace };
        }
        catch { return new Disco(); }
    }

    /// <summary>Data do despejo de memória mais novo da categoria "dumps", ou null se não há.</summary>
    public static DateTime? DespejoMaisRecente()
    {
        DateTime? maisRecente = null;
        foreach (var (a, raiz) in Raizes(Catalogo.First(c => c.Cat.Id == "dumps").Alvos, null))
        {
            try
            {
                foreach (var f in ArquivosDe(a, raiz))
                    if (maisRecente == null || f.LastWriteTime > maisRecente) maisRecente = f.LastWriteTime;
            }
            catch { }
        }
        return maisRecente;
    }

    /// <summary>Pastas (ou arquivos) do alvo que o CaminhoSeguro aceita; as recusadas vão para <paramref name="recusadas"/>.</summary>
    private static IEnumerable<(Alvo, string)> Raizes(Alvo[] alvos, List<string>? recusadas)
    {
        foreach (var a in alvos)
        {
            var baseDir = a.Var == "TEMP" ? CaminhoSeguro.PastaTemp() : Environment.GetEnvironmentVariable(a.Var) ?? "";
            // Variável ausente não vira caminho relativo: a categoria só fica sem essa pasta.
            if (baseDir.Trim().Length == 0) continue;
            var caminhos = new List<string> { baseDir };
            foreach (var parte in a.Sub.Split('/', StringSplitOptions.RemoveEmptyEntries))
                caminhos = parte == "*"
                    ? caminhos.SelectMany(Subpastas).ToList()
                    : caminhos.Select(c => Path.Combine(c, parte)).ToList();
            foreach (var raiz in caminhos)
            {
                if (CaminhoSeguro.PodeLimpar(raiz)) yield return (a, raiz);
                else recusadas?.Add(raiz);
            }
        }
    }

    private static string[] Subpastas(string pasta)
    {
        try { return Directory.Exists(pasta) ? Directory.GetDirectories(pasta) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Arquivos de uma raiz. Uma raiz que existe mas não abre lança
    /// UnauthorizedAccessException aqui; subpastas negadas são puladas. Os arquivos de trabalho
    /// do próprio programa na pasta temporária (zt_*: pedidos ao processo elevado, progresso do
    /// disco e dos drivers) ficam fora da medição e da limpeza.</summary>
    private static IEnumerable<FileInfo> ArquivosDe(Alvo a, string raiz)
    {
        if (File.Exists(raiz)) return new[] { new FileInfo(raiz) };
        if (!Directory.Exists(raiz)) return Array.Empty<FileInfo>();
        var pasta = new DirectoryInfo(raiz);
        using (var e = pasta.EnumerateFileSystemInfos().GetEnumerator()) e.MoveNext();
        return pasta.EnumerateFiles(a.Padrao, a.SubPastas ? Recursivo : Raso)
            .Where(f => a.Var != "TEMP" || !f.Name.StartsWith("zt_", StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------ lixeira

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? raiz, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr janela, string? raiz, uint flags);

    /// <summary>Bytes e itens da Lixeira de todas as unidades; null se não der para ler.</summary>
    private static (long Bytes, long Itens)? ConsultarLixeira()
    {
        try
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, info.i64NumItems) : null;
        }
        catch { return null; }
    }

    private static void EsvaziarLixeira(LimpezaResultado r)
    {
        if (ConsultarLixeira() is not (long bytes, long itens)) { r.Erro = "Não consegui ler a Lixeira."; return; }
        if (itens == 0) return;
        // SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND
        int hr;
        try { hr = SHEmptyRecycleBin(IntPtr.Zero, null, 0x7); }
        catch (Exception ex) { r.Erro = ex.Message; return; }
        if (hr != 0) { r.Erro = $"A Lixeira não foi esvaziada (0x{hr:X8})."; return; }
        r.Bytes = bytes;
        r.Arquivos = (int)itens;
    }
}
