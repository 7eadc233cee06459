/*
 * Tests ProcessosService against real child processes started with the Unix commands sleep, sh and
 * yes. Each test starts its children, calls Snapshot or Finalizar, then checks group contents, CPU
 * share or exit count; finally blocks kill the children so none outlive the test.
 */
using System.Diagnostics;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class ProcessosServiceTests
{
    /// <summary>
    /// Child stays alive 30 seconds, long enough to be snapshotted or killed.
    /// </summary>
    static Process Dormir() => Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;

    [Fact]
    public void Snapshot_agrupa_os_processos_da_maquina_por_nome()
    {
        using var a = Dormir();
        using var b = Dormir();
        try
        {
            var grupos = ProcessosService.Snapshot(100);

            // Each key appears once, so a name is never split across groups.
            Assert.Equal(grupos.Count, grupos.Select(g => g.Chave).Distinct().Count());
            var eu = Assert.Single(grupos, g => g.Pids.Contains(Environment.ProcessId));
            using (var atual = Process.GetCurrentProcess()) Assert.Equal(atual.ProcessName, eu.Nome);
            var sono = Assert.Single(grupos, g => g.Nome == "sleep");
            Assert.Contains(a.Id, sono.Pids);
            Assert.Contains(b.Id, sono.Pids);
            Assert.Equal(sono.Pids.Length, sono.Instancias);
            // Only one group holds a's pid, so no process is counted twice.
            Assert.Single(grupos, g => g.Pids.Contains(a.Id));
        }
        finally { a.Kill(); b.Kill(); }
    }

    [Fact]
    public void Snapshot_mede_a_cpu_usada_na_janela_da_amostra()
    {
        // um processo de uma thread sempre ocupada = um núcleo inteiro de todos
        using var ocupado = Process.Start("sh", new[] { "-c", "exec yes > /dev/null" })!;
        try
        {
            // já ocupado antes da amostra: o tempo de antes dela não pode entrar na conta
            Thread.Sleep(1000);
            // With 4 cores the expected share is 25%, and the accepted range is 5% to 37.5%.
            var g = ProcessosService.Snapshot(500).Single(g => g.Pids.Contains(ocupado.Id));
            // sem a janela da amostra ou sem dividir pelos núcleos daria 100%
            Assert.InRange(g.CpuPct, 100.0 / Environment.ProcessorCount * 0.2, 100.0 / Environment.ProcessorCount * 1.5);
        }
        finally { ocupado.Kill(); }
    }

    [Fact]
    public void Finalizar_encerra_os_pids_e_conta_quantos_sairam()
    {
        using var p = Dormir();
        // The same pid is passed twice, yet n is 1: a process that exits is counted once.
        var (n, falhas) = ProcessosService.Finalizar(new[] { p.Id, p.Id });
        Assert.Equal(1, n);
        Assert.Empty(falhas);
        Assert.True(p.WaitForExit(3000));
    }
}
