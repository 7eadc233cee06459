using System.Collections.Concurrent;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace BelvaTia.Services;

/// <summary>Utilitários de interface: pincéis e ícones de arquivo, ambos reaproveitados (a interface pinta o tempo
/// todo e, antes, criava os mesmos mil vezes).</summary>
public static partial class UiUtil
{
    /// <summary>
    /// Keys ignore case, so "#ffffff" and "#FFFFFF" share one brush.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> Pinceis = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cor "#RRGGBB" (ou "#RGB") já como pincel congelado, reutilizado entre todas as vezes em que a tela
    /// pinta. Pode ser chamado de várias threads ao mesmo tempo. Cor inválida vira transparente.</summary>
    public static SolidColorBrush Cor(string? hex)
    {
        // Null maps to the "#00000000" key. Invalid strings are cached too, as transparent, so
        // they are not parsed again.
        return Pinceis.GetOrAdd(hex ?? "#00000000", h =>
        {
            SolidColorBrush p;
            try { p = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h)); }
            catch { p = new SolidColorBrush(System.Windows.Media.Colors.Transparent); }
            // A frozen brush can be read from any thread and shared by every element.
            p.Freeze();
            return p;
        });
    }

    private static readonly ConcurrentDictionary<string, System.Windows.Media.ImageSource> Icones = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Se o ícone daquele caminho já está no cache.</summary>
    public static bool IconeEmCache(string? caminho) => !string.IsNullOrEmpty(caminho) && Icones.ContainsKey(caminho);

    /// <summary>Ícone do arquivo, em cache por caminho; null para caminho vazio.</summary>
    public static System.Windows.Media.ImageSource? Icone(string? caminho)
        => string.IsNullOrEmpty(caminho) ? null : Icones.GetOrAdd(caminho, ExtrairIcone);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string arquivo, int indice, IntPtr[]? grandes, IntPtr[]? pequenos, uint n);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr h);
}
