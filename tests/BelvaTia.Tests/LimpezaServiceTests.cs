using System.Diagnostics;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

/// <summary>Troca TEMP e LOCALAPPDATA do processo: roda sozinha, sem outras classes em paralelo.</summary>
[CollectionDefinition("Ambiente", DisableParallelization = true)]
public class AmbienteCollection { }

/// <summary>
/// LimpezaService sobre pastas que o próprio teste cria: TEMP e LOCALAPPDATA apontam para elas,
/// e nada fora delas é apagado.
/// </summary>
[Collection("Ambiente")]
public sealed class LimpezaServiceTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("belvatia-limpeza-").FullName;
    private readonly string _temp, _local;
    private readonly string? _tempAntes = Environment.GetEnvironmentVariable("TEMP");
    private readonly string? _localAntes = Environment.GetEnvironmentVariable("LOCALAPPDATA");

    public LimpezaServiceTests()
    {
        _temp = Directory.CreateDirectory(Path.Combine(_raiz, "temp")).FullName;
        _local = Directory.CreateDirectory(Path.Combine(_raiz, "local")).FullName;
        Environment.SetEnvironmentVariable("TEMP", _temp);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _local);
        // Sem isto o serviço limparia outra pasta temporária: para antes de apagar qualquer coisa.
        Assert.Equal(_temp, CaminhoSeguro.PastaTemp());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TEMP", _tempAntes);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _localAntes);
        Directory.Delete(_raiz, true);
    }

    private static string Arquivo(string pasta, string nome, int bytes)
    {
        Directory.CreateDirectory(pasta);
        var p = Path.Combine(pasta, nome);
        File.WriteAllBytes(p, new byte[bytes]);
        return p;
    }

    [Fact]
    public void Escanear_mede_e_Limpar_apaga_so_dentro_das_pastas_das_categorias()
    {
        Arquivo(_temp, "a.tmp", 100);
        Arquivo(Path.Combine(_temp, "sub"), ".oculto", 50);
        Arquivo(Path.Combine(_local, "D3DSCache"), "x.bin", 30);
        // O pedido ao processo elevado espera na mesma pasta enquanto o UAC está aberto.
        var pedido = Arquivo(_temp, "zt_elev_1.json", 40);
        var fora = Arquivo(Path.Combine(_raiz, "fora"), "fica.txt", 7);
        Directory.CreateSymbolicLink(Path.Combine(_temp, "atalho"), Path.GetDirectoryName(fora)!);

        var vistos = new List<string>();
        var scan = LimpezaService.Escanear(r => vistos.Add(r.Id), CancellationToken.None);
        Assert.Equal(LimpezaService.Categorias().Select(c => c.Id), vistos);
        var temp = scan.Single(r => r.Id == "temp_usuario");
        Assert.Equal((150d, 2), (temp.Bytes, temp.Arquivos));
        Assert.Equal(30d, scan.Single(r => r.Id == "shaders").Bytes);

        var res = LimpezaService.Limpar(new[] { "temp_usuario", "shaders" });
        Assert.Equal(new[] { "temp_usuario", "shaders" }, res.Select(r => r.Id));
        Assert.Equal((150d, 2, 0, (string?)null), (res[0].Bytes, res[0].Arquivos, res[0].Pulados, res[0].Erro));
        Assert.Equal(30d, res[1].Bytes);
        Assert.False(Directory.Exists(Path.Combine(_temp, "sub")));
        Assert.True(Directory.Exists(_temp));
        Assert.True(File.Exists(fora));
        Assert.True(File.Exists(pedido));
    }

    [Fact]
    public void Limpar_pula_arquivo_em_uso_e_apaga_o_resto()
    {
        Arquivo(_temp, "livre.tmp", 10);
        var travado = Arquivo(_temp, "travado.tmp", 20);
        // No Windows a trava basta; no Linux o arquivo em uso não impede apagar, então fica imutável.
        using (new FileStream(travado, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            if (!OperatingSystem.IsWindows()) Chattr("+i", travado);
            try
            {
                var r = LimpezaService.Limpar(new[] { "temp_usuario" }).Single();
                Assert.Equal((10d, 1, 1, (string?)null), (r.Bytes, r.Arquivos, r.Pulados, r.Erro));
            }
            finally { if (!OperatingSystem.IsWindows()) Chattr("-i", travado); }
        }
        Assert.True(File.Exists(travado));
    }

    private static void Chattr(string modo, string arquivo)
    {
        using var p = Process.Start("chattr", new[] { modo, arquivo });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void Escanear_cancelado_devolve_o_que_mediu_sem_lancar()
    {
        Arquivo(_temp, "a.tmp", 10);
        using var cts = new CancellationTokenSource();

        var scan = LimpezaService.Escanear(_ => cts.Cancel(), cts.Token);

        Assert.Equal("temp_usuario", Assert.Single(scan).Id);
    }

    [Fact]
    public void Limpar_recusa_pasta_que_o_CaminhoSeguro_nao_aceita()
    {
        // LOCALAPPDATA redirecionada para um compartilhamento de rede: nem chega a ser aberta.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", @"\\servidor\share");

        var r = LimpezaService.Limpar(new[] { "shaders" }).Single();

        Assert.Contains("recusada", r.Erro);
        Assert.Equal(0, r.Arquivos);
    }
}
