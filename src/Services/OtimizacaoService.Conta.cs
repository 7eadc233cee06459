using Newtonsoft.Json.Linq;
using BelvaTia.Models;

namespace BelvaTia.Services;

public static partial class OtimizacaoService
{
    /// <summary>Configuração da loja/licença lida de Config\belvatia.json, ao lado do executável.</summary>
    public class ConfigLicenca
    {
        public string ServidorUrl { get; set; } = "";
        /// <summary>Há servidor configurado (sem ele não há venda nem ativação online).</summary>
        public bool Configurado => ServidorUrl.Length > 0;
    }

    static readonly string ArquivoConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "belvatia.json");

    /// <summary>Lê o arquivo a cada chamada; arquivo ausente ou ilegível = não configurado.</summary>
    public static ConfigLicenca GetConfigLicenca()
    {
        try
        {
            var url = JObject.Parse(File.ReadAllText(ArquivoConfig))["ServidorUrl"]?.ToString() ?? "";
            // A trailing slash would double the one that starts every route.
            return new ConfigLicenca { ServidorUrl = url.Trim().TrimEnd('/') };
        }
        catch { return new ConfigLicenca(); }
    }

    /// <summary>Planos à venda ({id, porMes, total}), do servidor da conta.</summary>
    public static async Task<JArray> GetPlanosAsync()
    {
        var r = await ContaService.ChamarAsync("GET", "/api/app/planos");
        return r["planos"] as JArray ?? new JArray();
    }

    /// <summary>Ativa neste PC uma chave ZTX sem entrar na conta. O atestado devolvido passa pela conferência da assinatura.</summary>
    public static async Task<LicencaInfo> AtivarChaveAsync(string chave)
    {
        var r = await ContaService.ChamarAsync("POST", "/api/app/ativar-chave",
            new { maquina = LicencaService.GetMachineId(), chave = chave.Trim().ToUpperInvariant() });
        var token = r["token"]?.ToString() ?? "";
        if (token.Length == 0) throw new InvalidOperationException("O servidor não devolveu a licença desta chave. Tente de novo em alguns minutos.");
        return LicencaService.SaveLicencaLocal(r["chave"]?.ToString() ?? "", token);
    }
}
