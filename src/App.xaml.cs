using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using BelvaTia.Services;

namespace BelvaTia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Helper modes are checked before the single-instance check, so these copies run even
        // while the main app is open. The helper's return value becomes the process exit code.
        if (e.Args.Length >= 2 && e.Args[0] == ElevacaoService.Argumento)
        {
            Environment.Exit(ElevacaoService.ExecutarArquivo(e.Args[1]));
            return;
        }

        // Ajudante interno do HUD de FPS.
        if (e.Args.Length >= 2 && e.Args[0] == "--zt-hud-fps")
        {
            HudService.ExecutarAjudanteFps(e.Args[1]);
            Environment.Exit(0);
            return;
        }

        // Só uma cópia do BelvaTia roda por vez: se já houver uma, a cópia nova
        // encerra aqui.
        if (!SegundoPlanoService.GarantirInstanciaUnica())
        {
            Environment.Exit(0);
            return;
        }

        // Permanece aberto quando a janela principal é fechada.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Logout/desligamento/reinício do Windows: marca a saída real.
        SessionEnding += (_, _) => SegundoPlanoService.MarcarSaindo();

        base.OnStartup(e);

        // Cinto e suspensórios: qualquer exceção não tratada vai PRO LOG e avisa
        // o usuário (que nunca mais vê "erro silencioso"), em vez de derrubar
        // o app sem deixar rastro.
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the app running instead of letting WPF end it.
            args.Handled = true;
            Registrar(args.Exception);
            MessageBox.Show(
                "O BelvaTia encontrou um erro inesperado nesta ação, mas continua aberto.\n\n" +
                "Se o problema se repetir, mande o arquivo erros.log (Configurações → Abrir Pasta de Dados) para o suporte.\n\n" +
                "Detalhe: " + args.Exception.Message,
                "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            Registrar(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception. This one is only logged, with no dialog.
            if (args.ExceptionObject is Exception ex) Registrar(ex);
        };

        RevogacaoService.Iniciar();
    }

    // Sai do processo por completo mesmo com janelas abertas.
    protected override void OnExit(ExitEventArgs e)
    {
        try { SegundoPlanoService.MarcarSaindo(); } catch { }
        // Derruba a sobreposição de FPS.
        try { HudService.EncerrarParaSair(); } catch { }
        // Para o monitor de GPU.
        try { OtimizacaoService.PararMonitorGpu(); } catch { }
        try { base.OnExit(e); } catch { }
        // Forces the process to end with the given exit code even if windows or threads are still
        // alive.
        Environment.Exit(e.ApplicationExitCode);
    }

    /// <summary>
    /// Never throws, since it is called from the exception handlers.
    /// </summary>
    private static void Registrar(Exception ex)
    {
        try
        {
            var pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia");
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, "erros.log");
            // Rotação simples: se o log cresceu demais, recomeça.
            try
            {
                var info = new FileInfo(arquivo);
                // The log is deleted whole once it passes 200,000 bytes. If the delete fails, the
                // append is still attempted.
                if (info.Exists && info.Length > 200_000) info.Delete();
            }
            catch { }
            File.AppendAllText(arquivo,
                $"=== {DateTime.Now:dd/MM/yyyy HH:mm:ss} ==={Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
