using System;
using System.Collections.Generic;
using System.IO;

namespace BelvaTia.Services;

/// <summary>Caminho alvo de uma limpeza: barra raiz de volume, caminhos que começam
/// com barra (UNC) e pastas de sistema/perfil. Sem pasta segura devolve vazio,
/// nunca uma raiz.</summary>
public static class CaminhoSeguro
{
    /// <summary>
    /// Built once, when the type is first used. Folders that resolve to 3 chars or fewer are never
    /// added, so an unresolved folder cannot put a root into the list.
    /// </summary>
    private static readonly string[] Proibidas = Montar();

    /// <summary>Tenta cada candidato a pasta temporária e devolve o primeiro seguro.
    /// Nenhum seguro → "" (sinal pra pular, nunca pra apagar o disco).</summary>
    public static string PastaTemp()
    {
        // Candidates are tried in order TEMP, TMP, GetTempPath, LocalAppData\Temp; the first one
        // accepted by PodeLimpar wins.
        foreach (var cand in new[]
        {
            Environment.GetEnvironmentVariable("TEMP") ?? "",
            Environment.GetEnvironmentVariable("TMP") ?? "",
            Seguro(() => Path.GetTempPath()),
            Seguro(() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")),
        })
        {
            // tira as aspas de uma variável entre aspas e a barra final de GetTempPath()
            var norm = (cand ?? "").Trim().Trim('"').TrimEnd('\\');
            if (PodeLimpar(norm)) return norm;
        }
        return "";
    }

    /// <summary>
    /// A thrown exception or null becomes "", which PodeLimpar always rejects.
    /// </summary>
    static string Seguro(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    static void AdicionarPasta(Environment.SpecialFolder f, List<string> pastas) { try { var s = Environment.GetFolderPath(f); if (s.Length > 3) pastas.Add(s.TrimEnd('\\')); } catch { } }

    /// <summary>True só se o caminho não é vazio, UNC, unidade curta, raiz de volume
    /// nem pasta de sistema/perfil.</summary>
    public static bool PodeLimpar(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return false;
        // Surrounding quotes are stripped, as when the path comes from a quoted variable.
        var t = caminho.Trim().Trim('"');
        // UNC ou caminho relativo à raiz da unidade atual
        if (t.StartsWith("\\")) return false;
        // "C:", "C:\" e afins: unidade curta nunca é alvo
        if (t.Length <= 3) return false;
        string full;
        // A relative path is resolved against the current directory; an invalid path is refused.
        try { full = Path.GetFullPath(t).TrimEnd('\\'); }
        catch { return false; }
        if (full.Length <= 2) return false;
        // Raiz do volume nunca é alvo
        string? raiz = null;
        try { raiz = Path.GetPathRoot(full); } catch { }
        // Catches paths that collapse to a root after resolution, such as "C:\x\..".
        if (raiz != null && string.Equals(full, raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
        // Only exact matches are refused. A subfolder of a listed folder passes, which is how
        // LocalAppData\Temp can be accepted.
        foreach (var p in Proibidas)
            if (string.Equals(full, p, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    static string[] Montar()
    {
        var pastas = new List<string>();
        AdicionarPasta(Environment.SpecialFolder.Windows, pastas);
        AdicionarPasta(Environment.SpecialFolder.System, pastas);
        AdicionarPasta(Environment.SpecialFolder.SystemX86, pastas);
        AdicionarPasta(Environment.SpecialFolder.ProgramFiles, pastas);
        AdicionarPasta(Environment.SpecialFolder.ProgramFilesX86, pastas);
        AdicionarPasta(Environment.SpecialFolder.CommonApplicationData, pastas);
        AdicionarPasta(Environment.SpecialFolder.UserProfile, pastas);
        AdicionarPasta(Environment.SpecialFolder.MyDocuments, pastas);
        AdicionarPasta(Environment.SpecialFolder.Desktop, pastas);
        AdicionarPasta(Environment.SpecialFolder.ApplicationData, pastas);
        AdicionarPasta(Environment.SpecialFolder.LocalApplicationData, pastas);
        // pasta-pai do perfil: nunca alvo válido
        try
        {
            // The folder holding all profiles, for example C:\Users.
            var up = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "";
            if (up.Length > 3) pastas.Add(up.TrimEnd('\\'));
        }
        catch { }
        return pastas.ToArray();
    }
}
