/*
 * Network view rows. RedeLinha keeps raw device facts such as addresses, names, trust, latency and
 * limit. AtualizarVisual turns them into every displayed text, color and glyph in one pass, then
 * raises a single empty-name change. The display properties have private setters and are never
 * recomputed on their own, so AtualizarVisual must be called after any raw field changes.
 * RedeAdaptadorLinha and RotaLinha are plain display rows for adapters and route hops, with no
 * notification.
 */
using System.Windows;
using System.Windows.Media;

namespace BelvaTia.Models;

/// <summary>Um dispositivo da rede local.</summary>
public class RedeLinha : LinhaBase
{
    /// <summary>
    /// Parses a hex string as a code point and returns that single character. Example: "E967" gives
    /// U+E967. Non-hex text makes Convert.ToInt32 throw FormatException.
    /// </summary>
    private static string GlifoDe(string hex) => ((char)Convert.ToInt32(hex, 16)).ToString();

    public string Chave { get; set; } = "";
    public string IP { get; set; } = "";
    public string MAC { get; set; } = "";
    public string Host { get; set; } = "";
    public string Apelido { get; set; } = "";
    public string Fabricante { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string GlifoHex { get; set; } = "E967";
    public bool EsteComputador { get; set; }
    public bool Roteador { get; set; }
    public bool MacPrivado { get; set; }
    public string Confianca { get; set; } = ""; // "" | confiavel | desconhecido
    /// <summary>
    /// -1 means no ping result, and AtualizarVisual shows "sem ping" for any negative value.
    /// </summary>
    public int LatenciaMs { get; set; } = -1;
    public bool Online { get; set; }
    public int Limite { get; set; }       // Mbps, 0 = sem limite
    public long Ordem { get; set; }

    // Tudo o que a linha exibe, pronto após AtualizarVisual — o XAML só faz bind.
    public string Nome { get; private set; } = "";
    public string SubInfo { get; private set; } = "";
    public string OnlineCor { get; private set; } = "#3A414B";
    public double LinhaOpacidade { get; private set; } = 1;
    public string LatenciaTexto { get; private set; } = "";
    public string LatenciaCor { get; private set; } = "#5A616B";
    public string TipoTexto { get; private set; } = "";
    public string TrustTexto { get; private set; } = "";
    public string TrustGlifo { get; private set; } = "";
    public string TrustCor { get; private set; } = "";
    public string TrustFundo { get; private set; } = "";
    public string Glifo { get; private set; } = "";
    public string IconeCor { get; private set; } = "#8B929B";
    public string IconeBorda { get; private set; } = "#252C35";
    public bool NaoIdentificado { get; private set; }

    public void AtualizarVisual()
    {
        bool pc = EsteComputador, roteador = Roteador;
        // Null Confianca or Fabricante is turned into "" before the comparisons and Length checks
        // below.
        string confianca = Confianca ?? "", fabricante = Fabricante ?? "";

        // Name priority is Apelido, then Host, then the machine name for this PC, then "Roteador",
        // then the vendor plus " (sem nome)", else "Desconhecido". The vendor step is skipped when
        // the vendor contains Desconhecido or privado (case-sensitive). Example: empty Apelido and
        // Host, not PC or router, and Fabricante "Xyz" give "Xyz (sem nome)".
        Nome = Apelido.Length > 0 ? Apelido
             : Host.Length > 0 ? Host
             : pc ? Environment.MachineName
             : roteador ? "Roteador"
             : fabricante.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(fabricante, "Desconhecido|privado")
               ? fabricante + " (sem nome)" : "Desconhecido";

        // Example: Fabricante "Xyz" and Limite 100 give "  ·  Xyz  ·  limite 100 Mbps". With no
        // vendor and Limite 0 the text is empty.
        var subs = new List<string>();
        if (fabricante.Length > 0) subs.Add(fabricante);
        if (Limite > 0) subs.Add($"limite {Limite} Mbps");
        SubInfo = subs.Count > 0 ? "  ·  " + string.Join("  ·  ", subs) : "";

        OnlineCor = Online ? "#3FB950" : "#3A414B";
        // Offline rows are dimmed to 0.55 opacity.
        LinhaOpacidade = Online ? 1 : 0.55;

        // This PC overrides latency. Otherwise a negative value means no ping, and the color
        // limits are 50 and 120 ms inclusive. Example: 50 ms takes the first color, 51 the second
        // and 121 the third.
        if (pc) { LatenciaTexto = "ESTE PC"; LatenciaCor = "#6B737D"; }
        else if (LatenciaMs < 0) { LatenciaTexto = "sem ping"; LatenciaCor = "#5A616B"; }
        else { LatenciaTexto = LatenciaMs + " ms"; LatenciaCor = LatenciaMs <= 50 ? "#5FD37A" : LatenciaMs <= 120 ? "#F5C04A" : "#FF6B70"; }

        TipoTexto = Tipo;

        bool naoIdentificado = false;
        (string texto, string glifo, string cor, string fundo) =
            pc ? ("ESTE PC", "E977", "#7DD3F0", "#0F2530")
            : roteador ? ("ROTEADOR", "E839", "#7DD3F0", "#0F2530")
            : confianca == "confiavel" ? ("CONFIÁVEL", "E73E", "#5FD37A", "#14261A")
            : confianca == "desconhecido" ? ("SUSPEITO", "E7BA", "#FF6B70", "#2B1519")
            : ("NÃO IDENTIFICADO", "E9CE", "#F5C04A", "#2A2210");
        // True for every device that is not this PC, not a router and not trusted. That includes
        // "desconhecido" rows, which show the SUSPEITO badge.
        if (!pc && !roteador && confianca != "confiavel") naoIdentificado = true;
        TrustTexto = texto; TrustGlifo = GlifoDe(glifo); TrustCor = cor; TrustFundo = fundo;
        NaoIdentificado = naoIdentificado;

        // An empty GlifoHex falls back to the same code as the property's default.
        Glifo = GlifoDe(string.IsNullOrEmpty(GlifoHex) ? "E967" : GlifoHex);
        // The not-identified test comes first. It already excludes PC and router, so the second
        // branch is reached only by those two or by a trusted device.
        IconeCor = naoIdentificado ? "#F5C04A" : (roteador || pc) ? "#7DD3F0" : "#8B929B";
        // Only "desconhecido" rows get a distinct border.
        IconeBorda = confianca == "desconhecido" ? "#66FF6B70" : "#252C35";

        // The display properties have private setters and no notification of their own. This
        // single empty-name event is what makes the bound view pick up the new values.
        Raise(string.Empty);
    }
}

/// <summary>Um adaptador de rede.</summary>
public class RedeAdaptadorLinha
{
    public string Adaptador { get; set; } = "";
    public string Velocidade { get; set; } = "";
    public string IPv4 { get; set; } = "";
    public string Glifo { get; set; } = "";
    public string Cor { get; set; } = "";
    public string StatusTexto { get; set; } = "";
    public string StatusCor { get; set; } = "";
    public string StatusFundo { get; set; } = "";
    public double Opacidade { get; set; } = 1;
}

/// <summary>Um salto do rastreamento de rota.</summary>
public class RotaLinha
{
    public int Numero { get; set; }
    public string Ip { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Papel { get; set; } = "";
    public string PapelCor { get; set; } = "#8B929B";
    public string PapelFundo { get; set; } = "#1A1F25";
    public string MsTexto { get; set; } = "";
    public string MsCor { get; set; } = "#8B929B";
    public double Barra { get; set; }
    public string NoCor { get; set; } = "#3A414B";
    /// <summary>
    /// NoCorSombra is a Color struct rather than a hex string, and it defaults to Transparent.
    /// </summary>
    public Color NoCorSombra { get; set; } = Colors.Transparent;
    public string PerdaTexto { get; set; } = "";
    public string PerdaCor { get; set; } = "#8B929B";
    public string GargaloTexto { get; set; } = "";
    public Visibility GargaloVis { get; set; } = Visibility.Collapsed;
    /// <summary>Traço até o próximo salto; o último usa Hidden.</summary>
    public Visibility LinhaVis { get; set; } = Visibility.Visible;
    public string Borda { get; set; } = "#252C35";
    public string Fundo { get; set; } = "Transparent";
}
