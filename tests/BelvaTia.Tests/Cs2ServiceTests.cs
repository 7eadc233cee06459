/*
 * Exercises Cs2Service's tuning plan. The tests build the plan from a hand-made Diag, rewrite the
 * launch line, produce cfg text, and write video settings and launch options into temp files while
 * filling a Backup. Every test calls Plano(d, true), so the JaOk and Selecionado flags depend only
 * on the values given here. The write tests then replay the Backup through GravarVideo or
 * GravarLaunch and compare the result with the original file text.
 */
using BelvaTia.Models;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class Cs2ServiceTests
{
    /// <summary>
    /// Each call creates a new folder under the temp path, so no test sees another test's files.
    /// </summary>
    static string PastaTemp()
    {
        var p = Path.Combine(Path.GetTempPath(), "belvatia-cs2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>
    /// Single throws if the title is missing or repeated, so every title used here must appear
    /// exactly once in the plan.
    /// </summary>
    static Cs2ItemLinha Item(List<Cs2ItemLinha> plano, string titulo) => plano.Single(i => i.Titulo == titulo);

    [Fact]
    public void Plano_marca_JaOk_o_que_ja_esta_no_valor_e_seleciona_o_resto()
    {
        var d = new Cs2Service.Diag
        {
            GpuNivel = 3, TelaHz = 60, TelaHzMax = 144, LaunchAtual = "-novid",
            ArquivosVideo = { "cs2_video.txt" },
            Video = { ["setting.mat_vsync"] = "0", ["setting.fullscreen"] = "0" },
        };
        var plano = Cs2Service.Plano(d, true);

        // An item is selected exactly when it is not already OK.
        Assert.All(plano, i => Assert.Equal(!i.JaOk, i.Selecionado));
        Assert.True(Item(plano, "Sincronização vertical (VSync)").JaOk);
        Assert.False(Item(plano, "Modo de tela").JaOk);
        Assert.True(plano.Single(i => i.Comando == "-novid").JaOk);
        Assert.False(plano.Single(i => i.Comando == "-nojoy").JaOk);
        var hz = plano.Single(i => i.Tipo == "windows-hz");
        // With TelaHz 60 and TelaHzMax 144, the refresh-rate item targets 144 and is not yet OK.
        Assert.Equal(144, hz.Hz);
        Assert.False(hz.JaOk);
    }

    [Fact]
    public void TransformarLaunch_poe_e_tira_flags_do_plano_e_mantem_as_do_usuario()
    {
        var d = new Cs2Service.Diag { LaunchAtual = "-novid -threads 4 -w 1280 -h 960 +exec autoexec +exec symebex_cs2" };
        var plano = Cs2Service.Plano(d, true);

        // With the cfg flag true, -threads 4 is dropped, the user's -w, -h and +exec autoexec
        // stay, and -nojoy is appended at the end. With false, +exec symebex_cs2 is removed as
        // well.
        Assert.Equal("-novid -w 1280 -h 960 +exec autoexec +exec symebex_cs2 -nojoy",
            Cs2Service.TransformarLaunch(d.LaunchAtual, plano, true));
        Assert.Equal("-novid -w 1280 -h 960 +exec autoexec -nojoy",
            Cs2Service.TransformarLaunch(d.LaunchAtual, plano, false));
        // Itens desmarcados não mudam nada.
        foreach (var i in plano) i.Selecionado = false;
        // Even with nothing selected, the padding spaces are trimmed and the line is otherwise
        // unchanged.
        Assert.Equal("-novid -threads 4 -w 1280 -h 960 +exec autoexec +exec symebex_cs2",
            Cs2Service.TransformarLaunch(" " + d.LaunchAtual + " ", plano, true));
    }

    [Fact]
    public void TextoCfg_so_quando_um_item_marcado_ainda_falta()
    {
        var d = new Cs2Service.Diag { LaunchAtual = "-novid", PastaCfg = PastaTemp() };
        var texto = Cs2Service.TextoCfg(Cs2Service.Plano(d, true));
        Assert.Contains("fps_max 0\r\n", texto);
        File.WriteAllText(Path.Combine(d.PastaCfg, "symebex_cs2.cfg"), texto);
        // Com o cfg já em dia, aplicar de novo não o regrava (o backup seria do próprio cfg).
        d.LaunchAtual = "-novid +exec symebex_cs2";
        // Once the cfg file matches and the launch line already runs it, TextoCfg returns null, so
        // the existing cfg is left alone.
        Assert.Null(Cs2Service.TextoCfg(Cs2Service.Plano(d, true)));
    }

    [Fact]
    public void AplicarVideo_grava_os_valores_e_o_backup_devolve_o_arquivo_original()
    {
        var pasta = PastaTemp();
        var arq = Path.Combine(pasta, "cs2_video.txt");
        var original = "\"video.cfg\"\r\n{\r\n\t\"Version\"\t\t\"15\"\r\n\t\"setting.mat_vsync\"\t\t\"1\"\r\n\t\"setting.fullscreen\"\t\t\"1\"\r\n}\r\n";
        File.WriteAllText(arq, original);
        var d = new Cs2Service.Diag
        {
            GpuNivel = 1, ArquivosVideo = { arq },
            Video = { ["setting.mat_vsync"] = "1", ["setting.fullscreen"] = "1" },
        };
        var plano = Cs2Service.Plano(d, true);
        var bk = new Cs2Service.Backup();

        // n must equal the number of video items not already OK. msaa_samples, which is absent
        // from the file, gets added before the closing brace.
        int n = Cs2Service.AplicarVideo(d, plano, bk);
        // Aplicar de novo não troca o original guardado.
        Cs2Service.AplicarVideo(d, plano, bk);

        Assert.Equal(plano.Count(i => i.Tipo == "video" && !i.JaOk), n);
        var texto = File.ReadAllText(arq);
        Assert.Contains("\t\"setting.mat_vsync\"\t\t\"0\"\r\n", texto);
        Assert.Contains("\t\"setting.fullscreen\"\t\t\"1\"\r\n", texto);
        Assert.Contains("\t\"setting.msaa_samples\"\t\t\"0\"\r\n", texto);
        Assert.EndsWith("}\r\n", texto);
        Assert.Equal("1", bk.Video[arq]["setting.mat_vsync"]);
        // A null backup value records that the key did not exist, so restoring the backup leaves
        // the key out and the file matches the original again.
        Assert.Null(bk.Video[arq]["setting.msaa_samples"]);

        // O backup real do usuário (se houver) volta no fim.
        var real = Cs2Service.TemBackup ? Cs2Service.LerBackup() : new Cs2Service.Backup();
        try
        {
            // An empty Backup counts as no backup: TemBackup turns false after it is saved.
            Cs2Service.SalvarBackup(bk);
            Assert.True(Cs2Service.TemBackup);
            var lido = Cs2Service.LerBackup();
            Cs2Service.GravarVideo(arq, lido.Video[arq]);
            Assert.Equal(original, File.ReadAllText(arq));
            Cs2Service.SalvarBackup(new Cs2Service.Backup());
            Assert.False(Cs2Service.TemBackup);
        }
        finally { Cs2Service.SalvarBackup(real); }
    }

    [Fact]
    public void AplicarLaunch_grava_nos_vdf_e_o_backup_devolve_a_linha_original()
    {
        var pasta = PastaTemp();
        // Builds a VDF whose "730" block holds whatever app730 adds after LastPlayed. An app "10"
        // with its own LaunchOptions sits next to it and must stay untouched.
        string Vdf(string nome, string app730)
        {
            var p = Path.Combine(pasta, nome);
            File.WriteAllText(p, "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n"
                + "\t\t\t\t\"apps\"\n\t\t\t\t{\n\t\t\t\t\t\"10\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-outro\"\n\t\t\t\t\t}\n"
                + "\t\t\t\t\t\"730\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LastPlayed\"\t\t\"1700000000\"\n" + app730
                + "\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
            return p;
        }
        // In the VDF text the inner quotes are escaped as \", while LaunchAtual holds the
        // unescaped form.
        var comLinha = Vdf("a.vdf", "\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-threads 4 +connect \\\"x\\\"\"\n");
        var semLinha = Vdf("b.vdf", "");
        var originalA = File.ReadAllText(comLinha);
        var d = new Cs2Service.Diag { LaunchAtual = "-threads 4 +connect \"x\"", Vdfs = { comLinha, semLinha } };
        var plano = Cs2Service.Plano(d, true);
        var bk = new Cs2Service.Backup();

        Assert.Equal(2, Cs2Service.AplicarLaunch(d, plano, false, bk));
        // A segunda aplicação (agora com o cfg) não troca a linha original guardada.
        Assert.Equal(2, Cs2Service.AplicarLaunch(d, plano, true, bk));

        // -threads 4 is removed, +connect stays, and the plan's flags follow in the order -novid
        // -nojoy +exec symebex_cs2.
        Assert.Contains("\t\t\t\t\t\t\"LaunchOptions\"\t\t\"+connect \\\"x\\\" -novid -nojoy +exec symebex_cs2\"\n", File.ReadAllText(comLinha));
        Assert.Contains("\t\t\t\t\t\t\"LastPlayed\"\t\t\"1700000000\"\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-novid -nojoy +exec symebex_cs2\"\n\t\t\t\t\t}",
            File.ReadAllText(semLinha));
        Assert.Contains("\"LaunchOptions\"\t\t\"-outro\"", File.ReadAllText(semLinha));
        Assert.Equal("-threads 4 +connect \"x\"", bk.Launch[comLinha]);
        // An empty string in bk.Launch marks a file that had no LaunchOptions line.
        Assert.Equal("", bk.Launch[semLinha]);

        // Replaying the backup gives the file that had a line its exact original text back.
        foreach (var (vdf, linha) in bk.Launch) Cs2Service.GravarLaunch(vdf, linha);
        Assert.Equal(originalA, File.ReadAllText(comLinha));
    }
}
