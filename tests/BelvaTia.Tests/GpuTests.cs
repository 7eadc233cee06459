/*
 * A Linux-only test puts a fake GPU query script first on PATH, reads one live sample through
 * OtimizacaoService.LerGpuAoVivo, and then checks that PararMonitorGpu kills the still-running
 * script.
 */
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class GpuTests
{
    /// <summary>Um nvidia-smi falso no PATH (script de shell: só Linux) que escreve uma linha CSV por 0,2 s, como o modo contínuo.</summary>
    [Fact]
    public void LerGpuAoVivo_le_o_csv_do_nvidia_smi_e_PararMonitorGpu_encerra_o_processo()
    {
        if (!OperatingSystem.IsLinux()) return;
        var pasta = Directory.CreateTempSubdirectory("belvatia-smi").FullName;
        var smi = Path.Combine(pasta, "nvidia-smi");
        // The script writes its own PID next to itself before looping, so the test can later look
        // for that process under /proc.
        File.WriteAllText(smi, "#!/bin/sh\necho $$ > \"$0.pid\"\n" +
            "while true; do echo '37, 61, [N/A], 1410, 2100, 7000, 7001, 85.50, 170.00, 2048, 8192, P2, 3, 16, 4, [N/A]'; sleep 0.2; done\n");
        File.SetUnixFileMode(smi, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", pasta + Path.PathSeparator + path);
        try
        {
            Assert.True(OtimizacaoService.TemNvidiaSmi);
            var g = OtimizacaoService.LerGpuAoVivo();
            Assert.True(g.Ok);
            Assert.Equal(37, g.Uso);
            // Fields given as [N/A] map to null for numbers and to an empty string for text, as
            // Fan and PcieMax show.
            Assert.Null(g.Fan);
            Assert.Equal(85.5, g.Energia);
            Assert.Equal(8192, g.VramTotal);
            Assert.Equal("P2", g.Pstate);
            // Pcie joins two CSV fields, 3 and 16, into "Gen3 x16".
            Assert.Equal("Gen3 x16", g.Pcie);
            Assert.Equal("", g.PcieMax);
        }
        finally
        {
            OtimizacaoService.PararMonitorGpu();
            Environment.SetEnvironmentVariable("PATH", path);
        }
        var pid = File.ReadAllText(smi + ".pid").Trim();
        // The process may need a moment to exit after the kill, so /proc is polled for up to 3 s.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 3000));
        Directory.Delete(pasta, true);
    }
}
