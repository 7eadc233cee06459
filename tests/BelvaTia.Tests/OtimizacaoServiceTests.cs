/*
 * Unit tests for OtimizacaoService helpers: pt-BR size formatting, registry value comparison and
 * conversion, merging one flag into the DirectX preference string, keeping originals in the
 * backup, and listing and ending background programs. The backup test passes a counting reader so
 * it can prove that each value is read once. The last two tests start real processes and end them,
 * either in finally or through the call under test.
 */
using System.Diagnostics;
using BelvaTia.Models;
using BelvaTia.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace BelvaTia.Tests;

public class OtimizacaoServiceTests
{
    /// <summary>
    /// Builds an AjusteDef whose values all live under one test key with target 1, so two defs that
    /// name the same value collide on purpose.
    /// </summary>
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
        // 1.5 × 1024³ bytes gives "1,5 GB": the units are binary and the decimal separator is a
        // comma.
        Assert.Equal("1,5 GB", OtimizacaoService.FormatBytes(1.5 * 1024 * 1024 * 1024));
        Assert.Equal("350 MB", OtimizacaoService.FormatMemoria(350));
        // FormatMemoria takes megabytes: 2048 prints as "2,0 GB", while 350 stays in MB.
        Assert.Equal("2,0 GB", OtimizacaoService.FormatMemoria(2048));
    }

    [Fact]
    public void Comparacao_e_conversao_dos_valores_do_registro()
    {
        // DWord compara os 32 bits: o registro devolve 0xFFFFFFFF como -1.
        var dword = new AjusteValor { Tipo = "DWord", Alvo = 0xFFFFFFFF };
        Assert.True(OtimizacaoService.NoAlvo(dword, true, -1));
        Assert.False(OtimizacaoService.NoAlvo(dword, true, 0));
        // Converter narrows the unsigned target 0xFFFFFFFF to the int -1 used for a DWord.
        Assert.Equal(-1, OtimizacaoService.Converter(new OtimizacaoService.RegOp { Valor = 0xFFFFFFFF }, RegistryValueKind.DWord));
        // Ausente conta como o Padrao; sem Padrao, não está no alvo.
        Assert.True(OtimizacaoService.NoAlvo(new AjusteValor { Alvo = 1, Padrao = 1 }, false, null));
        Assert.False(OtimizacaoService.NoAlvo(new AjusteValor { Alvo = 1 }, false, null));
        // Um binário guardado no backup volta do JSON como base64 e é gravado como os mesmos bytes.
        var json = JsonConvert.SerializeObject(new OtimizacaoService.RegOp { Tipo = "Binary", Valor = new byte[] { 1, 0, 255 } });
        var op = JsonConvert.DeserializeObject<OtimizacaoService.RegOp>(json)!;
        Assert.Equal(new byte[] { 1, 0, 255 }, OtimizacaoService.Converter(op, RegistryValueKind.Binary));
    }

    [Fact]
    public void Jogos_em_janela_liga_a_opcao_sem_apagar_as_outras_do_DirectX()
    {
        Assert.Equal("SwapEffectUpgradeEnable=1;", OtimizacaoService.ComSwapEffectUpgrade(null));
        Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;", OtimizacaoService.ComSwapEffectUpgrade("VRROptimizeEnable=0;"));
        // An existing SwapEffectUpgradeEnable entry is replaced where it stands and the other
        // entries are kept. When the entry is absent, it is appended with a trailing semicolon.
        Assert.Equal("SwapEffectUpgradeEnable=1;VRROptimizeEnable=0;", OtimizacaoService.ComSwapEffectUpgrade("SwapEffectUpgradeEnable=0;VRROptimizeEnable=0;"));
        // Já ligada ao lado de outras: o alvo é o próprio valor atual (APLICADO).
        var atual = "VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;";
        Assert.True(OtimizacaoService.NoAlvo(new AjusteValor { Tipo = "String", Alvo = OtimizacaoService.ComSwapEffectUpgrade(atual) }, true, atual));
    }

    [Fact]
    public void Backup_guarda_so_o_primeiro_original_de_cada_valor()
    {
        var backup = new Dictionary<string, OtimizacaoService.ItemBackup>();
        var lidos = 0;
        OtimizacaoService.RegOp Ler(AjusteValor v)
        {
            // lidos counts the reads, so the final assertion proves that the second def reused the
            // stored original instead of reading again.
            lidos++;
            // A primeira leitura vê o valor ausente; as seguintes já veriam o valor do ajuste.
            return lidos == 1
                ? new OtimizacaoService.RegOp { Chave = v.Chave, Nome = v.Nome, Apagar = true }
                : new OtimizacaoService.RegOp { Chave = v.Chave, Nome = v.Nome, Valor = 1 };
        }

        Assert.True(OtimizacaoService.GuardarOriginais(backup, Def("a", "X"), Ler));
        // A second call for the same def returns false because nothing new was stored.
        Assert.False(OtimizacaoService.GuardarOriginais(backup, Def("a", "X"), Ler));
        // Outro ajuste que mexe no mesmo valor herda o original guardado, não o valor atual.
        Assert.True(OtimizacaoService.GuardarOriginais(backup, Def("b", "X"), Ler));

        Assert.True(Assert.Single(backup["a"].Originais).Apagar);
        Assert.True(Assert.Single(backup["b"].Originais).Apagar);
        Assert.Equal(1, lidos);
    }

    [Fact]
    public void GetCandidatos_oferece_o_programa_de_segundo_plano_e_nunca_o_proprio()
    {
        // The process from ZServiceTests.Pesado must appear among the candidates after an 800 ms
        // pause, and the test host itself must never appear.
        using var p = ZServiceTests.Pesado();
        try
        {
            Thread.Sleep(800);
            var an = OtimizacaoService.GetCandidatos("Escritorio");

            Assert.Contains(an.Itens, i => i.Pids.Contains(p.Id));
            Assert.DoesNotContain(an.Itens, i => i.Pids.Contains(Environment.ProcessId));
        }
        finally { try { p.Kill(); } catch { } }
    }

    [Fact]
    public void Encerrar_fecha_o_programa_e_o_devolve_para_reabrir()
    {
        // Needs the sleep command on PATH. MainModule gives the full path that Encerrar must hand
        // back for reopening.
        using var p = Process.Start("sleep", "60");
        var caminho = p.MainModule!.FileName;
        var linha = new BpLinha { Nome = p.ProcessName, Descricao = "sleep", MemoriaMB = 1, Pids = { p.Id }, Caminho = caminho };

        var r = OtimizacaoService.Encerrar(new List<BpLinha> { linha });

        Assert.True(p.HasExited);
        // Encerrado counts the lines that were closed, Falharam lists failures, and Parou holds
        // the stopped lines with their paths.
        Assert.Equal(1, r.Encerrado);
        Assert.Empty(r.Falharam);
        Assert.Equal(caminho, Assert.Single(r.Parou).Caminho);
    }
}
