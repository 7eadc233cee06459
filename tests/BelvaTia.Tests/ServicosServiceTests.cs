using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class ServicosServiceTests
{
    [Fact]
    public void Acao_recusa_tudo_menos_iniciar_num_servico_essencial()
    {
        // A recusa vem antes de tocar no serviço, então roda sem Windows; o nome não diferencia caixa.
        foreach (var (op, tipo) in new[] { ("Parar", (string?)null), ("Reiniciar", null), ("Inicio", "Desativado") })
        {
            var ex = Assert.Throws<InvalidOperationException>(() => ServicosService.Acao("RpcSs", op, tipo));
            Assert.Contains("essencial", ex.Message);
        }
    }

    [Fact]
    public void ServicoInfo_usa_o_servico_pai_dos_por_usuario_e_o_catalogo_antes_da_origem()
    {
        // CDPUserSvc_93bf2 é o CDPUserSvc do catálogo, mesmo vindo marcado como de terceiro.
        var porUsuario = ServicosService.ServicoInfo("CDPUserSvc_93bf2", terceiro: true);
        Assert.True(porUsuario.Conhecido);
        Assert.NotEqual("Terceiro", porUsuario.Nivel);
        Assert.Equal("Terceiro", ServicosService.ServicoInfo("FabricanteQualquerSvc", terceiro: true).Nivel);
        Assert.Equal("Cuidado", ServicosService.ServicoInfo("FabricanteQualquerSvc", terceiro: false).Nivel);
    }
}
