/*
 * Licence details with remaining days and a machine field. Vitalicio is true when Plano equals
 * "vitalicio" in any letter case.
 */
namespace BelvaTia.Models;

public class LicencaInfo
{
    public string Chave { get; set; } = string.Empty;
    public string Plano { get; set; } = string.Empty;
    public DateTime Expira { get; set; }
    public int DiasRestantes { get; set; }
    public string Maquina { get; set; } = string.Empty;
    public bool Ativa { get; set; }
    public bool Revogada { get; set; }
    public bool Vitalicio => string.Equals(Plano, "vitalicio", StringComparison.OrdinalIgnoreCase);
}
