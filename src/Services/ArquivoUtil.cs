using System.IO;
using System.Text;

namespace BelvaTia.Services;

/// <summary>Gravação atômica de texto: grava num .tmp e troca pelo original,
/// para não deixar arquivo truncado se a gravação for interrompida.</summary>
public static class ArquivoUtil
{
    public static void GravarSeguro(string caminho, string conteudo)
    {
        var pasta = Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        // The temp file sits next to the target, so Replace and Move stay on the same volume. Two
        // writers to one path share the same .tmp.
        var tmp = caminho + ".tmp";
        // UTF-8 without a BOM.
        File.WriteAllText(tmp, conteudo, new UTF8Encoding(false));
        // Replace: o original sobrevive INTEIRO se a gravação cai entre o
        // nascimento do .tmp e a troca.
        try
        {
            if (File.Exists(caminho)) File.Replace(tmp, caminho, null);
            else File.Move(tmp, caminho);
        }
        catch
        {
            // Fallback (montagem/redirecionamento sem Replace): Copy ainda
            // preserva o original se falhar.
            File.Copy(tmp, caminho, true);
            // A leftover .tmp is ignored; the next save overwrites it.
            try { File.Delete(tmp); } catch { }
        }
    }
}
