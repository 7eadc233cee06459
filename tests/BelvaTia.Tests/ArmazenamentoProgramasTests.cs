/*
 * Unit tests for three behaviours: ArmazenamentoService writes its progress file even when disk
 * optimization cannot start, ProgramasService splits an unquoted uninstall command at the
 * executable, and ProgramasService.Protecao tells protected anti-cheat and driver entries apart
 * from a driver-update tool.
 */
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class ArmazenamentoProgramasTests
{
    [Fact]
    public void Otimizar_grava_o_progresso_que_a_tela_le_mesmo_sem_defrag()
    {
        // Each run gets a new temp name, so LerProgresso must return null before Otimizar has
        // written anything.
        var arq = Path.Combine(Path.GetTempPath(), "zt_disco_" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Assert.Null(ArmazenamentoService.LerProgresso(arq));

            // Aqui não há defrag.exe: a otimização falha, mas o arquivo já tem o início.
            var r = ArmazenamentoService.Otimizar("C:", arq);

            Assert.False(r.Ok);
            Assert.Equal("defrag.exe não encontrado.", r.Erro);
            // The start marker (0, "Iniciando") has to be written before the failure, so a screen
            // reading this file still sees progress when the run aborts.
            Assert.Equal((0, "Iniciando"), ArmazenamentoService.LerProgresso(arq));
        }
        finally { File.Delete(arq); }
    }

    [Fact]
    public void Desinstalador_sem_aspas_com_espacos_separa_no_exe()
    {
        Assert.Equal((@"C:\Program Files\App X\uninstall.exe", "/S"),
            ProgramasService.SepararComando(@"C:\Program Files\App X\uninstall.exe /S"));
    }

    [Fact]
    public void Atualizador_de_driver_nao_fica_protegido_como_driver()
    {
        Assert.Equal("ANTITRAPAÇA", ProgramasService.Protecao("Easy Anti-Cheat")?.Nome);
        Assert.Equal("DRIVER", ProgramasService.Protecao("Intel Chipset Driver")?.Nome);
        Assert.Null(ProgramasService.Protecao("Intel Driver & Support Assistant"));
    }
}
