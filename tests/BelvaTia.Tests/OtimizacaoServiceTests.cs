using System.Diagnostics;
using BelvaTia.Models;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class OtimizacaoServiceTests
{
    private static AjusteDef Def(string id, params string[] nomes) => new()
    {
        Id = id,
        Titulo = "Teste " + id,
        Valores = nomes.Select(n => new AjusteValor { Chave = @"HKCU:\Software\BelvaTiaTeste", Nome = n, Alvo = 1 }).ToList(),
    };

    [Fact]
    public void FormatBytes_e_FormatMemoria_usam_a_unidade_certa_em_pt_BR()
    {
        Assert.Equal("512 B", OtimizacaoService.FormatBytes(512));
        Assert.Equal("1,5 GB", OtimizacaoService.FormatBytes(1.5 * 1024 * 1024 * 1024));
        Assert.Equal("350 MB", OtimizacaoService.FormatMemoria(350));
        Assert.Equal("2,0 GB", OtimizacaoService.FormatMemoria(2048));
    }

    [Fact]
    public void Status_e_LerValor_num_registro_ilegivel_dao_codigo_sem_lancar()
    {
        // Aqui (fora do Windows) o registro não abre: a leitura falha em vez de dizer "ausente".
        var (codigo, detalhe) = OtimizacaoService.Status(Def("ilegivel", "Valor"));
        Assert.Equal("Indisponivel", codigo);
        Assert.NotEqual("", detalhe);
        Assert.True(OtimizacaoService.TxtStatus.ContainsKey(codigo) && OtimizacaoService.CorStatus.ContainsKey(codigo));
        Assert.Equal((false, (object?)null), OtimizacaoService.LerValor(@"HKCU:\Software\BelvaTiaTeste", "Valor"));
    }

    [Fact]
    public async Task Aplicar_que_nao_le_o_original_falha_sem_lancar_e_nao_entra_no_backup()
    {
        var res = await OtimizacaoService.AplicarAsync(new List<AjusteDef> { Def("sem_original", "Valor") });

        var r = Assert.Single(res);
        Assert.False(r.Ok);
        Assert.NotEqual("", r.Erro);
        Assert.DoesNotContain(OtimizacaoService.TurboPendentesNoBackup(), b => b.Id == "sem_original");
    }

    [Fact]
    public void Backup_guarda_so_o_primeiro_original_de_cada_valor()
    {
        var backup = new Dictionary<string, OtimizacaoService.ItemBackup>();
        var lidos = 0;
        OtimizacaoService.RegOp Ler(AjusteValor v)
        {
            lidos++;
            // A primeira leitura vê o valor ausente; as seguintes já veriam o valor do ajuste.
            return lidos == 1
                ? new OtimizacaoService.RegOp { Chave = v.Chave, Nome = v.Nome, Apagar = true }
                : new OtimizacaoService.RegOp { Chave = v.Chave, Nome = v.Nome, Valor = 1 };
        }

        Assert.True(OtimizacaoService.GuardarOriginais(backup, Def("a", "X"), Ler));
        Assert.False(OtimizacaoService.GuardarOriginais(backup, Def("a", "X"), Ler));
        // Outro ajuste que mexe no mesmo valor herda o original guardado, não o valor atual.
        Assert.True(OtimizacaoService.GuardarOriginais(backup, Def("b", "X"), Ler));

        Assert.True(Assert.Single(backup["a"].Originais).Apagar);
        Assert.True(Assert.Single(backup["b"].Originais).Apagar);
        Assert.Equal(1, lidos);
    }

    [Fact]
    public void GetCandidatos_nunca_oferece_o_proprio_programa()
    {
        var an = OtimizacaoService.GetCandidatos("Escritorio");

        Assert.True(an.Total > 0);
        Assert.DoesNotContain(an.Itens, i => i.Pids.Contains(Environment.ProcessId));
    }

    [Fact]
    public void Encerrar_fecha_o_programa_e_o_devolve_para_reabrir()
    {
        using var p = Process.Start("sleep", "60");
        var caminho = p.MainModule!.FileName;
        var linha = new BpLinha { Nome = p.ProcessName, Descricao = "sleep", MemoriaMB = 1, Pids = { p.Id }, Caminho = caminho };

        var r = OtimizacaoService.Encerrar(new List<BpLinha> { linha });

        Assert.True(p.HasExited);
        Assert.Equal(1, r.Encerrado);
        Assert.Empty(r.Falharam);
        Assert.Equal(caminho, Assert.Single(r.Parou).Caminho);
    }
}
