/*
 * Checks RedeService in two ways: byte rates are formatted as bit rates, and a device saved by MAC
 * is merged with what is already stored. The device test writes to the real dispositivos.json
 * under PreferenciasService.PastaDados and restores that file afterward.
 */
using BelvaTia.Services;
using Xunit;

namespace BelvaTia.Tests;

public class RedeServiceTests
{
    [Fact]
    public void FormatarTaxa_converte_bytes_por_segundo_em_bits_com_a_unidade_certa()
    {
        // 1,550,000 bytes/s × 8 = 12,400,000 bits/s, shown with a decimal comma.
        Assert.Equal("12,4 Mbps", RedeService.FormatarTaxa(1_550_000));
        Assert.Equal("12 Mbps", RedeService.FormatarTaxa(1_550_000, curto: true));
        // 500 bytes/s × 8 = 4,000 bits/s stays in Kbps and keeps its decimal even in short form.
        Assert.Equal("4,0 Kbps", RedeService.FormatarTaxa(500, curto: true));
        Assert.Equal("1,2 Gbps", RedeService.FormatarTaxa(150_000_000));
        // A negative rate comes out as zero.
        Assert.Equal("0,0 Kbps", RedeService.FormatarTaxa(-10));
    }

    [Fact]
    public void SalvarDispositivo_mescla_com_o_guardado_null_e_menos_um_mantem()
    {
        var arq = Path.Combine(PreferenciasService.PastaDados, "dispositivos.json");
        // Saves the current file so the finally block can put it back, or delete the test's copy
        // if there was none.
        var antes = File.Exists(arq) ? File.ReadAllText(arq) : null;
        try
        {
            const string mac = "02:B1:7A:00:00:01";
            // With nothing stored yet, -1 comes back as 0 and a null tag stays null.
            Assert.Equal(("TV da sala", (string?)null, 0), RedeService.SalvarDispositivo(mac, "TV da sala", null, -1));
            Assert.Equal(("TV da sala", "confiavel", 5), RedeService.SalvarDispositivo(mac, null, "confiavel", 5));
            // outro formato do mesmo MAC acha o mesmo registro
            Assert.Equal(("TV da sala", "confiavel", 5), RedeService.SalvarDispositivo("02-b1-7a-00-00-01", null, null, -1));
            // An empty name clears the stored name to null, and 0 is stored as a real value
            // instead of keeping 5.
            Assert.Equal(((string?)null, "confiavel", 0), RedeService.SalvarDispositivo(mac, "", null, 0));
        }
        finally
        {
            if (antes != null) File.WriteAllText(arq, antes);
            else File.Delete(arq);
        }
    }
}
