/*
 * Tests ZService, the ZBot logic. Entender maps free text to an Intencao, and EncontrarTela maps
 * an open request to a screen id. MontarPlanoAsync builds steps from an intent and a profile, and
 * ExecutarAsync runs them and splits the outcomes into Feitos and Falhas. The plan tests start a
 * real python3 child that holds memory, so there is a program to close, and they kill it in
 * finally whatever happens.
 */
using System.Diagnostics;
using BelvaTia.Models;
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class ZServiceTests
{
    /// <summary>
    /// The cases vary accents, punctuation and casing, and an off-topic question must fall to
    /// Desconhecida.
    /// </summary>
    [Theory]
    // os atalhos do ZBot
    [InlineData("otimize meu PC para jogar", ZService.Intencao.Jogos)]
    [InlineData("meu PC está lento", ZService.Intencao.Lento)]
    [InlineData("melhorar meu ping", ZService.Intencao.Ping)]
    [InlineData("limpar arquivos", ZService.Intencao.Limpar)]
    [InlineData("liberar memória", ZService.Intencao.Memoria)]
    [InlineData("atualizar drivers", ZService.Intencao.Drivers)]
    [InlineData("como está meu PC", ZService.Intencao.Relatorio)]
    [InlineData("fazer um diagnóstico", ZService.Intencao.Diagnostico)]
    [InlineData("o que está consumindo meu PC", ZService.Intencao.Processos)]
    [InlineData("programas na inicialização", ZService.Intencao.Inicializacao)]
    [InlineData("espaço nos discos", ZService.Intencao.Disco)]
    [InlineData("temperatura", ZService.Intencao.Temperatura)]
    [InlineData("criar ponto de restauração", ZService.Intencao.Restauracao)]
    [InlineData("me dá uma dica", ZService.Intencao.Dica)]
    [InlineData("desfazer tudo", ZService.Intencao.Desfazer)]
    // as frases do texto de Ajuda
    [InlineData("como está meu PC?", ZService.Intencao.Relatorio)]
    [InlineData("o que está pesando no PC?", ZService.Intencao.Processos)]
    [InlineData("o que abre com o Windows?", ZService.Intencao.Inicializacao)]
    [InlineData("meu IP", ZService.Intencao.RedeInfo)]
    [InlineData("há quanto tempo está ligado", ZService.Intencao.Uptime)]
    [InlineData("sou PRO?", ZService.Intencao.Licenca)]
    [InlineData("bateria", ZService.Intencao.Bateria)]
    [InlineData("abrir a limpeza", ZService.Intencao.Abrir)]
    // "abrir" sem tela: o ZBot pergunta "Qual tela?"
    [InlineData("abrir", ZService.Intencao.Abrir)]
    [InlineData("quero abrir uma tela", ZService.Intencao.Abrir)]
    [InlineData("uma dica", ZService.Intencao.Dica)]
    [InlineData("conta uma piada", ZService.Intencao.Piada)]
    [InlineData("Olá!", ZService.Intencao.Saudacao)]
    [InlineData("valeu", ZService.Intencao.Obrigado)]
    [InlineData("qual a capital da França", ZService.Intencao.Desconhecida)]
    public void Entender_leva_cada_pedido_a_sua_intencao(string pedido, ZService.Intencao esperada)
    {
        Assert.Equal(esperada, ZService.Entender(pedido));
    }

    [Fact]
    public void EncontrarTela_devolve_so_destinos_que_a_janela_aceita()
    {
        // Every id that EncontrarTela returns for the phrases below must be one of these,
        // including the two colon-suffixed Otimizacao ids.
        var aceitos = new[] { "Inicio", "Limpeza", "Processos", "Programas", "Servicos", "Rede", "Armazenamento",
            "Otimizacao", "Otimizacao:Turbo", "Otimizacao:Drivers", "Diagnostico", "Sistema", "Configuracoes", "Conta" };
        foreach (var pedido in new[] { "abrir a limpeza", "abre os drivers", "ir para o turbo", "abrir serviços",
                     "abrir configurações", "abrir minha conta", "abra o início", "abrir o diagnóstico", "abrir rede" })
        {
            var tela = ZService.EncontrarTela(pedido);
            Assert.NotNull(tela);
            Assert.Contains(tela.Value.Id, aceitos);
        }
        Assert.Equal("Otimizacao:Drivers", ZService.EncontrarTela("abre os drivers")?.Id);
        // A request with no matching screen gives null rather than some default screen.
        Assert.Null(ZService.EncontrarTela("abrir a geladeira"));
    }

    /// <summary>Processo de segundo plano com memória (entra nos candidatos a fechar).</summary>
    internal static Process Pesado() => Process.Start(new ProcessStartInfo("python3",
        "-c \"import time; x = b'1' * 80_000_000; time.sleep(60)\"") { UseShellExecute = false })!;

    [Fact]
    public async Task Plano_de_jogos_sem_licenca_bloqueia_as_etapas_PRO()
    {
        // Needs python3 to be startable. The child allocates 80,000,000 bytes and sleeps for a
        // minute.
        using var p = Pesado();
        try
        {
            // Gives the child time to allocate before the plan inspects running programs.
            Thread.Sleep(800);
            // The test expects no active local licence, so PRO steps must come back locked.
            Assert.False(LicencaService.GetLicencaLocal()?.Ativa ?? false);
            var plano = await ZService.MontarPlanoAsync(ZService.Intencao.Jogos, new ZService.Perfil());
            // There must be exactly one step of type programas, and it must list the child's pid
            // among the programs to close.
            var fechar = Assert.Single(plano.Passos, s => s.Tipo == "programas");
            Assert.Contains(fechar.Programas, b => b.Pids.Contains(p.Id));
            Assert.True(fechar.Pro);
            Assert.True(fechar.Bloqueado);
            // Without a licence, the locked flag matches the PRO flag on every step: free steps
            // stay open and PRO ones are locked.
            Assert.All(plano.Passos, s => Assert.Equal(s.Pro, s.Bloqueado));
        }
        finally { try { p.Kill(); } catch { } }
    }

    [Fact]
    public async Task ExecutarAsync_roda_so_o_que_esta_marcado_e_liberado()
    {
        using var p = Pesado();
        try
        {
            Thread.Sleep(300);
            // A hand-made row pointing at the child's pid, so the result does not depend on what a
            // process scan finds.
            var linha = new BpLinha { Nome = "python3", Descricao = "python3", Pids = new() { p.Id }, MemoriaMB = 80 };
            // Builds the same close step each time, varying only the three flags under test.
            ZService.Passo Passo(bool marcado, bool bloqueado, bool pro) =>
                new() { Tipo = "programas", Titulo = "fechar", Programas = new() { linha }, Marcado = marcado, Bloqueado = bloqueado, Pro = pro };
            var plano = new ZService.Plano();
            plano.Passos.Add(Passo(false, false, false));
            plano.Passos.Add(Passo(true, true, true));
            // PRO marcado e liberado na tela, mas sem licença: a execução confere de novo.
            plano.Passos.Add(Passo(true, false, true));
            var linhas = new List<string>();
            // Only the third step is attempted. It fails the licence check at run time, so nothing
            // is reported and the child keeps running.
            var r = await ZService.ExecutarAsync(plano, new Progresso(linhas));
            Assert.False(p.HasExited);
            Assert.Empty(r.Feitos);
            Assert.Single(r.Falhas);
            Assert.Empty(linhas);

            // A marked, unlocked, non-PRO step is the one that actually closes the child, giving
            // one entry in Feitos and one progress line.
            plano.Passos.Add(Passo(true, false, false));
            r = await ZService.ExecutarAsync(plano, new Progresso(linhas));
            // Allows up to five seconds for the child to end.
            Assert.True(p.WaitForExit(5000));
            Assert.Single(r.Feitos);
            Assert.Single(linhas);
        }
        finally { try { p.Kill(); } catch { } }
    }

    [Fact]
    public async Task ExecutarAsync_etapa_que_nao_mudou_nada_vai_para_as_falhas()
    {
        var plano = new ZService.Plano();
        // The row has no pids, so there is nothing to close. Both steps keep their default flags.
        plano.Passos.Add(new() { Tipo = "programas", Titulo = "fechar", Programas = new() { new BpLinha { Nome = "x", Descricao = "x" } } });
        plano.Passos.Add(new() { Tipo = "limpeza", Titulo = "limpar" });
        var r = await ZService.ExecutarAsync(plano, new Progresso(new List<string>()));
        Assert.Empty(r.Feitos);
        // Neither step changed anything, so each one is counted as a failure rather than as done.
        Assert.Equal(2, r.Falhas.Count);
    }

    /// <summary>IProgress síncrono (Progress&lt;T&gt; entrega depois, em outra thread).</summary>
    private sealed class Progresso(List<string> linhas) : IProgress<string>
    {
        /// <summary>
        /// Appends on the calling thread, so the list already holds every report when ExecutarAsync
        /// returns.
        /// </summary>
        public void Report(string valor) => linhas.Add(valor);
    }
}
