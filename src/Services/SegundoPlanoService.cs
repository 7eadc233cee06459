using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace BelvaTia.Services;

/// <summary>Cópia única do app, ícone na bandeja quando a janela é fechada com o segundo plano
/// ligado, e a saída de verdade (o App roda com OnExplicitShutdown).</summary>
public static class SegundoPlanoService
{
    private const string NomeMutex = "BelvaTia_InstanciaUnica";
    private const string NomeSinal = "BelvaTia_MostrarJanela";
    private static Mutex? _mutex;
    private static EventWaitHandle? _sinal;
    private static Forms.NotifyIcon? _icone;
    private static bool _saiu;

    /// <summary>O app está encerrando de verdade (fechar a janela não esconde mais).</summary>
    public static bool Saindo { get; private set; }

    public static void MarcarSaindo() => Saindo = true;

    /// <summary>True se esta é a única cópia. Senão avisa a cópia aberta para mostrar a janela
    /// e devolve false.</summary>
    public static bool GarantirInstanciaUnica()
    {
        _mutex = new Mutex(true, NomeMutex, out bool primeira);
        _sinal = new EventWaitHandle(false, EventResetMode.AutoReset, NomeSinal);
        if (!primeira)
        {
            _sinal.Set();
            return false;
        }
        var sinal = _sinal;
        new Thread(() =>
        {
            while (sinal.WaitOne())
                Application.Current?.Dispatcher.BeginInvoke(Mostrar);
        }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>Esconde a janela no ícone da bandeja e libera as telas. O aviso aparece só
    /// na primeira vez.</summary>
    public static void Esconder(Window janela)
    {
        janela.Hide();
        (janela as MainWindow)?.Descarregar();
        if (_icone == null)
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Abrir o BelvaTia", null, (_, _) => Mostrar());
            menu.Items.Add("Sair", null, (_, _) => SairDeVez());
            _icone = new Forms.NotifyIcon
            {
                Text = "BelvaTia",
                Icon = IconeDoApp(),
                ContextMenuStrip = menu
            };
            _icone.DoubleClick += (_, _) => Mostrar();
        }
        _icone.Visible = true;
        var p = PreferenciasService.Atual();
        if (!p.AvisouSegundoPlano)
        {
            _icone.ShowBalloonTip(5000, "BelvaTia continua aberto",
                "O BelvaTia segue rodando aqui na bandeja. Clique duas vezes no ícone para abrir, ou use Sair para fechar de vez.",
                Forms.ToolTipIcon.Info);
            p.AvisouSegundoPlano = true;
            PreferenciasService.Salvar(p);
        }
    }

    private static System.Drawing.Icon IconeDoApp()
    {
        try { return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application; }
        catch { return System.Drawing.SystemIcons.Application; }
    }

    /// <summary>Mostra a janela principal (bandeja ou uma segunda cópia aberta).</summary>
    private static void Mostrar()
    {
        if (Saindo) return;
        if (_icone != null) _icone.Visible = false;
        (Application.Current?.MainWindow as MainWindow)?.VoltarDoSegundoPlano();
    }

    /// <summary>Encerra o app de vez. Só a primeira chamada conta (OnClosed chama de novo
    /// durante o Shutdown).</summary>
    public static void SairDeVez()
    {
        if (_saiu) return;
        _saiu = true;
        MarcarSaindo();
        if (_icone != null) { _icone.Visible = false; _icone.Dispose(); _icone = null; }
        Application.Current?.Shutdown();
    }

    /// <summary>Para os DispatcherTimers de uma tela que está sendo descarregada (e das telas
    /// que ela guarda em campos).</summary>
    public static void PararTimers(UserControl? tela)
    {
        if (tela == null) return;
        foreach (var campo in tela.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var valor = campo.GetValue(tela);
            if (valor is DispatcherTimer t) t.Stop();
            // Telas filhas (ex. o diagnóstico dentro de Sistema) também têm timers.
            else if (valor is UserControl filha && filha != tela) PararTimers(filha);
        }
    }
}
