/*
 * Checks that JogosService.ArquivoComando keeps only the first original across repeated writes, so
 * a single remove undoes every write.
 */
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class JogosServiceTests
{
    [Fact]
    public void ArquivoComando_remover_depois_de_gravar_duas_vezes_volta_ao_estado_original()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "belvatia-jogo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        try
        {
            // Sem arquivo antes: remover apaga o que foi gravado, não a primeira gravação.
            var novo = Path.Combine(pasta, "commandline.txt");
            // The second write must not replace the remembered original with the "-a" file.
            JogosService.ArquivoComando(novo, "-a", false);
            JogosService.ArquivoComando(novo, "-b", false);
            // "removido" means the tool created the file, so it is deleted and no file at all, not
            // even a backup, is left in the folder.
            Assert.Equal("removido", JogosService.ArquivoComando(novo, "", true));
            Assert.Empty(Directory.GetFiles(pasta));

            // Com arquivo antes: o original volta.
            var antigo = Path.Combine(pasta, "user.cfg");
            File.WriteAllText(antigo, "original");
            JogosService.ArquivoComando(antigo, "-a", false);
            JogosService.ArquivoComando(antigo, "-b", false);
            // "restaurado" means the text from before the writes comes back, and user.cfg is the
            // only file left.
            Assert.Equal("restaurado", JogosService.ArquivoComando(antigo, "", true));
            Assert.Equal("original", File.ReadAllText(antigo));
            Assert.Equal(new[] { antigo }, Directory.GetFiles(pasta));
        }
        finally { Directory.Delete(pasta, true); }
    }
}
