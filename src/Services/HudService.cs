using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace BelvaTia.Services;

/// <summary>HUD de FPS: uma janelinha por cima de tudo (clicável-através) alimentada por uma cópia
/// auxiliar do BelvaTia (<c>--zt-hud-fps &lt;pipe&gt;</c>) que conta os presents DXGI/D3D9 por ETW.</summary>
public static class HudService
{
    private static Window? _janela;
    private static TextBlock? _texto;
    private static NamedPipeServerStream? _pipe;

    // Provedores ETW e os ids dos eventos Present_Start (os que marcam um quadro).
    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");

    /// <summary>Mostra ou esconde o HUD conforme Preferencias.HudAtivo. Nunca lança.</summary>
    public static void Aplicar()
    {
        try
        {
            if (!PreferenciasService.Atual().HudAtivo) { Parar(); return; }
            if (_janela != null) return;
            AbrirJanela();
            IniciarAjudante();
        }
        catch { try { Parar(); } catch { } }
    }

    /// <summary>Fecha a sobreposição e encerra o ajudante (saída do app).</summary>
    public static void EncerrarParaSair() => Parar();

    private static void Parar()
    {
        // Fechar o pipe faz a escrita do ajudante falhar, e ele sai sozinho (parando a sessão
        // ETW; matar o processo deixaria a sessão aberta no sistema).
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        _janela?.Close();
        _janela = null;
        _texto = null;
    }

    private static void AbrirJanela()
    {
        _texto = new TextBlock
        {
            Text = "FPS --",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5F, 0xD3, 0x7A))
        };
        _janela = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Left = 12,
            Top = 12,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x0C, 0x0F, 0x13)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                Child = _texto
            }
        };
        // Clicável-através: o mouse passa pela janela para o jogo.
        _janela.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_janela!).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE)
                | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
        _janela.Show();
    }

    /// <summary>Cria o pipe, inicia a cópia auxiliar e passa cada linha lida para o texto do HUD.</summary>
    private static void IniciarAjudante()
    {
        string nome = $"BelvaTia_hud_{Environment.ProcessId}_{Environment.TickCount64}";
        var pipe = new NamedPipeServerStream(nome, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _pipe = pipe;
        // A sessão ETW pede administrador: sem ele, a cópia auxiliar é pedida pelo UAC, como no ElevacaoService.
        bool admin = ElevacaoService.EhAdmin();
        var texto = _texto!;
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--zt-hud-fps {nome}")
                { UseShellExecute = !admin, Verb = admin ? "" : "runas", CreateNoWindow = true })?.Dispose();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = o usuário recusou o UAC: o HUD fica aberto dizendo por que não mede.
            texto.Text = "FPS -- (admin negado)";
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await pipe.WaitForConnectionAsync();
                using var leitor = new StreamReader(pipe);
                string? linha;
                while ((linha = await leitor.ReadLineAsync()) != null)
                {
                    // "fps|processo", ou "-1|motivo" quando a medição não pôde começar.
                    var p = linha.Split('|', 2);
                    string mostrar = p[0] == "-1" ? "FPS -- (" + (p.Length > 1 ? p[1] : "") + ")"
                        : p[0] == "0" ? "FPS --" : $"FPS {p[0]}" + (p.Length > 1 && p[1].Length > 0 ? "  " + p[1] : "");
                    _ = texto.Dispatcher.BeginInvoke(() => texto.Text = mostrar);
                }
            }
            catch { }
        });
    }

    /// <summary>Corpo da cópia auxiliar: conta os presents do processo em primeiro plano e manda
    /// "fps|processo" a cada segundo pelo pipe <paramref name="nomePipe"/>, até o pipe fechar (HUD
    /// desligado ou programa principal encerrado).</summary>
    public static void ExecutarAjudanteFps(string nomePipe)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", nomePipe, PipeDirection.Out);
            pipe.Connect(5000);
            using var escritor = new StreamWriter(pipe) { AutoFlush = true };
            var quadros = new ConcurrentDictionary<int, int>();
            TraceEventSession sessao;
            try
            {
                // Nome fixo: uma sessão que sobrou de um ajudante anterior é parada e recriada pelo
                // TraceEvent (não é reaproveitada), então nunca ficam duas.
                sessao = new TraceEventSession("BelvaTia_HudFps") { StopOnDispose = true };
                sessao.EnableProvider(Dxgi);
                sessao.EnableProvider(D3d9);
            }
            catch (Exception ex)
            {
                // Sessão ETW pede administrador: avisa o HUD até o pipe fechar.
                string motivo = ex is UnauthorizedAccessException ? "requer admin" : "sem ETW";
                while (true) { escritor.WriteLine("-1|" + motivo); Thread.Sleep(1000); }
            }
            using (sessao)
            {
                sessao.Source.AllEvents += ev =>
                {
                    int id = (int)ev.ID;
                    if ((ev.ProviderGuid == Dxgi && (id == 42 || id == 55)) || (ev.ProviderGuid == D3d9 && id == 1))
                        quadros.AddOrUpdate(ev.ProcessID, 1, (_, n) => n + 1);
                };
                new Thread(() => { try { sessao.Source.Process(); } catch { } }) { IsBackground = true }.Start();
                var relogio = Stopwatch.StartNew();
                while (true)
                {
                    Thread.Sleep(1000);
                    GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                    double seg = relogio.Elapsed.TotalSeconds;
                    relogio.Restart();
                    int n = quadros.TryGetValue((int)pid, out var q) ? q : 0;
                    quadros.Clear();
                    string nome = "";
                    try { if (n > 0) nome = Process.GetProcessById((int)pid).ProcessName; } catch { }
                    // Escrever num pipe fechado lança IOException e encerra o laço.
                    escritor.WriteLine($"{Math.Round(n / seg)}|{nome}");
                }
            }
        }
        catch { }
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
}
