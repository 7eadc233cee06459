using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvaTia.Services;

public static partial class UiUtil
{
    /// <summary>Primeiro ícone grande do arquivo (exe, dll, ico), congelado para servir a qualquer thread;
    /// null se o arquivo não tem ícone ou não abre.</summary>
    private static ImageSource? ExtrairIcone(string caminho)
    {
        var grandes = new IntPtr[1];
        try
        {
            if (ExtractIconEx(caminho, 0, grandes, null, 1) == 0 || grandes[0] == IntPtr.Zero) return null;
            var img = Imaging.CreateBitmapSourceFromHIcon(grandes[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            img.Freeze();
            return img;
        }
        catch { return null; }
        // A imagem já copiou os pixels: o handle do ícone é liberado sempre.
        finally { if (grandes[0] != IntPtr.Zero) DestroyIcon(grandes[0]); }
    }
}
