using System.Management;

namespace BelvaTia.Services;

/// <summary>Consultas WMI mais suaves: resultado imediato, sem "rewind", e leitura defensiva.</summary>
public static class WmiUtil
{
    public static List<ManagementBaseObject> Consultar(string consulta)
    {
        var r = new List<ManagementBaseObject>();
        try
        {
            using var s = new ManagementObjectSearcher(consulta);
            // With these options the result can be enumerated only once.
            s.Options.ReturnImmediately = true;   // devolve já, sem esperar a consulta inteira
            s.Options.Rewindable = false;         // leitura única: é só pra contar/ler, nunca precisa voltar
            // Objects go to the caller undisposed; the caller releases them with Liberar.
            foreach (ManagementBaseObject o in s.Get()) r.Add(o);
        }
        catch { }
        return r;
    }

    /// <summary>
    /// A missing, null or unconvertible property gives "", 0 or an empty array instead of throwing.
    /// </summary>
    public static string Texto(ManagementBaseObject o, string campo) { try { return (Convert.ToString(o[campo]) ?? "").Trim(); } catch { return ""; } }
    public static long Numero(ManagementBaseObject o, string campo) { try { return Convert.ToInt64(o[campo] ?? 0); } catch { return 0; } }
    public static string[] Lista(ManagementBaseObject o, string campo) { try { return o[campo] as string[] ?? Array.Empty<string>(); } catch { return Array.Empty<string>(); } }

    public static void Liberar(IEnumerable<ManagementBaseObject> objetos)
    {
        // Each dispose is guarded so one failure does not stop the rest.
        foreach (var o in objetos) try { o.Dispose(); } catch { }
    }
}
