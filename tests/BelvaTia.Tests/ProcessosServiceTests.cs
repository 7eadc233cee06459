using System.Diagnostics;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class ProcessosServiceTests
{
    static Process Dormir() => Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;

    [Fact]
    public void Snapshot_agrupa_os_processos_da_maquina_por_nome()
    {
        using var a = Dormir();
        using var b = Dormir();
        try
        {
            var grupos = ProcessosService.Snapshot(100);

            Assert.Equal(grupos.Count, grupos.Select(g => g.Chave).Distinct().Count());
            var eu = Assert.Single(grupos, g => g.Pids.Contains(Environment.ProcessId));
            using (var atual = Process.GetCurrentProcess()) Assert.Equal(atual.ProcessName, eu.Nome);
            var sono = Assert.Single(grupos, g => g.Nome == "sleep");
            Assert.Contains(a.Id, sono.Pids);
            Assert.Contains(b.Id, sono.Pids);
            Assert.Equal(sono.Pids.Length, sono.Instancias);
            Assert.Single(grupos, g => g.Pids.Contains(a.Id));
        }
        finally { a.Kill(); b.Kill(); }
    }

    [Fact]
    public void Snapshot_mede_a_cpu_usada_na_janela_da_amostra()
    {
        using var fim = new CancellationTokenSource();
        var ocupado = new Thread(() => { while (!fim.IsCancellationRequested) { } });
        ocupado.Start();
        try
        {
            var eu = ProcessosService.Snapshot(500).Single(g => g.Pids.Contains(Environment.ProcessId));
            // uma thread ocupada = um núcleo inteiro; mesmo com a máquina carregada passa de 20% dele
            Assert.InRange(eu.CpuPct, 100.0 / Environment.ProcessorCount * 0.2, 100);
        }
        finally { fim.Cancel(); ocupado.Join(); }
    }

    [Fact]
    public void Finalizar_encerra_os_pids_e_conta_quantos_sairam()
    {
        using var p = Dormir();
        var (n, falhas) = ProcessosService.Finalizar(new[] { p.Id, p.Id });
        Assert.Equal(1, n);
        Assert.Empty(falhas);
        Assert.True(p.WaitForExit(3000));
    }
}
