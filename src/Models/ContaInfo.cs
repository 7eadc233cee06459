/*
 * Account data with its list of licence summaries, as plain settable properties with no change
 * notification.
 */
namespace BelvaTia.Models;

public class ContaInfo
{
    public string Token { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool UsouTeste { get; set; }
    public DateTime CriadoEm { get; set; }
    public List<LicencaResumo> Licencas { get; set; } = new();

    /// <summary>Inicial do nome/e-mail (avatar simples no app).</summary>
    public string Inicial
    {
        get
        {
            // Email is used when Nome is empty or whitespace, and "?" is returned when both are
            // blank. Example: Nome "" and Email "bob" give "B".
            var baseStr = !string.IsNullOrWhiteSpace(Nome) ? Nome : Email;
            return string.IsNullOrWhiteSpace(baseStr) ? "?" : baseStr.Substring(0, 1).ToUpperInvariant();
        }
    }
}

public class LicencaResumo
{
    public string Chave { get; set; } = string.Empty;
    public string Plano { get; set; } = string.Empty;
    public string Origem { get; set; } = string.Empty;
    public DateTime Expira { get; set; }
    public bool Revogada { get; set; }
    public bool Ativa { get; set; }
    /// <summary>
    /// Compares Plano with "vitalicio" ignoring case, so "VITALICIO" also counts. Expira is not
    /// consulted.
    /// </summary>
    public bool Vitalicio => string.Equals(Plano, "vitalicio", StringComparison.OrdinalIgnoreCase);
}
