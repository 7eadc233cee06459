using Newtonsoft.Json;

namespace BelvaTia.Services;

/// <summary>
/// Chaves canceladas pelo BelvaTia. A fonte é a própria conta (licencas[].revogada de /api/app/conta);
/// o que ela informa fica guardado neste PC, para a licença continuar cancelada mesmo depois de sair da conta.
/// </summary>
public static class RevogacaoService
{
    static readonly string ArquivoRevogadas = Path.Combine(PreferenciasService.PastaDados, "revogadas.json");
    static readonly object _trava = new();

    /// <summary>No início do app: atualiza a conta em segundo plano (sem travar a abertura) e guarda as revogações.</summary>
    public static void Iniciar() => _ = Task.Run(async () =>
    {
        try { if (ContaService.Logado) await ContaService.AtualizarAsync(); } catch { }
        EstaRevogada("");
    });

    /// <summary>A chave foi cancelada? Junta à lista guardada o que a conta local informa. Nunca lança.</summary>
    public static bool EstaRevogada(string chave)
    {
        try
        {
            lock (_trava)
            {
                HashSet<string> lista;
                try { lista = new(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(ArquivoRevogadas)) ?? new(), StringComparer.OrdinalIgnoreCase); }
                catch { lista = new(StringComparer.OrdinalIgnoreCase); }
                bool mudou = false;
                // A conta é a informação mais recente: revogada entra, reativada sai.
                foreach (var l in ContaService.ContaLocal()?.Licencas ?? new())
                    if (l.Chave.Length > 0) mudou |= l.Revogada ? lista.Add(l.Chave) : lista.Remove(l.Chave);
                // Falha ao gravar não muda a resposta desta leitura.
                if (mudou) try { ArquivoUtil.GravarSeguro(ArquivoRevogadas, JsonConvert.SerializeObject(lista)); } catch { }
                return lista.Contains(chave);
            }
        }
        catch { return false; }
    }
}
