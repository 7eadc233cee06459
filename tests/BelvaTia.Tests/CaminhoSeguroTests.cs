/*
 * Checks that CaminhoSeguro.PodeLimpar refuses an empty path, a network share, a drive root and
 * the user profile folder, and allows a subfolder under the temp directory.
 */
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class CaminhoSeguroTests
{
    [Fact]
    public void PodeLimpar_recusa_raizes_UNC_e_pastas_do_perfil_mas_aceita_subpasta()
    {
        Assert.False(CaminhoSeguro.PodeLimpar(""));
        Assert.False(CaminhoSeguro.PodeLimpar("\\\\servidor\\share"));
        Assert.False(CaminhoSeguro.PodeLimpar("C:\\"));
        Assert.False(CaminhoSeguro.PodeLimpar(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        var sub = Path.Combine(Path.GetTempPath(), "belvatia-teste");
        Assert.True(CaminhoSeguro.PodeLimpar(sub));
    }
}
