using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelvaTia.Services;

/// <summary>Faixas de varredura (as que cruzam os cards enquanto o app busca algo) compartilhando UM relógio:
/// cada faixa é posicionada pela largura da janela e pela sua própria largura, e um único <c>DispatcherTimer</c>
/// move todas no mesmo tick. O relógio para com a janela escondida ou minimizada.</summary>
public static class VarreduraSync
{
    private static readonly Stopwatch Relogio = Stopwatch.StartNew();
    /// <summary>
    /// Weak references keep registration from holding elements alive; collected ones are removed in
    /// Quadro.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Faixas = new();
    private static DispatcherTimer? _timer;

    /// <summary>Duração de uma passada da faixa e pausa entre passadas, em segundos.</summary>
    private const double PassadaSeg = 7.0, PausaSeg = 2.0;

    /// <summary>Registra uma faixa; o relógio compartilhado é criado no primeiro registro.</summary>
    public static void Registrar(FrameworkElement faixa)
    {
        // Quadro writes X directly, so a missing or frozen transform is replaced, starting
        // off-screen.
        var tr = faixa.RenderTransform as TranslateTransform;
        if (tr is null || tr.IsFrozen)
            faixa.RenderTransform = new TranslateTransform(-10000, 0);
        Faixas.Add(new WeakReference<FrameworkElement>(faixa));
        // Only the first registration creates the timer and hooks the main window. If there is no
        // main window then, it never gets hooked.
        if (_timer is not null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = IntervaloQuadro };
        _timer.Tick += (_, _) => Quadro();
        _timer.Start();

        var janela = System.Windows.Application.Current?.MainWindow;
        if (janela is not null)
        {
            // The timer restarts only when the window is both visible and not minimized, back at
            // frame rate.
            janela.IsVisibleChanged += (_, _) => { if (!janela.IsVisible) _timer.Stop(); else if (janela.WindowState != WindowState.Minimized) { _timer.Interval = IntervaloQuadro; _timer.Start(); } };
            janela.StateChanged += (_, _) => { if (janela.WindowState == WindowState.Minimized) _timer.Stop(); else if (janela.IsVisible) { _timer.Interval = IntervaloQuadro; _timer.Start(); } };
        }
    }

    private static void Quadro()
    {
        const double CicloSeg = PassadaSeg + PausaSeg;
        // t cycles over 9 s: 20 s elapsed gives t = 2, partway through a 7 s pass.
        double t = Relogio.Elapsed.TotalSeconds % CicloSeg;
        bool ocioso = t >= PassadaSeg;    // pausa entre as passadas
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Faixas.Count - 1; i >= 0; i--)
        {
            if (!Faixas[i].TryGetTarget(out var faixa)) { Faixas.RemoveAt(i); continue; }    // elemento já coletado: sai da lista
            if (!faixa.IsVisible) continue;    // janela minimizada/página escondida: não refaz transforms à toa
            var tr = faixa.RenderTransform as TranslateTransform;
            if (tr is null) continue;
            var janela = Window.GetWindow(faixa);
            if (janela is null) continue;
            if (VisualTreeHelper.GetParent(faixa) is not UIElement pai) continue;    // ainda sem pai visual: tenta no próximo quadro
            double largura, larguraFaixa, origemX;
            try
            {
                largura = janela.ActualWidth;
                larguraFaixa = faixa.ActualWidth;
                origemX = pai.TranslatePoint(new System.Windows.Point(0, 0), janela).X + faixa.Margin.Left;
            }
            catch { continue; }
            // The stripe moves from −larguraFaixa to largura: largura 1000, larguraFaixa 200 and
            // t 3.5 give 0.5 × 1200 − 200 = 400.
            double xAlvo = ocioso ? largura + larguraFaixa     // na pausa, fica fora da janela, à direita
                                  : (t / PassadaSeg) * (largura + larguraFaixa) - larguraFaixa;
            // Turns the window position into an offset from the stripe's own layout origin.
            double deslocX = xAlvo - origemX;
            // Changes under 0.25 px are not written.
            if (Math.Abs(tr.X - deslocX) > 0.25) tr.X = deslocX;
        }
        if (_timer is not null)
        {
            // During the pause the timer sleeps until the cycle ends, at least 16 ms: t = 8 gives
            // 1 s.
            var intervalo = ocioso ? TimeSpan.FromSeconds(Math.Max(IntervaloQuadro.TotalSeconds, CicloSeg - t)) : IntervaloQuadro;
            if (_timer.Interval != intervalo) _timer.Interval = intervalo;
        }
    }

    /// <summary>Período do relógio compartilhado durante a passada (~60 quadros/s); na pausa ele dorme até a
    /// próxima passada (<seealso cref="Registrar"/>).</summary>
    private static readonly TimeSpan IntervaloQuadro = TimeSpan.FromMilliseconds(16);
}
