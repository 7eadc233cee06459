/*
 * Runs an animated chat mascot with a conversation panel that takes plain-language requests about
 * the PC. Text typed in the box or picked from a suggestion chip goes to ProcessarAsync, which has
 * ZService.Entender classify it and then runs the branch for that intent. The longer branches show
 * a "typing" bubble, await a ZService call, swap the bubble for the answer and recolor the whole
 * mascot through DefinirHumor. Flows that change the PC stop on a TaskCompletionSource that
 * buttons inside a card complete, and _ocupado stays true meanwhile so no second request can
 * start. The PC profile is cached for 60 seconds and dropped after any change, and several timers
 * drive blinking, a periodic pulse and the return to the idle mood.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BelvaTia.Services;
using BelvaTia.Views;

namespace BelvaTia.Views;

/// <summary>
/// O Z — mascote BOT (anel spinner + olhos quadrados piscando). O humor recolore o herói
/// INTEIRO; em "pensando" os olhos varrem de lado a lado — o Z "lê" a tela.
/// Abre um painel central de conversa com plano propose→confirm→execute + desfazer.
/// </summary>
public partial class ZBot : UserControl
{
    /// <summary>
    /// Used only to pick a random interval before each blink.
    /// </summary>
    private readonly Random _rnd = new();
    /// <summary>
    /// Runs as a one-shot timer: AgendarPiscada sets a new interval and starts it, and Piscar stops
    /// it before the next one is scheduled.
    /// </summary>
    private readonly DispatcherTimer _piscar = new();
    /// <summary>
    /// Pulses the closed capsule every 14 s to draw attention; it is stopped while the panel is
    /// open and while the window is minimized or hidden.
    /// </summary>
    private readonly DispatcherTimer _chamar = new() { Interval = TimeSpan.FromSeconds(14) };
    /// <summary>
    /// One-shot timer that DefinirHumor restarts for Sucesso and Erro, so those moods fall back to
    /// Parado after 4 s unless another mood is set first.
    /// </summary>
    private readonly DispatcherTimer _voltarAoNormal = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Spins the ring path; its angle is animated only while the mood has a non-zero spin period.
    /// </summary>
    private readonly RotateTransform _giro = new();
    /// <summary>
    /// One scale transform for both eyes, so a single ScaleY animation makes both eyes blink
    /// together.
    /// </summary>
    private readonly ScaleTransform _olhos = new(1, 1);
    /// <summary>
    /// Shared horizontal offset for both eyes, animated only in the Pensando mood.
    /// </summary>
    private readonly TranslateTransform _olhar = new();
    /// <summary>
    /// Holds every typing bubble still in the chat, so the catch and finally blocks can remove them
    /// when an exception skips the normal Remover call.
    /// </summary>
    private readonly List<FrameworkElement> _digitando = [];
    /// <summary>
    /// _ocupado is true from the start of a request until ProcessarAsync's finally, including while
    /// a confirmation question waits; _saudou records whether the current conversation has already
    /// shown the greeting.
    /// </summary>
    private bool _ocupado, _saudou;
    /// <summary>
    /// Together with a null _perfil, MinValue makes the first PerfilAsync call run the analysis.
    /// </summary>
    private DateTime _perfilEm = DateTime.MinValue;
    /// <summary>
    /// Cached PC profile; the flows that change the PC set it to null so the next request measures
    /// again.
    /// </summary>
    private ZService.Perfil? _perfil;

    /// <summary>
    /// Parado is the fall-through case in every mood switch, so any mood not listed gets the idle
    /// look.
    /// </summary>
    private enum Humor { Parado, Pensando, Trabalhando, Sucesso, Erro }

    /// <summary>
    /// Each pair holds the chip text (emoji, two spaces, label) and the phrase that is classified;
    /// the chat shows the label with the emoji removed, not the phrase.
    /// </summary>
    private static readonly (string Texto, string Pedido)[] Sugestoes =
    {
        ("🎮  Otimizar para jogos", "otimize meu PC para jogar"),
        ("🐢  Meu PC está lento", "meu PC está lento"),
        ("📶  Melhorar meu ping", "melhorar meu ping"),
        ("🧹  Limpar arquivos", "limpar arquivos"),
        ("🧠  Liberar memória", "liberar memória"),
        ("🔧  Atualizar drivers", "atualizar drivers"),
        ("📊  Como está meu PC?", "como está meu PC"),
        ("🩺  Diagnóstico", "fazer um diagnóstico"),
        ("⚙  O que está pesando?", "o que está consumindo meu PC"),
        ("🚀  Inicialização", "programas na inicialização"),
        ("💽  Espaço nos discos", "espaço nos discos"),
        ("🌡  Temperatura", "temperatura"),
        ("🛟  Ponto de restauração", "criar ponto de restauração"),
        ("💡  Dica", "me dá uma dica"),
        ("↩  Desfazer tudo", "desfazer tudo"),
    };

    /// <summary>
    /// Wires input, chips and timers here; animations start only on Loaded, once the control sits
    /// in a window.
    /// </summary>
    public ZBot()
    {
        InitializeComponent();

        // olhos: escala (largura fixa / altura piscando) + translação (olhar lateral só no pensando)
        var transformOlhos = new TransformGroup();
        // Scale comes before translation in the group, and both eyes get this same group, so the
        // blink and the sideways glance always affect both eyes together.
        transformOlhos.Children.Add(_olhos);
        transformOlhos.Children.Add(_olhar);
        rcZOlhoE.RenderTransform = transformOlhos;
        rcZOlhoD.RenderTransform = transformOlhos;
        // The ring gets its own rotation transform, independent of the eyes.
        pathZAnel.RenderTransform = _giro;

        // The capsule button toggles the panel: it opens it when hidden and closes it when
        // visible.
        btnZ.Click += (_, _) => AlternarPainel();
        btnZFechar.Click += (_, _) => FecharPainel();
        btnZNova.Click += (_, _) => NovaConversa();
        // The async lambda is awaited only inside the handler, so the click returns at once while
        // EnviarAsync runs on the UI thread.
        btnZEnviar.Click += async (_, _) => await EnviarAsync();
        // The placeholder hint is shown only while the box is empty, including after EnviarAsync
        // clears it.
        tbZ.TextChanged += (_, _) => txtZDica.Visibility = tbZ.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Marking the key as handled stops the text box from processing Enter or Escape any
        // further; every other key is left alone.
        tbZ.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await EnviarAsync(); }
            else if (e.Key == Key.Escape) { e.Handled = true; FecharPainel(); }
        };
        // The shortcuts header toggles the chip panel, which stays collapsed until it is opened.
        btnZAtalhos.Click += (_, _) => AlternarAtalhos();

        // chips de pergunta comum (opcionais, escondidos por padrão)
        foreach (var (texto, pedido) in Sugestoes)
        {
            // FindResource throws if no "ZChip" style can be found, so the XAML resources must be
            // loaded before this loop runs.
            var chip = new Button { Content = texto, Style = (Style)FindResource("ZChip") };
            chip.Click += async (_, _) =>
            {
                // The chip panel closes before the request runs, so the answer is not pushed down
                // by the chips.
                AlternarAtalhos(false);
                // The label is cut after the first space and trimmed: "🎮  Otimizar para jogos" has
                // its first space just after the emoji, and trimming removes the second space, so
                // the user bubble reads "Otimizar para jogos" while "otimize meu PC para jogar" is
                // what gets classified.
                await ProcessarAsync(pedido, texto[(texto.IndexOf(' ') + 1)..].Trim());
            };
            pnlZChips.Children.Add(chip);
        }

        // Each tick blinks once and schedules the next blink at a new random interval.
        _piscar.Tick += (_, _) => Piscar();
        _chamar.Tick += (_, _) => Pulsar();
        // The timer stops itself on its first tick, so the return to idle happens only once per
        // Sucesso or Erro.
        _voltarAoNormal.Tick += (_, _) => { _voltarAoNormal.Stop(); DefinirHumor(Humor.Parado); };

        // The mood is applied first so the ring, colors and labels are right before the timers
        // start and the first-run balloon is considered.
        Loaded += (_, _) =>
        {
            DefinirHumor(Humor.Parado); // animações + anel + rótulo do humor atual
            Animar(true);
            MostrarBalaoInicial();

            // pausa respiração/piscada quando a janela minimiza/oculta (menos CPU ocioso)
            var w = Window.GetWindow(this);
            // GetWindow returns null when the control is not hosted in a window; the control then
            // animates without the minimize and visibility pause.
            if (w != null)
            {
                // Both handlers check the same condition, visible and not minimized, so whichever
                // event fires, the timers match the window's current state.
                w.StateChanged += (_, _) => Animar(w.WindowState != WindowState.Minimized && w.IsVisible);
                w.IsVisibleChanged += (_, _) => Animar(w.IsVisible && w.WindowState != WindowState.Minimized);
            }
        };
        // Stops the blink and pulse timers when the control leaves the visual tree.
        Unloaded += (_, _) => Animar(false);
    }

    /// <summary>
    /// Parses a hex color through UiUtil so every bubble and label builds its colors the same way.
    /// </summary>
    private static System.Windows.Media.Brush Cor(string hex) => UiUtil.Cor(hex);

    /// <summary>
    /// Null when the host window is not a MainWindow; every navigation button calls through ?. and
    /// then does nothing.
    /// </summary>
    private MainWindow? Janela => Window.GetWindow(this) as MainWindow;

    /// <summary>
    /// With no argument it toggles the chip panel, and true or false force a state:
    /// AlternarAtalhos() on a collapsed panel shows it and turns the arrow to "▾", while
    /// AlternarAtalhos(false) always hides it.
    /// </summary>
    private void AlternarAtalhos(bool? abrir = null)
    {
        var mostrar = abrir ?? pnlZChips.Visibility != Visibility.Visible;
        pnlZChips.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        txtZAtalhosSeta.Text = mostrar ? "▾" : "▸";
    }

    // ———————— humor: uma paleta inteira, em vez de troca pontual do rótulo ————————
    private void DefinirHumor(Humor h)
    {
        // Each mood maps to a full palette: a gradient start, a gradient end, an outline color, an
        // eye color and girarEm, the ring's seconds per turn, where 0 means the ring is hidden and
        // still; Pensando turns once every 1.8 s and Trabalhando twice as fast, every 0.9 s.
        var paleta = h switch
        {
            Humor.Pensando    => (corT: "#5BD1F5", primaria: "#1E7FA8", anel: "#CFF0FF", olho: "#D8F6FF", girarEm: 1.8),
            Humor.Trabalhando => (corT: "#F8CB63", primaria: "#B07C10", anel: "#FFEDC2", olho: "#FFE8A8", girarEm: 0.9),
            Humor.Sucesso     => (corT: "#57CF6B", primaria: "#1F7A33", anel: "#CBF3D3", olho: "#B6F5C4", girarEm: 0.0),
            Humor.Erro        => (corT: "#FF8085", primaria: "#A32E32", anel: "#FFD2D4", olho: "#FFD9DA", girarEm: 0.0),
            _                 => (corT: "#F05A5F", primaria: "#A32E32", anel: "#FFA3A6", olho: "#7FE3FF", girarEm: 0.0),
        };

        // cápsula inteira no tom do humor (gradiente + borda + brilho)
        var grad = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
        // ColorConverter turns the hex string into a Color for the gradient stop, because
        // GradientStop takes a Color rather than a brush.
        grad.GradientStops.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString(paleta.corT), 0));
        grad.GradientStops.Add(new GradientStop((System.Windows.Media.Color)ColorConverter.ConvertFromString(paleta.primaria), 1));
        // A frozen brush can no longer be changed; a fresh gradient is built on every mood change.
        grad.Freeze();
        bdZCapsula.Background = grad;
        bdZCapsula.BorderBrush = Cor(paleta.anel);
        fxZ.Color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(paleta.corT);

        // corpo, orelhas, antena e peito → cor de contorno; brilho do peito → cor do anel
        var contorno = Cor(paleta.anel);
        // One outline brush is shared by all these shapes through chained assignment, so the body
        // parts always match.
        rcZCabeca.Stroke = rcZTronco.Stroke = rcZBracoE.Stroke = rcZBracoD.Stroke = contorno;
        rcZAntena.Fill = rcZOrelhaE.Fill = rcZOrelhaD.Fill = contorno;
        pathZHex.Stroke = txtZLetra.Foreground = contorno;
        fxZPeito.Color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(paleta.anel);

        // olhos e ponta da antena → cor do olho
        var brilho = Cor(paleta.olho);
        // The eyes and the antenna tip share the eye color, which differs from the outline.
        rcZOlhoE.Fill = rcZOlhoD.Fill = elZAntenaPonta.Fill = brilho;
        fxZAntena.Color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(paleta.olho);

        // anel spinner (mais veloz = mais ocupado)
        var girando = paleta.girarEm > 0;
        // The ring fades to 0.85 or to 0 over 220 ms instead of being collapsed, so it keeps its
        // layout slot.
        pathZAnel.BeginAnimation(OpacityProperty, new DoubleAnimation(girando ? 0.85 : 0, TimeSpan.FromMilliseconds(220)));
        // Passing null removes the running animation, and the angle goes back to its base value,
        // so the ring stops when the mood is not busy.
        _giro.BeginAnimation(RotateTransform.AngleProperty, girando
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(paleta.girarEm)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);

        // "lendo a tela": os olhos varrem de um lado ao outro só enquanto pensa
        _olhar.BeginAnimation(TranslateTransform.XProperty, h == Humor.Pensando
            ? new DoubleAnimation(-2.5, 2.5, TimeSpan.FromSeconds(0.7))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() }
            : null);

        // ponta da antena pulsa enquanto o anel gira
        elZAntenaPonta.BeginAnimation(OpacityProperty, girando
            ? new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(0.55)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);

        // rótulo permanente: curto e CONSISTENTE (painel e cápsula). O pedido real aparece na linha de status abaixo do chat.
        txtZRotulo.Text = h switch
        {
            Humor.Pensando => "ANALISANDO",
            Humor.Trabalhando => "OTIMIZANDO",
            Humor.Sucesso => "PRONTO!",
            Humor.Erro => "ATENÇÃO",
            _ => "FALE COM O Z",
        };
        // The small status line says ONLINE when idle and follows the mood otherwise; its dot
        // shares the same brush.
        txtZStatus.Text = h switch
        {
            Humor.Pensando => "ANALISANDO...",
            Humor.Trabalhando => "TRABALHANDO...",
            Humor.Sucesso => "PRONTO",
            Humor.Erro => "ATENÇÃO",
            _ => "ONLINE",
        };
        // The idle mood uses a fixed green for status, because the idle palette's main color is
        // red and would look like an error.
        txtZStatus.Foreground = elZStatus.Fill = Cor(h == Humor.Parado ? "#5FD37A" : paleta.corT);

        // humor temporário (sucesso/erro) volta sozinho ao normal em 4s.
        _voltarAoNormal.Stop();
        // Stopping before a possible start resets the 4 s countdown, so a second Sucesso restarts
        // the full delay and any other mood cancels a pending return.
        if (h is Humor.Sucesso or Humor.Erro) _voltarAoNormal.Start();
    }

    // ———————— animações contínuas (respiração + piscada) ————————
    private void Pulsar()
    {
        // No pulse while the panel is open or the control is hidden; the timer keeps ticking, but
        // the ticks do nothing.
        if (bdPainel.Visibility == Visibility.Visible || !IsVisible) return;
        var dur = TimeSpan.FromMilliseconds(620);
        var ease = new SineEase();
        // Grows to 105.5% and back with AutoReverse, 620 ms each way, so one pulse lasts about
        // 1.24 s, while the glow's blur goes from 22 to 34 and back over the same time.
        stZ.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.055, dur) { AutoReverse = true, EasingFunction = ease });
        stZ.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 1.055, dur) { AutoReverse = true, EasingFunction = ease });
        fxZ.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(22, 34, dur) { AutoReverse = true, EasingFunction = ease });
    }

    /// <summary>
    /// Turning on schedules a blink and starts the pulse timer; turning off stops both, and any
    /// animation already running finishes on its own.
    /// </summary>
    private void Animar(bool ligar)
    {
        if (ligar)
        {
            AgendarPiscada();
            _chamar.Start();
        }
        else { _piscar.Stop(); _chamar.Stop(); }
    }

    private void AgendarPiscada()
    {
        // Random.Next excludes its upper bound, so the wait between blinks is at least 3.5 s and
        // under 8 s.
        _piscar.Interval = TimeSpan.FromMilliseconds(_rnd.Next(3500, 8000));
        _piscar.Start();
    }

    /// <summary>
    /// The blink plays only while the control is visible, but the next blink is always scheduled,
    /// so blinking goes on until Animar(false) stops the timer.
    /// </summary>
    private void Piscar()
    {
        _piscar.Stop();
        if (IsVisible)
        {
            // The eye height drops to 10% in 80 ms and comes back with AutoReverse, so a blink
            // takes 160 ms.
            var d = new DoubleAnimation(1, 0.1, TimeSpan.FromMilliseconds(80)) { AutoReverse = true };
            _olhos.BeginAnimation(ScaleTransform.ScaleYProperty, d); // olho "fecha" encurtando e reabre
        }
        AgendarPiscada();
    }

    // ———————— direção de arte: balão curto na 1ª abertura + badge (UMA única vez, via %localappdata%) ————————
    private static readonly string ArqVisto = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia", "z_visto.txt");

    /// <summary>
    /// Only the existence of the marker file counts, not its content; if the check throws, the file
    /// counts as not seen and the badge and balloon appear.
    /// </summary>
    private void MostrarBalaoInicial()
    {
        bool visto = false;
        try { visto = System.IO.File.Exists(ArqVisto); } catch { /* ignora */ }
        if (visto) return;                         // já viu: zero interrupção recorrente

        // The badge stays until the panel is first opened, and AbrirPainel collapses it.
        elZAviso.Visibility = Visibility.Visible;  // badge de aviso na cápsula

        // balão curto fora de qualquer painel, ~2.5s, UMA vez na 1ª execução, desaparece sozinho
        var bootstrap = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // After 2.5 s the balloon fades in over 300 ms and an 8 s timer hides it again; both
        // timers stop themselves so each fires once.
        bootstrap.Tick += (_, _) =>
        {
            bootstrap.Stop();
            // If the user opened the panel within the first 2.5 s, the balloon is never shown.
            if (bdPainel.Visibility == Visibility.Visible) return;
            bdZBalao.Opacity = 0;
            bdZBalao.Visibility = Visibility.Visible;
            bdZBalao.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
            var fim = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // EsconderBalao checks visibility first, so this does nothing if opening the panel
            // already hid the balloon.
            fim.Tick += (_, _) => { fim.Stop(); EsconderBalao(); };
            fim.Start();
        };
        bootstrap.Start();
    }

    /// <summary>
    /// Fades out over 250 ms and collapses the balloon only when the fade completes; if it is
    /// already collapsed, it does nothing.
    /// </summary>
    private void EsconderBalao()
    {
        if (bdZBalao.Visibility != Visibility.Visible) return;
        var saida = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        saida.Completed += (_, _) => bdZBalao.Visibility = Visibility.Collapsed;
        bdZBalao.BeginAnimation(OpacityProperty, saida);
    }

    // ———————— comportamento: painel central (scale 0.85→1, fade 180ms) ————————
    private void AlternarPainel()
    {
        // Visibility alone decides the toggle, and FecharPainel collapses the panel only when its
        // fade ends.
        if (bdPainel.Visibility == Visibility.Visible) { FecharPainel(); return; }
        AbrirPainel();
    }

    /// <summary>
    /// Each opening rewrites the marker with the current time in round-trip format; a write error
    /// is swallowed, so the badge and balloon come back on the next start.
    /// </summary>
    private void AbrirPainel()
    {
        EsconderBalao();
        elZAviso.Visibility = Visibility.Collapsed;   // 1ª abertura: apaga a badge e marca como visto
        try
        {
            // CreateDirectory does nothing if the folder already exists, so this runs safely on
            // every opening.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ArqVisto)!);
            System.IO.File.WriteAllText(ArqVisto, DateTime.Now.ToString("o"));
        }
        catch { /* ignora */ }

        // The capsule label hides and the right padding shrinks from 24 to 12 while the panel is
        // open; FecharPainel puts both back.
        pnlZRotulo.Visibility = Visibility.Collapsed;     // rótulo some com o painel aberto
        bdZCapsula.Padding = new Thickness(78, 0, 12, 0);
        // The attention pulse stops while the panel is open, and FecharPainel restarts it.
        _chamar.Stop();
        bdPainel.Visibility = Visibility.Visible;
        var dur = TimeSpan.FromMilliseconds(180);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The panel grows from 85% to full size with an ease-out while its opacity goes from 0 to
        // 1, all in 180 ms.
        stPainel.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.85, 1, dur) { EasingFunction = ease });
        stPainel.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.85, 1, dur) { EasingFunction = ease });
        bdPainel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur));

        // The greeting appears once per conversation; NovaConversa clears _saudou so a fresh
        // conversation greets again.
        if (!_saudou)
        {
            _saudou = true;
            MsgZ("Oi! Eu sou o Z, o assistente do BelvaTia. 👋\n\nDiga o que você quer, do seu jeito — por exemplo \"otimize meu PC para jogar\" — que eu analiso o seu computador e monto um plano sob medida. Nada muda sem você confirmar, e tudo pode ser desfeito.");
        }

        // Focus is queued on the dispatcher at Input priority instead of set directly, so it runs
        // after the current handler has finished.
        Dispatcher.BeginInvoke(new Action(() => tbZ.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The panel stays visible during the 140 ms fade and shrink to 90%, and collapses only in the
    /// fade's Completed handler.
    /// </summary>
    private void FecharPainel()
    {
        pnlZRotulo.Visibility = Visibility.Visible;       // cápsula volta a mostrar "FALE COM O Z"
        bdZCapsula.Padding = new Thickness(78, 0, 24, 0);
        // The pulse restarts only if the control is visible; a later Loaded or window event can
        // start it otherwise.
        if (IsVisible) _chamar.Start();
        var dur = TimeSpan.FromMilliseconds(140);
        var fade = new DoubleAnimation(0, dur);
        fade.Completed += (_, _) => bdPainel.Visibility = Visibility.Collapsed;
        bdPainel.BeginAnimation(OpacityProperty, fade);
        stPainel.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.9, dur));
        stPainel.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.9, dur));
    }

    /// <summary>
    /// Ignored while a request or a question is pending; otherwise every bubble is removed and the
    /// panel reopens with a new greeting.
    /// </summary>
    private void NovaConversa()
    {
        if (_ocupado) return;
        pnlZMsgs.Children.Clear();
        _saudou = false;
        AbrirPainel();
    }

    /// <summary>
    /// Locks the text box, send, new-conversation, shortcuts and every chip, and marks the control
    /// busy; buttons inside chat cards are not touched, so the pending answer can still be given.
    /// </summary>
    private void AguardandoResposta()
    {
        // fica na tela, no contexto, sem travar a aplicação: destrava os botões de resposta
        // e mantém só Fechar para voltar quando quiser
        btnZNova.IsEnabled = btnZAtalhos.IsEnabled = tbZ.IsEnabled = btnZEnviar.IsEnabled = false;
        // Only Button children of the chip panel are changed, which here means every chip created
        // in the constructor.
        foreach (var c in pnlZChips.Children.OfType<Button>()) c.IsEnabled = false;
        // (o botão ✕ Fechar do widget segue sempre habilitado)
        // The request is still running: a button on an older card can't start a second flow.
        _ocupado = true;
    }

    /// <summary>
    /// The single switch for the busy state: it sets _ocupado and enables or disables the same
    /// controls, and when released it gives focus back to the text box.
    /// </summary>
    private void Ocupado(bool ocupado)
    {
        _ocupado = ocupado;
        btnZNova.IsEnabled = btnZAtalhos.IsEnabled = tbZ.IsEnabled = btnZEnviar.IsEnabled = !ocupado;
        foreach (var c in pnlZChips.Children.OfType<Button>()) c.IsEnabled = !ocupado;
        if (!ocupado) Dispatcher.BeginInvoke(new Action(() => tbZ.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    // ———————— conversa (bolhas) ————————
    private void Rolar() => Dispatcher.BeginInvoke(new Action(() => svZ.ScrollToEnd()), System.Windows.Threading.DispatcherPriority.Background);

    /// <summary>
    /// Each bubble starts invisible and 8 px low, then fades in and slides up in 220 ms; every chat
    /// element goes through here, so the view always scrolls to the end.
    /// </summary>
    private void Entrar(FrameworkElement el)
    {
        el.Opacity = 0;
        // A new TranslateTransform replaces any RenderTransform the element already had.
        var t = new TranslateTransform(0, 8);
        el.RenderTransform = t;
        pnlZMsgs.Children.Add(el);
        el.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        Rolar();
    }

    /// <summary>
    /// Line height grows with font size: at the default 12.5 it is 12.5 × 1.45 = 18.125.
    /// </summary>
    private static TextBlock Texto(string texto, double tam = 12.5, string cor = "#E6E8EB") => new()
    {
        Text = texto, FontSize = tam, Foreground = Cor(cor), TextWrapping = TextWrapping.Wrap,
        LineHeight = tam * 1.45,
    };

    /// <summary>
    /// Buttons go in a WrapPanel under the text, inside a StackPanel, and the border is returned so
    /// callers can find that WrapPanel later and disable its buttons.
    /// </summary>
    private Border MsgZ(string texto, params (string Rotulo, Action Acao)[] botoes)
    {
        var col = new StackPanel();
        col.Children.Add(Texto(texto));
        if (botoes.Length > 0)
        {
            var linha = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var (rotulo, acao) in botoes)
            {
                var b = new Button { Content = rotulo, Style = (Style)FindResource("ZChip"), Margin = new Thickness(0, 0, 6, 0) };
                // The action runs on every click; the confirmation callers use TrySetResult, so
                // only the first click decides.
                b.Click += (_, _) => acao();
                linha.Children.Add(b);
            }
            col.Children.Add(linha);
        }
        var bolha = BalaoZ(col);
        Entrar(bolha);
        return bolha;
    }

    /// <summary>
    /// Z's bubbles are left-aligned with a 2 px left accent, red by default, and a 34 px right
    /// margin keeps them off the right edge.
    /// </summary>
    private static Border BalaoZ(UIElement conteudo, string borda = "#E5484D") => new()
    {
        Child = conteudo, Background = Cor("#141920"),
        BorderBrush = Cor(borda), BorderThickness = new Thickness(2, 0, 0, 0),
        CornerRadius = new CornerRadius(3, 10, 10, 10), Padding = new Thickness(12, 9, 12, 10),
        Margin = new Thickness(0, 0, 34, 10), HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// The user's bubble is right-aligned with a 50 px left margin, the mirror of BalaoZ's layout.
    /// </summary>
    private void MsgUsuario(string texto)
    {
        var bolha = new Border
        {
            Child = Texto(texto, 12.5, "#FFFFFF"), Background = Cor("#2B1519"),
            BorderBrush = Cor("#5A2A2E"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10, 10, 3, 10), Padding = new Thickness(12, 8, 12, 9),
            Margin = new Thickness(50, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Right,
        };
        Entrar(bolha);
    }

    /// <summary>
    /// Progress lines are gray monospace text with a "▸" prefix; the flows also pass this method to
    /// Progress&lt;string&gt; as the callback.
    /// </summary>
    private void MsgAndamento(string texto)
    {
        var t = Texto("▸ " + texto, 11, "#8B929B");
        t.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        t.Margin = new Thickness(4, 0, 30, 6);
        Entrar(t);
    }

    /// <summary>
    /// Three dots pulse in turn, each 150 ms after the one before; the bubble is recorded in
    /// _digitando so it can be removed even after a failure.
    /// </summary>
    private FrameworkElement MsgDigitando(string texto)
    {
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        linha.Children.Add(Texto(texto, 12, "#8B929B"));
        for (int i = 0; i < 3; i++)
        {
            var ponto = new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Fill = Cor("#4FC3E8"), Margin = new Thickness(i == 0 ? 8 : 4, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            ponto.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(450))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(150 * i) });
            linha.Children.Add(ponto);
        }
        var bolha = BalaoZ(linha, "#4FC3E8");
        Entrar(bolha);
        _digitando.Add(bolha);
        return bolha;
    }

    /// <summary>
    /// Removes one typing bubble from the chat and from the tracking list, as each flow does once
    /// its awaited call returns.
    /// </summary>
    private void Remover(FrameworkElement el)
    {
        _digitando.Remove(el);
        pnlZMsgs.Children.Remove(el);
    }

    /// <summary>
    /// Clears every tracked typing bubble; ProcessarAsync calls it from both catch and finally.
    /// </summary>
    private void LimparDigitando()
    {
        foreach (var d in _digitando.ToList()) pnlZMsgs.Children.Remove(d);
        _digitando.Clear();
    }

    // ———————— fluxos ————————
    private async Task EnviarAsync()
    {
        // The input is trimmed; blank text or a busy state is ignored, and the box is cleared
        // before processing, with the same text used for classification and display.
        var texto = tbZ.Text.Trim();
        if (texto.Length == 0 || _ocupado) return;
        tbZ.Text = "";
        await ProcessarAsync(texto, texto);
    }

    /// <summary>Perfil do PC com cache curto (analisar entre ações sem travar a conversa).</summary>
    private async Task<ZService.Perfil> PerfilAsync()
    {
        // Analyzes again only when there is no cached profile or the cached one is over 60 s old:
        // a call 45 s after the last analysis reuses it, and one at 61 s measures again.
        if (_perfil == null || (DateTime.Now - _perfilEm).TotalSeconds > 60)
        {
            _perfil = await ZService.AnalisarAsync();
            _perfilEm = DateTime.Now;
        }
        return _perfil;
    }

    /// <summary>
    /// pedido is what gets classified and mostrar is what the user bubble shows, which lets a chip
    /// show a short label.
    /// </summary>
    private async Task ProcessarAsync(string pedido, string mostrar)
    {
        // Checked before anything is shown, so clicks on old cards or chips during a pending flow
        // leave no trace.
        if (_ocupado) return;
        if (bdPainel.Visibility != Visibility.Visible) AbrirPainel();

        // The user bubble appears before busy is set; classification is synchronous, and busy is
        // set before the first await so the guard above holds.
        MsgUsuario(mostrar);
        var intencao = ZService.Entender(pedido);
        Ocupado(true);
        try
        {
            switch (intencao)
            {
                case ZService.Intencao.Saudacao:
                    MsgZ("Oi! 😄 Em que posso ajudar? Toque numa sugestão aqui embaixo ou escreva do seu jeito.");
                    break;
                case ZService.Intencao.Obrigado:
                    MsgZ("Por nada! Se precisar de algo é só chamar. 🚀");
                    DefinirHumor(Humor.Sucesso);
                    break;
                case ZService.Intencao.Ajuda:
                    MsgZ("Eu entendo pedidos como:\n•  \"como está meu PC?\" — relatório completo e o que mudar para melhorar\n•  \"otimize meu PC para jogar\"\n•  \"meu PC está lento\"\n•  \"limpar arquivos\" / \"liberar memória\"\n•  \"melhorar meu ping\"\n•  \"atualizar drivers\"\n•  \"fazer um diagnóstico\"\n•  \"desfazer tudo\"\n•  \"o que está pesando no PC?\" (processos) / \"o que abre com o Windows?\"\n•  \"espaço nos discos\" / \"temperatura\" / \"meu IP\" / \"há quanto tempo está ligado\"\n•  \"criar ponto de restauração\" / \"sou PRO?\" / \"bateria\"\n•  \"abrir a limpeza\" (ou qualquer tela do SymeBex) / \"uma dica\" / \"conta uma piada\"\nAntes de mudar qualquer coisa eu mostro o plano, e tudo pode ser desfeito.");
                    break;
                case ZService.Intencao.Desconhecida:
                    MsgZ("Hmm, não entendi esse pedido. 🤔 Tente algo como \"otimize meu PC para jogar\", \"meu PC está lento\" ou \"melhorar meu ping\" — ou toque numa sugestão.");
                    break;
                // Status reads the cached profile when it is fresh; the "typing" bubble covers the
                // analysis and the status text.
                case ZService.Intencao.Status:
                    DefinirHumor(Humor.Pensando);
                    var digStatus = MsgDigitando("Lendo o seu computador");
                    var perfilStatus = await PerfilAsync();
                    var txtStatus = await ZService.StatusAsync(perfilStatus);
                    Remover(digStatus);
                    MsgZ(txtStatus);
                    DefinirHumor(Humor.Parado);
                    break;
                // The report ends with three navigation buttons that stay active after the flow,
                // since they only change the page.
                case ZService.Intencao.Relatorio:
                    DefinirHumor(Humor.Pensando);
                    var dig = MsgDigitando("Medindo tudo e montando o relatório");
                    var perfilRel = await PerfilAsync();
                    var relatorio = await ZService.RelatorioAsync(perfilRel);
                    Remover(dig);
                    MsgZ(relatorio, ("⚡ Otimizar agora", () => Janela?.Navegar("Otimizacao")),
                                    ("🧹 Limpar o PC", () => Janela?.Navegar("Limpeza")),
                                    ("📄 Ver diagnóstico", () => Janela?.Navegar("Diagnostico")));
                    DefinirHumor(Humor.Sucesso);
                    break;
                case ZService.Intencao.Diagnostico:
                    DefinirHumor(Humor.Pensando);
                    var digD = MsgDigitando("Rodando o diagnóstico completo");
                    var txtD = await ZService.DiagnosticoAsync();
                    Remover(digD);
                    MsgZ(txtD, ("📄 Ver relatório completo", () => Janela?.Navegar("Diagnostico")));
                    DefinirHumor(Humor.Sucesso);
                    break;
                // Nothing runs here: a missing or inactive license gets an invitation, and an
                // active one opens the drivers page.
                case ZService.Intencao.Drivers:
                    // PRO: abre a tela OTIMIZAR DRIVERS; sem PRO: convite curto para conhecer o PRO.
                    var licDrv = LicencaService.GetLicencaLocal();
                    if (licDrv == null || !licDrv.Ativa)
                    {
                        MsgZ("A atualização de drivers faz parte do SymeBex PRO: eu procuro a versão mais nova de cada componente no Windows Update e no servidor da NVIDIA e instalo com ponto de restauração.", ("⭐ Conhecer o PRO", () => Janela?.Navegar("Otimizacao:Turbo")));
                    }
                    else
                    {
                        MsgZ("Abrindo OTIMIZAR DRIVERS. A varredura começa sozinha: quando terminar, use OTIMIZAR TUDO para instalar as versões novas do Windows Update. 🔧");
                        Janela?.Navegar("Otimizacao:Drivers");
                    }
                    break;
                case ZService.Intencao.Desfazer:
                    await DesfazerAsync();
                    break;
                // ResponderAsync gets the ZService method itself and calls it after the typing
                // bubble is shown.
                case ZService.Intencao.Processos:
                    await ResponderAsync("Vendo o que está rodando", ZService.ProcessosAsync,
                        ("⚙ Abrir Processos", () => Janela?.Navegar("Processos")));
                    break;
                case ZService.Intencao.Inicializacao:
                    await ResponderAsync("Lendo os programas de inicialização", ZService.InicializacaoAsync,
                        ("🚀 Abrir Programas", () => Janela?.Navegar("Programas")));
                    break;
                case ZService.Intencao.Disco:
                    await ResponderAsync("Lendo os discos", ZService.DiscosAsync,
                        ("💽 Abrir Armazenamento", () => Janela?.Navegar("Armazenamento")));
                    break;
                case ZService.Intencao.Temperatura:
                    await ResponderAsync("Lendo os sensores", ZService.TemperaturaAsync);
                    break;
                case ZService.Intencao.RedeInfo:
                    await ResponderAsync("Lendo a conexão", ZService.RedeInfoAsync,
                        ("📡 Abrir Rede", () => Janela?.Navegar("Rede")));
                    break;
                case ZService.Intencao.Uptime:
                    await ResponderAsync("Conferindo", ZService.UptimeAsync);
                    break;
                case ZService.Intencao.Licenca:
                    MsgZ(ZService.LicencaTexto(), ("👤 Minha Conta", () => Janela?.Navegar("Conta")));
                    break;
                case ZService.Intencao.Bateria:
                    // Battery and tips reuse the cached profile, so they are instant when it is
                    // under a minute old.
                    MsgZ(ZService.BateriaTexto(await PerfilAsync()));
                    break;
                case ZService.Intencao.Restauracao:
                    await RestauracaoAsync();
                    break;
                case ZService.Intencao.Abrir:
                    // The positional pattern matches only when both tuple elements are non-null
                    // strings; anything else gets the list of screens.
                    var tela = ZService.EncontrarTela(pedido);
                    if (tela is (string idTela, string nome))
                    {
                        MsgZ($"Abrindo {nome}. 👉");
                        Janela?.Navegar(idTela);
                    }
                    else
                        MsgZ("Qual tela? Posso abrir: Início, Otimização, Turbo, Drivers, Diagnóstico, Limpeza, Processos, Programas, Serviços, Rede, Armazenamento, Sistema, Configurações e Minha Conta.");
                    break;
                case ZService.Intencao.Sobre:
                    MsgZ(ZService.SobreTexto());
                    break;
                case ZService.Intencao.Piada:
                    MsgZ(ZService.PiadaTexto());
                    break;
                case ZService.Intencao.Hora:
                    MsgZ(ZService.HoraTexto());
                    break;
                case ZService.Intencao.Dica:
                    MsgZ(ZService.DicaTexto(await PerfilAsync()));
                    break;
                // Every intent not listed, such as Ping, goes through the analyze → plan → confirm
                // → execute flow.
                default:
                    await PlanoAsync(intencao);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a flow ends here: typing bubbles go, the message is shown and the
            // mood turns to Erro, which returns to idle after 4 s.
            LimparDigitando();
            MsgZ("Algo deu errado: " + ex.Message);
            DefinirHumor(Humor.Erro);
        }
        finally
        {
            // Runs after early returns too, such as a cancelled confirmation, so busy is always
            // released and no typing bubble is left behind.
            LimparDigitando();
            Ocupado(false);
        }
    }

    /// <summary>Componente de resposta genérico: exibe "digitando" → obtém o texto →
    /// substitui por uma bolha (com botões opcionais).</summary>
    private async Task ResponderAsync(string digitando, Func<Task<string>> obter,
                                      params (string Rotulo, Action Acao)[] botoes)
    {
        // Shared shape for read-only answers; if obter throws, its typing bubble stays until
        // ProcessarAsync clears it.
        DefinirHumor(Humor.Pensando);
        var dig = MsgDigitando(digitando);
        var texto = await obter();
        Remover(dig);
        MsgZ(texto, botoes);
        DefinirHumor(Humor.Parado);
    }

    private async Task RestauracaoAsync()
    {
        DefinirHumor(Humor.Pensando);
        var dig = MsgDigitando("Vendo a proteção do sistema");
        // RestauracaoTexto is synchronous and runs on the thread pool, so the UI stays responsive
        // while it runs.
        var txt = await Task.Run(ZService.RestauracaoTexto);
        Remover(dig);
        DefinirHumor(Humor.Parado);

        // Completed by the two answer buttons; TrySetResult makes the first click final and later
        // clicks do nothing.
        var confirmar = new TaskCompletionSource<bool>();
        var bolha = MsgZ(txt + "\n\nQuer que eu crie um ponto de restauração agora?",
            ("🛟  Sim, criar", () => confirmar.TrySetResult(true)),
            ("Não", () => confirmar.TrySetResult(false)));
        // Order matters here. Ocupado(false) re-enables every input, then AguardandoResposta
        // disables the input controls again and sets the busy flag back. While the question is
        // open, only the answer buttons and ✕ stay clickable, and no other request starts until
        // the answer arrives.
        Ocupado(false);      // destrava Fechar/Nova conversa
        // Ocupado(false) first re-enables every input and gives focus back, then
        // AguardandoResposta locks the inputs again and sets busy.
        AguardandoResposta();
        var ok = await confirmar.Task;
        // Once answered, both buttons of this bubble are disabled; the pattern finds the
        // StackPanel built by MsgZ, and an empty collection is used otherwise.
        foreach (var w in bolha.Child is StackPanel sp ? sp.Children.OfType<WrapPanel>() : [])
            foreach (var botao in w.Children.OfType<Button>()) botao.IsEnabled = false;

        // Busy again while the point is created; ProcessarAsync's finally releases it, including
        // after the "no" answer.
        Ocupado(true);
        if (!ok) { MsgZ("Tudo bem, não criei nada. 👍"); return; }

        DefinirHumor(Humor.Trabalhando);
        MsgAndamento("Criando o ponto de restauração... (o Windows pode pedir permissão de administrador)");
        // CriarPontoAsync returns null on success; any other value is the error text shown to the
        // user.
        var erroRest = await ZService.CriarPontoAsync();
        if (erroRest == null)
        {
            MsgZ("Ponto de restauração criado! ✅ Se algo der errado, dá para voltar o Windows a este momento.");
            DefinirHumor(Humor.Sucesso);
        }
        else
        {
            MsgZ("Não consegui criar o ponto: " + erroRest);
            DefinirHumor(Humor.Erro);
        }
    }

    /// <summary>
    /// Analyzes the PC, shows what it found, builds a plan, and stops early when the plan has no
    /// steps; otherwise it waits for the card's answer, runs the marked steps with progress lines
    /// and shows the result card.
    /// </summary>
    private async Task PlanoAsync(ZService.Intencao intencao)
    {
        DefinirHumor(Humor.Pensando);
        var dig = MsgDigitando("Analisando o seu computador");
        var perfil = await PerfilAsync();
        Remover(dig);

        MsgZ("Encontrei: " + ZService.DescreverPerfil(perfil) + ".");

        var digPlano = MsgDigitando(intencao == ZService.Intencao.Ping ? "Testando a conexão e montando o plano" : "Montando o plano para a sua máquina");
        var plano = await ZService.MontarPlanoAsync(intencao, perfil);
        Remover(digPlano);

        // An empty plan counts as already optimized, and any observations are added as "• "
        // bullets under the message.
        if (plano.Passos.Count == 0)
        {
            var obsTxt = plano.Observacoes.Count > 0 ? "\n\n" + string.Join("\n", plano.Observacoes.Select(o => "• " + o)) : "";
            MsgZ("Já está tudo otimizado para isso neste PC! ✅ Não encontrei nada que precise mudar." + obsTxt);
            DefinirHumor(Humor.Sucesso);
            return;
        }

        DefinirHumor(Humor.Parado);

        var confirmar = new TaskCompletionSource<bool>();
        // The card completes confirmar through EXECUTAR or CANCELAR; its checkboxes write the
        // choices straight into the plan's steps.
        CartaoPlano(plano, confirmar);
        // Same order as in RestauracaoAsync: release the inputs first, then lock them again.
        // The EXECUTAR and CANCELAR buttons and the step checkboxes live in the card, so they stay
        // usable.
        Ocupado(false);           // destrava Fechar/Nova conversa para poder acionar EXECUTAR
        // Same release-then-lock order as in RestauracaoAsync, so only the card's controls and ✕
        // respond while the plan waits.
        AguardandoResposta();
        var ok = await confirmar.Task;

        Ocupado(true);
        if (!ok) { MsgZ("Tudo bem, não mudei nada. 👍"); return; }
        // Blocked steps never count: with all runnable steps unchecked, nothing runs even after
        // EXECUTAR.
        if (!plano.Passos.Any(p => p.Marcado && !p.Bloqueado)) { MsgZ("Nenhuma etapa ficou marcada, então não mudei nada."); return; }

        DefinirHumor(Humor.Trabalhando);
        // Progress<string> captures the UI synchronization context when it is created, so each
        // MsgAndamento report runs on the UI thread.
        var progresso = new Progress<string>(MsgAndamento);
        var resultado = await ZService.ExecutarAsync(plano, progresso);
        CartaoResultado(resultado);
        // The main window's optimization page is refreshed only when the result says settings
        // changed.
        if (resultado.AlterouAjustes) Janela?.AtualizarOtimizacao();
        _perfil = null;  // o PC mudou: o próximo pedido mede de novo
    }

    /// <summary>
    /// Builds the plan card: title, intro, one info row per observation, one checkbox row per step,
    /// then the action buttons and, when something can run, a backup note.
    /// </summary>
    private void CartaoPlano(ZService.Plano plano, TaskCompletionSource<bool> confirmar)
    {
        var card = new StackPanel();
        card.Children.Add(new TextBlock
        {
            Text = plano.Titulo, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Cor("#E5484D"),
        });
        card.Children.Add(Texto("Isto é o que eu faria no seu PC. Desmarque o que não quiser:", 12, "#C9CDD2"));
        ((TextBlock)card.Children[1]).Margin = new Thickness(0, 4, 0, 8);

        foreach (var obs in plano.Observacoes)
        {
            var info = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            info.ColumnDefinitions.Add(new ColumnDefinition());
            // The info icon's font family lists two icon fonts, and WPF uses the first one
            // installed.
            info.Children.Add(new TextBlock
            {
                Text = "\uE946", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12, Foreground = Cor("#4FC3E8"), Margin = new Thickness(0, 2, 8, 0),
            });
            var ot = Texto(obs, 11.5, "#9AA1AA");
            Grid.SetColumn(ot, 1);
            info.Children.Add(ot);
            card.Children.Add(info);
        }

        var checks = new List<CheckBox>();
        foreach (var p in plano.Passos)
        {
            // Blocked steps are dimmed to 55% opacity and their checkbox starts unchecked and
            // disabled, so only unblocked steps can run.
            var linha = new Grid { Margin = new Thickness(0, 6, 0, 0), Opacity = p.Bloqueado ? 0.55 : 1 };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition());

            var cb = new CheckBox { IsChecked = p.Marcado && !p.Bloqueado, IsEnabled = !p.Bloqueado, Style = (Style)FindResource("HudCheck"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 10, 0), Tag = p };
            // Each click copies the checkbox state into the step's Marcado, which PlanoAsync's
            // check reads after EXECUTAR.
            cb.Click += (_, _) => p.Marcado = cb.IsChecked == true;
            checks.Add(cb);
            linha.Children.Add(cb);

            var textos = new StackPanel();
            var titulo = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Cor("#F2F3F5"), TextWrapping = TextWrapping.Wrap };
            titulo.Inlines.Add(new System.Windows.Documents.Run(p.Titulo));
            // Steps flagged Pro get a small red "PRO" run after their title.
            if (p.Pro) titulo.Inlines.Add(new System.Windows.Documents.Run("  PRO") { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9.5, Foreground = Cor("#E5484D") });
            textos.Children.Add(titulo);
            if (p.Detalhe.Length > 0)
            {
                var det = Texto(p.Detalhe, 11, "#6B737D");
                det.Margin = new Thickness(0, 2, 0, 0);
                textos.Children.Add(det);
            }
            Grid.SetColumn(textos, 1);
            linha.Children.Add(textos);
            card.Children.Add(linha);
        }

        var linhaBotoes = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var executar = new Button { Content = "▶  EXECUTAR PLANO", Style = (Style)FindResource("ActionButton"), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 0, 8, 0) };
        var cancelar = new Button { Content = "CANCELAR", Style = (Style)FindResource("SecondaryButton"), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 0, 8, 0) };
        // When the plan has nothing to run, EXECUTAR is hidden and only CANCELAR, plus the PRO
        // button when a step is blocked, can end the wait.
        executar.Visibility = plano.TemAlgo ? Visibility.Visible : Visibility.Collapsed;
        linhaBotoes.Children.Add(executar);
        linhaBotoes.Children.Add(cancelar);
        if (plano.Passos.Any(p => p.Bloqueado))
        {
            var pro = new Button { Content = "⭐ CONHECER O PRO", Style = (Style)FindResource("SecondaryButton"), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, Foreground = Cor("#E5484D") };
            // This only navigates and does not complete confirmar, so the plan stays open waiting
            // for EXECUTAR or CANCELAR.
            pro.Click += (_, _) => Janela?.Navegar("Otimizacao:Turbo"); // abrir tela não roda passo nem fecha o Z
            linhaBotoes.Children.Add(pro);
        }
        card.Children.Add(linhaBotoes);
        if (plano.Passos.Any(p => !p.Bloqueado))
            card.Children.Add(new TextBlock { Text = "Tudo tem backup: peça \"desfazer tudo\" para voltar ao original. O Windows pode pedir permissão de administrador.", FontSize = 10, Foreground = Cor("#5A616B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        // Freezes the card, with both buttons and every checkbox disabled, before completing the
        // answer, so the step choices can no longer change.
        void Escolher(bool ok)
        {
            executar.IsEnabled = cancelar.IsEnabled = false;
            foreach (var c in checks) c.IsEnabled = false;
            confirmar.TrySetResult(ok);
        }
        executar.Click += (_, _) => Escolher(true);
        cancelar.Click += (_, _) => Escolher(false);

        var bolha = BalaoZ(card);
        // The plan card stretches across the chat, with a 6 px right margin instead of the usual
        // 34.
        bolha.Margin = new Thickness(0, 0, 6, 10);
        bolha.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        Entrar(bolha);
    }

    /// <summary>
    /// Three outcomes: no failures with at least one step done is success; some done with failures
    /// is partial; nothing done is failure. For example 3 done and 1 failed shows the amber "QUASE
    /// TUDO PRONTO" and still sets Sucesso.
    /// </summary>
    private void CartaoResultado(ZService.Resultado r)
    {
        var card = new StackPanel();
        var ok = r.Falhas.Count == 0 && r.Feitos.Count > 0;
        card.Children.Add(new TextBlock
        {
            Text = ok ? "PRONTO! ✅" : (r.Feitos.Count > 0 ? "QUASE TUDO PRONTO" : "NÃO CONSEGUI APLICAR"),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Cor(ok ? "#5FD37A" : (r.Feitos.Count > 0 ? "#F5C04A" : "#FF6B70")),
            Margin = new Thickness(0, 0, 0, 6),
        });
        foreach (var f in r.Feitos) card.Children.Add(Texto("✓  " + f, 12, "#C9E8CF"));
        // At most five failures are listed, so a long failure list does not flood the card.
        foreach (var f in r.Falhas.Take(5)) card.Children.Add(Texto("✗  " + f, 11.5, "#FF9EA1"));
        if (r.Reiniciar) card.Children.Add(new TextBlock { Text = "Alguns ajustes só valem depois de reiniciar o computador.", FontSize = 11.5, Foreground = Cor("#F5C04A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        var linha = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var desfazer = new Button { Content = "↩  Desfazer tudo", Style = (Style)FindResource("ZChip") };
        // The card appears while the flow is still busy, so this button only takes effect after
        // ProcessarAsync has released _ocupado.
        desfazer.Click += async (_, _) => await ProcessarAsync("desfazer tudo", "Desfazer tudo");
        linha.Children.Add(desfazer);
        var abrir = new Button { Content = "⚡  Ver na Otimização", Style = (Style)FindResource("ZChip") };
        abrir.Click += (_, _) => Janela?.Navegar("Otimizacao:Turbo");
        linha.Children.Add(abrir);
        card.Children.Add(linha);

        Entrar(BalaoZ(card, ok ? "#3FB950" : (r.Feitos.Count > 0 ? "#F5C04A" : "#FF6B70")));
        // Partial results count as Sucesso for the mood; only a result with nothing done sets
        // Erro.
        DefinirHumor(ok || r.Feitos.Count > 0 ? Humor.Sucesso : Humor.Erro);
    }

    private async Task DesfazerAsync()
    {
        DefinirHumor(Humor.Pensando);
        var dig = MsgDigitando("Vendo o que foi alterado");
        var perfilDesfazer = await PerfilAsync();
        // OQueDesfazer runs on the thread pool with the cached profile and reports adjustments,
        // DNS, closed programs and the driver profile.
        var alteracoes = await Task.Run(() => ZService.OQueDesfazer(perfilDesfazer));
        Remover(dig);

        // All four kinds of change must be empty before the "nothing to undo" message is shown and
        // the flow ends.
        if (alteracoes.Ajustes.Count == 0 && !alteracoes.Dns && alteracoes.Programas == 0 && !alteracoes.Nvidia)
        {
            MsgZ("Não há nada para desfazer: o seu PC está como era antes do SymeBex. 👍");
            DefinirHumor(Humor.Parado);
            return;
        }

        var itens = new List<string>();
        // At most three titles are listed, followed by "..." when there are more: five adjustments
        // show "voltar 5 ajuste(s)" with the first three titles.
        if (alteracoes.Ajustes.Count > 0) itens.Add($"voltar {alteracoes.Ajustes.Count} ajuste(s) ao valor original ({string.Join(", ", alteracoes.Ajustes.Take(3).Select(a => a.Titulo))}{(alteracoes.Ajustes.Count > 3 ? "..." : "")})");
        if (alteracoes.Nvidia) itens.Add("restaurar o perfil original do driver NVIDIA (se foi alterado)");
        if (alteracoes.Dns) itens.Add("voltar ao DNS original");
        if (alteracoes.Programas > 0) itens.Add($"reabrir {alteracoes.Programas} programa(s) que eu fechei");

        DefinirHumor(Humor.Parado);
        var confirmar = new TaskCompletionSource<bool>();
        var bolha = MsgZ("Vou deixar o PC como era antes do SymeBex:\n" + string.Join("\n", itens.Select(i => "•  " + i)),
            ("↩  Sim, desfazer tudo", () => confirmar.TrySetResult(true)),
            ("Cancelar", () => confirmar.TrySetResult(false)));
        // Same release-then-lock order as the other confirmations, so only this bubble's buttons
        // and ✕ respond.
        Ocupado(false);      // destrava Fechar/Nova conversa
        AguardandoResposta();
        var ok = await confirmar.Task;
        foreach (var w in bolha.Child is StackPanel sp ? sp.Children.OfType<WrapPanel>() : [])
            foreach (var botao in w.Children.OfType<Button>()) botao.IsEnabled = false;

        Ocupado(true);
        if (!ok) { MsgZ("Certo, mantive tudo como está."); return; }

        DefinirHumor(Humor.Trabalhando);
        var r = await ZService.DesfazerTudoAsync(alteracoes, new Progress<string>(MsgAndamento));
        // An empty result gets one entry added, so CartaoResultado shows success instead of "NÃO
        // CONSEGUI APLICAR".
        if (r.Feitos.Count == 0 && r.Falhas.Count == 0) r.Feitos.Add("nada precisava ser desfeito");
        CartaoResultado(r);
        if (r.AlterouAjustes) Janela?.AtualizarOtimizacao();
        // The undo changed the PC, so the next request measures the profile again.
        _perfil = null;
    }
}
