/*
 * Runs the home dashboard: a one-second timer reads system telemetry and paints the CPU, RAM,
 * disk, GPU, temperature, network and device panels, plus a health score with an advice line.
 * Timer_Tick drives everything. On every tick it updates the clock and takes a fast reading on a
 * worker thread, which AplicarRapido applies on the UI thread. On slower cadences it also starts
 * the GPU, temperature, snapshot and device readers. Each reader has a busy flag, so an
 * overlapping tick skips that reader instead of queuing it. Errors are swallowed, so a failed
 * reading leaves the last values on screen. AtualizarSaude combines the shared fields _cpuHist,
 * _ultimo, _gpu and _tempC with the latest diagnostic.
 */
namespace BelvaTia.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

public partial class InicioView : UserControl
{
    /// <summary>
    /// Because it is a DispatcherTimer, Tick is raised on the UI thread, so every handler below can
    /// touch controls directly. The awaits in those handlers resume on that same thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Each busy flag is set before a reader starts and cleared in its finally block. A tick that
    /// arrives in between skips that reader.
    /// </summary>
    private bool _rapidoBusy;
    private bool _tempBusy;
    /// <summary>
    /// MinValue makes the first tick treat temperature, snapshot and devices as overdue, so all of
    /// them are read at once.
    /// </summary>
    private DateTime _ultimaTemp = DateTime.MinValue;
    private bool _gpuBusy;
    /// <summary>
    /// Null until the first GPU reading. It is set to false when a reading comes back unusable.
    /// After that GpuAsync returns early, and since only AplicarGpu sets it, it stays false.
    /// </summary>
    private bool? _gpuOk;
    private bool _snapBusy;
    private DateTime _ultimoSnap = DateTime.MinValue;
    private bool _dispBusy;
    private DateTime _ultimaDisp = DateTime.MinValue;

    private BelvaTia.Models.GpuAoVivo? _gpu;
    private double? _tempC;
    /// <summary>
    /// Counts ticks; only its parity is used, to poll the GPU every other second.
    /// </summary>
    private int _tick;
    private int _cpuNucleos, _cpuThreads;
    /// <summary>
    /// Last fast reading, kept so the health score can be recomputed when a diagnostic finishes
    /// between ticks.
    /// </summary>
    private (int cpu, int ram, int disco, double livreGB)? _ultimo;
    /// <summary>
    /// One CPU percentage per successful fast reading, trimmed to the last 60; the health score
    /// averages the newest 10.
    /// </summary>
    private readonly List<int> _cpuHist = new();

    /// <summary>
    /// Palette cycled by disk position for disks at the normal level.
    /// </summary>
    private static readonly string[] CoresDisco = { "#4FC3E8", "#A78BFA", "#5FD37A", "#4FC3E8" };
    /// <summary>
    /// Indexed by the 0–2 level returned by Nivel and NivelDisco: normal, attention, critical.
    /// </summary>
    private static readonly (string Titulo, string Cor, string Fundo)[] NiveisChip =
    {
        ("NORMAL", "#5FD37A", "#0E1A12"),
        ("ATENÇÃO", "#FFC23D", "#1F1808"),
        ("CRÍTICO", "#FF5A62", "#220E10")
    };

    public InicioView()
    {
        InitializeComponent();
        _timer.Tick += Timer_Tick;
        // Runs one tick right away so the panels fill without waiting a second, then starts the
        // timer.
        Loaded += (_, _) => { Timer_Tick(null, EventArgs.Empty); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();

        // Concluido is static. When a diagnostic finishes, the score and advice are recomputed
        // from the last reading without waiting for the next tick.
        DiagnosticoView.Concluido += _ => AtualizarSaudeComUltimo();
        btnIniDiagnostico.Click += (_, _) => Navegar("Diagnostico:Executar");
        btnIniOtimizar.Click += (_, _) => Navegar("Otimizacao");
        btnIniLimpeza.Click += (_, _) => Navegar("Limpeza");
        btnIniVerDiscos.Click += (_, _) => Navegar("Armazenamento");
        // Passing true bypasses SnapshotAsync's 25-second throttle.
        btnIniInfoAtualizar.Click += (_, _) => _ = SnapshotAsync(true);
        btnIniVerRede.Click += (_, _) => Navegar("Rede");
        btnIniRelatorioSistema.Click += (_, _) => Navegar("Sistema");
        VarreduraSync.Registrar(varreduraHero);
    }

    /// <summary>
    /// Starts a snapshot without awaiting it and returns at once. The snapshot does nothing if one
    /// started less than 25 seconds ago.
    /// </summary>
    public Task LoadDataAsync()
    {
        _ = SnapshotAsync(false);
        return Task.CompletedTask;
    }

    private void Navegar(string destino)
    {
        (Window.GetWindow(this) as MainWindow)?.Navegar(destino);
    }

    private static void Abrir(string alvo)
    {
        // UseShellExecute lets the shell resolve the target; any failure to start is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(alvo) { UseShellExecute = true }); }
        catch { }
    }

    private Brush PincelRecurso(string chave) => (Brush)FindResource(chave);

    private static SolidColorBrush Cor(string hex) => UiUtil.Cor(hex);

    // ----- níveis e escrita -----

    private static int Nivel(double valor, double atencao, double critico) =>
        valor >= critico ? 2 : valor >= atencao ? 1 : 0;

    // Disco: 40 GB livres (ou 90% usado) para o Windows usar sem aperto no dia a dia;
    // abaixo de 15 GB (ou 97%) atualização e arquivo de paginação param.
    private static int NivelDisco(double pct, double livreGB) =>
        livreGB < 15 || pct >= 97 ? 2 : livreGB < 40 || pct >= 90 ? 1 : 0;

    private void Chip(Border bd, TextBlock tb, int nivel)
    {
        // The level is clamped, so out-of-range values still index NiveisChip safely.
        var (titulo, cor, fundo) = NiveisChip[Math.Clamp(nivel, 0, 2)];
        var c = Cor(cor);
        tb.Text = titulo;
        tb.Foreground = c;
        bd.Background = Cor(fundo);
        bd.BorderBrush = c;
        Brilho(tb, cor);
        // cada chip tem um LED, com o nome terminando igual (txtIniNivelCpu -> ledIniNivelCpu)
        if (FindName("led" + tb.Name[3..]) is Ellipse led)
        {
            led.Fill = c;
            Brilho(led, cor);
        }
    }

    /// <summary>
    /// Recolors only elements that already carry a DropShadowEffect; others are left alone. A
    /// frozen effect cannot be changed, so it is cloned and the clone is reassigned before setting
    /// its color.
    /// </summary>
    private static void Brilho(UIElement el, string hex)
    {
        if (el.Effect is not DropShadowEffect ef) return;
        if (ef.IsFrozen) { ef = ef.Clone(); el.Effect = ef; }
        ef.Color = (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Sets the fill width as a fraction of the track width. Example: a 200 px track at 35% gives a
    /// 70 px fill.
    /// </summary>
    private void Encher(FrameworkElement fill, FrameworkElement trilho, double pct)
    {
        pct = Math.Clamp(pct, 0, 100);
        // The key is checked before the entry is stored. This subscribes SizeChanged only on the
        // first call per track, and later calls just replace the stored percentage that the
        // handler reads on resize.
        if (!_tubos.ContainsKey(trilho)) trilho.SizeChanged += (_, _) =>
        {
            if (_tubos.TryGetValue(trilho, out var t)) t.fill.Width = trilho.ActualWidth * t.pct / 100;
        };
        _tubos[trilho] = (fill, pct);
        // ActualWidth is 0 before layout, so the fill stays empty until the track's first
        // SizeChanged re-applies the stored percentage.
        fill.Width = trilho.ActualWidth * pct / 100;
    }

    /// <summary>
    /// Maps each track to its fill and latest percentage for the resize handlers registered in
    /// Encher.
    /// </summary>
    private readonly Dictionary<FrameworkElement, (FrameworkElement fill, double pct)> _tubos = new();

    /// <summary>
    /// Lights the panel's children left to right in proportion to pct. Example: 10 children at 35%
    /// gives v = 3.5. Segments 0–2 get f = 1 (lit, opacity 1), segment 3 gets f = 0.5 (lit, opacity
    /// 0.725), and the rest are unlit at opacity 1.
    /// </summary>
    private static void Segmentos(Panel painel, double pct,
        string aceso, string acesoInterno, string apagado, string apagadoInterno)
    {
        int n = painel.Children.Count;
        if (n == 0) return;
        double v = Math.Clamp(pct, 0, 100) / 100.0 * n;

        for (int i = 0; i < n; i++)
        {
            // o segmento que o valor está atravessando acende pela metade
            double f = Math.Clamp(v - i, 0, 1);
            // A segment covered less than 5% stays unlit, so tiny remainders do not show.
            bool on = f > 0.05;
            var el = painel.Children[i];
            el.Opacity = on ? 0.45 + 0.55 * f : 1;
            // A Border gets both colors, its Shape child taking the inner one; a bare Shape gets
            // only the outer color; any other child changes only opacity.
            if (el is Border b)
            {
                b.Background = Cor(on ? aceso : apagado);
                if (b.Child is Shape inner) inner.Fill = Cor(on ? acesoInterno : apagadoInterno);
            }
            else if (el is Shape seg) seg.Fill = Cor(on ? aceso : apagado);
        }
    }

    /// <summary>Amarelo, vermelho ou o padrão do painel, conforme o nível que ele está no.</summary>
    private static string CorPainel(string padrao, int nivel) =>
        nivel >= 2 ? "#FF4D55" : nivel == 1 ? "#FFB224" : padrao;

    /// <summary>
    /// A null brush keeps the current background and only the scale changes.
    /// </summary>
    private static void Barra(ScaleTransform escala, Border preenchimento, double pct, Brush? cor)
    {
        escala.ScaleX = Math.Clamp(pct, 0, 100) / 100.0;
        if (cor is not null) preenchimento.Background = cor;
    }

    // ----- temporização: tudo num passo de 1 s -----

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        _tick++;
        AtualizarRelogio();

        // Odd ticks only, so the GPU is read at most every two seconds.
        if (_tick % 2 == 1) _ = GpuAsync();

        // These intervals only start the readers. Each reader stamps its own timestamp when it
        // starts, so a slow reading is not started again on the next tick.
        if ((DateTime.Now - _ultimoSnap).TotalSeconds >= 30) _ = SnapshotAsync(false);
        if ((DateTime.Now - _ultimaDisp).TotalSeconds >= 120) _ = DispositivosAsync();
        if ((DateTime.Now - _ultimaTemp).TotalSeconds >= 5) _ = TemperaturaAsync();

        // The slower readers are launched above this guard, so they keep their schedule even while
        // a fast reading is still pending.
        if (_rapidoBusy) return;
        _rapidoBusy = true;
        try
        {
            // The read runs off the UI thread; after the await, AplicarRapido runs back on the UI
            // thread.
            var d = await Task.Run(TelemetriaService.LerRapido);
            AplicarRapido(d);
        }
        catch { }
        finally { _rapidoBusy = false; }
    }

    private void AtualizarRelogio()
    {
        var agora = DateTime.Now;
        int h = agora.Hour;
        // Hours 5–11 give morning, 12–17 afternoon, and everything else night.
        string saudacao = h is >= 5 and < 12 ? "BOM DIA" :
                          h is >= 12 and < 18 ? "BOA TARDE" : "BOA NOITE";
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // Uses pt-BR day and month abbreviations, uppercased with their dots removed.
        string data = agora.ToString("ddd, dd MMM", br).ToUpperInvariant().Replace(".", "");
        runIniSaudacao.Text = $"{saudacao}  ·  {data}  ·  {agora:HH:mm:ss}";
    }

    private void AplicarRapido(TelemetriaService.Rapido d)
    {
        int cpu = d.Cpu, ram = d.RamPercent, disco = d.DiscoPercent;
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        // CPU
        int nvCpu = Nivel(cpu, 75, 90);
        txtCpuValor.Text = $"{cpu}%";
        // MHz becomes GHz with a pt-BR decimal comma. Example: 3600 gives "3,60 GHz". Zero shows
        // "-- GHz".
        txtCpuGhz.Text = d.CpuMHz > 0 ? (d.CpuMHz / 1000.0).ToString("N2", br) + " GHz" : "-- GHz";
        // Cores and threads come from the snapshot, so they show "--" until one arrives.
        txtCpuNucleos.Text = _cpuNucleos > 0 ? $"{_cpuNucleos} núcleos" : "-- núcleos";
        txtCpuThreads.Text = _cpuThreads > 0 ? $"{_cpuThreads} threads" : "-- threads";
        txtCpuStatus.Text = $"{txtCpuGhz.Text}  ·  {txtCpuNucleos.Text}  ·  {txtCpuThreads.Text}";
        // Glow opacity ranges from 0.30 to 1.0. Example: 50% CPU gives 0.65.
        cpuDieGlow.Opacity = 0.30 + Math.Clamp(cpu, 0, 100) / 100.0 * 0.70;
        Chip(bdIniNivelCpu, txtIniNivelCpu, nvCpu);
        // A floor of 2% keeps a sliver of the bar visible at idle.
        Encher(barCpuFill, trilhoCpu, Math.Max(cpu, 2));

        // RAM
        int nvRam = Nivel(ram, 80, 90);
        txtRamValor.Text = $"{ram}%";
        txtRamUsado.Text = d.RamUsedGB.ToString("N1", br) + " GB";
        txtRamTotal.Text = "de " + d.RamTotalGB.ToString("N0", br) + " GB";
        txtRamStatus.Text = $"{txtRamUsado.Text} {txtRamTotal.Text}";
        string csegRam = CorPainel("#3FE0FF", nvRam);
        Segmentos(ugRamSeg, ram, csegRam, "#E6FCFF", "#0B2A33", "#0E3A46");
        Brilho(ugRamSeg, csegRam);
        Chip(bdIniNivelRam, txtIniNivelRam, nvRam);
        Chip(bdIniNivelRam2, txtIniNivelRam2, nvRam);

        // Disco
        int nvDisco = NivelDisco(disco, d.DiscoLivreGB);
        txtDiscoValor.Text = $"{disco}%";
        txtDiscoStatus.Text = d.DiscoTotalGB > 0
            ? d.DiscoLivreGB.ToString("N0", br) + " GB livres de " + d.DiscoTotalGB.ToString("N0", br) + " GB"
            : d.DiscoLivreGB.ToString("N0", br) + " GB livres";
        // The disk segments stay amber at normal and attention levels and turn red only when
        // critical. The LEDs below use the chip color instead.
        string csegDisco = nvDisco >= 2 ? "#FF4D55" : "#FFC23D";
        txtDiscoStatus.Foreground = Cor(csegDisco);
        Segmentos(ugDiscoBlocos, disco, csegDisco, csegDisco, "#2A2210", "#2A2210");
        Segmentos(ugDiscoTicks, disco, csegDisco, csegDisco, "#2A2210", "#2A2210");
        Brilho(ugDiscoBlocos, csegDisco); Brilho(ugDiscoTicks, csegDisco);
        // o rack de LEDs acompanha o nível (verde / amarelo / vermelho)
        string ledCor = NiveisChip[nvDisco].Cor;
        foreach (var lamp in new[] { discoLamp0, discoLamp1, discoLamp2 })
        {
            lamp.Background = Cor(ledCor);
            Brilho(lamp, ledCor);
        }
        Chip(bdIniNivelDisco, txtIniNivelDisco, nvDisco);

        // Tempo ativo e qtd. de processos
        txtUptimeValor.Text = d.Uptime;
        // A zero process count keeps the previous text.
        if (d.Processos > 0) runInicioProcessos.Text = d.Processos.ToString();

        AplicarRedeVivo(d);

        // histórico da CPU e a nota de saúde com o último resultado
        _cpuHist.Add(cpu);
        while (_cpuHist.Count > 60) _cpuHist.RemoveAt(0);
        // Stored before scoring, so a diagnostic finishing later can reuse it through
        // AtualizarSaudeComUltimo.
        _ultimo = (cpu, ram, disco, d.DiscoLivreGB);
        AtualizarSaude(cpu, ram, disco, d.DiscoLivreGB);
    }

    private void AtualizarSaudeComUltimo()
    {
        // Does nothing until the first fast reading has been applied.
        if (_ultimo is { } u) AtualizarSaude(u.cpu, u.ram, u.disco, u.livreGB);
    }

    /// <summary>
    /// Nota do computador, conta visível em vez de número mágico:
    /// CPU média pesa até 15, RAM até 15, disco até 25, cada temperatura alta 10,
    /// e o diagnóstico mais recente até 34 (pontos de atenção e avisos).
    /// Qualquer nível de atenção ou crítico trava a nota numa faixa abaixo.
    /// A CPU entra como a MÉDIA DOS ÚLTIMOS 10 SEGUNDOS, para a nota não oscilar a cada leitura.
    /// </summary>
    private void AtualizarSaude(double cpu, double ram, double disco, double discoLivreGB)
    {
        // Takes the newest 10 samples, including the current one, which AplicarRapido adds before
        // calling. Falls back to the raw value when the history is empty.
        var janela = _cpuHist.Skip(Math.Max(0, _cpuHist.Count - 10)).ToList();
        double cpuMedia = janela.Count > 0 ? janela.Average() : cpu;
        int score = 100;
        if (cpuMedia >= 90) score -= 15;
        else if (cpuMedia >= 75) score -= 7;
        if (ram >= 90) score -= 15;
        else if (ram >= 80) score -= 7;
        int nvDisco = NivelDisco(disco, discoLivreGB);
        if (nvDisco >= 2) score -= 25;
        else if (nvDisco == 1) score -= 12;
        // Example: CPU average 80 (−7), RAM 85 (−7), disk normal, no hot temperatures, and a
        // diagnostic with 2 attention points (−12) and 3 warnings (−6) gives 68. The floor keeps
        // 68, so the label is ATENÇÃO.
        if (_gpu?.Temp is >= 85) score -= 10;
        if (_tempC is >= 85) score -= 10;
        var diagnostico = DiagnosticoService.Ultimo;
        if (diagnostico is not null)
        {
            // The caps mean at most 4 attention points and 5 warnings count. All deductions
            // together can reach 109, which the clamp below brings back to 0.
            score -= Math.Min(24, 6 * diagnostico.TotalAtencao);
            score -= Math.Min(10, 2 * diagnostico.TotalAviso);
        }

        // piso: um nível de atenção ou crítico em qualquer leitura trava a nota na faixa certa
        var piso = new List<int>
        {
            Nivel(cpuMedia, 75, 90), Nivel(ram, 80, 90), nvDisco
        };
        // GPU temperature uses 80/85 and CPU temperature 75/85. A missing reading adds nothing to
        // the list.
        if (_gpu?.Temp is { } gt) piso.Add(Nivel(gt, 80, 85));
        if (_tempC is { } ct) piso.Add(Nivel(ct, 75, 85));
        int pior = piso.Max();
        // A critical reading caps the score at 64, so it can show at most ATENÇÃO. An attention
        // reading caps it at 84, so it never shows EXCELENTE.
        if (pior >= 2) score = Math.Min(score, 64);
        else if (pior == 1) score = Math.Min(score, 84);

        score = Math.Clamp(score, 0, 100);

        (string texto, string cor) = score >= 85 ? ("EXCELENTE", "#3FB950")
            : score >= 70 ? ("ESTÁVEL", "#4FC3E8")
            : score >= 50 ? ("ATENÇÃO", "#E3A008")
            : ("CRÍTICO", "#F85149");

        txtIniScore.Text = score.ToString();
        txtIniScoreNivel.Text = texto;
        txtIniScoreNivel.Foreground = Cor(cor);
        elIniScore.Stroke = Cor(cor);
        if (elIniScore.Effect is DropShadowEffect fx)
        {
            if (fx.IsFrozen) { fx = fx.Clone(); elIniScore.Effect = fx; }
            fx.Color = (Color)ColorConverter.ConvertFromString(cor);
        }

        const double ARCO = 42.725660088821186;
        // The dash length is ARCO scaled by the score, followed by a gap of 100. Example: a score
        // of 50 gives a dash of 21.363.
        elIniScore.StrokeDashArray = new DoubleCollection { Math.Round(ARCO * score / 100.0, 3), 100 };

        // A frase de aconselhamento: o maior problema ganha o painel, seja ele
        // medição ao vivo ou achado do diagnóstico.
        string titulo, corpo;
        // Checked in priority order: disk at attention or worse, RAM at 90%+, CPU average at 90%+,
        // GPU at 85 °C+, CPU at 85 °C+, diagnostic attention points, and only then the score.
        if (nvDisco >= 1)
        {
            titulo = "Disco do Windows quase cheio";
            corpo = "Com pouco espaço livre, o Windows fica lento e as atualizações podem falhar. "
                  + "Use LIMPAR para apagar temporários e caches, ou veja em Armazenamento o que ocupa mais.";
        }
        else if (ram >= 90)
        {
            titulo = "Memória RAM quase esgotada";
            corpo = "Com a memória cheia, o Windows passa a usar o disco e tudo fica mais lento. "
                  + "Feche o que não está usando ou use OTIMIZAR para encerrar programas em segundo plano.";
        }
        else if (cpuMedia >= 90)
        {
            titulo = "Processador no limite";
            corpo = "O processador está trabalhando no máximo há alguns segundos. "
                  + "Veja em Processos qual programa está consumindo mais.";
        }
        else if (_gpu?.Temp is >= 85)
        {
            titulo = "Placa de vídeo muito quente";
            corpo = "Acima de 85 °C a placa reduz o próprio desempenho para se proteger. "
                  + "Verifique a ventilação do gabinete e a poeira nas ventoinhas.";
        }
        else if (_tempC is >= 85)
        {
            titulo = "Processador muito quente";
            corpo = "Calor em excesso faz o processador reduzir o desempenho sozinho. "
                  + "Verifique a ventilação, a poeira e o cooler.";
        }
        else if (diagnostico is { TotalAtencao: > 0 })
        {
            titulo = $"O diagnóstico encontrou {diagnostico.TotalAtencao} ponto(s) de atenção";
            corpo = "Nada urgente no uso de agora, mas há configurações que merecem uma olhada. "
                  + "Abra o DIAGNÓSTICO COMPLETO para ver o que é e como resolver.";
        }
        else if (score >= 85)
        {
            titulo = "Sistema operando em plena forma";
            corpo = "Processador, memória, disco e placa de vídeo dentro do esperado. "
                  + "Nenhuma ação necessária agora.";
        }
        else
        {
            titulo = "Sistema estável";
            corpo = "Nenhum problema grave no momento. Alguns indicadores estão acima do ideal: "
                  + "confira os medidores abaixo.";
        }
        // Assigns only on change, so identical text is not reset every second.
        if (txtAdvisorTitulo.Text != titulo) txtAdvisorTitulo.Text = titulo;
        if (txtAdvisorCorpo.Text != corpo) txtAdvisorCorpo.Text = corpo;
    }

    private async Task TemperaturaAsync()
    {
        if (_tempBusy) return;
        _tempBusy = true;
        // Stamped before the await so ticks during a slow read do not start it again.
        _ultimaTemp = DateTime.Now;
        try
        {
            var c = await Task.Run(TelemetriaService.LerTemperatura);
            // Stored even when null, so the score and advice stop counting a temperature that can
            // no longer be read.
            _tempC = c;
            if (c is null) { bdIniTemp.Visibility = Visibility.Collapsed; return; }
            bdIniTemp.Visibility = Visibility.Visible;
            runIniTemp.Text = $"{Math.Round(c.Value)}°C";
            // Text is red from 85 °C, amber from 70 °C, and light grey below that.
            runIniTemp.Foreground = c >= 85 ? PincelRecurso("DangerBrush") : c >= 70 ? PincelRecurso("WarningBrush") : Cor("#E6E8EB");
        }
        catch { }
        finally { _tempBusy = false; }
    }

    private async Task GpuAsync()
    {
        // Stops permanently once a reading has marked the GPU unavailable.
        if (_gpuBusy || _gpuOk == false) return;
        _gpuBusy = true;
        try
        {
            var g = await Task.Run(OtimizacaoService.LerGpuAoVivo);
            AplicarGpu(g);
        }
        catch { }
        finally { _gpuBusy = false; }
    }

    private void AplicarGpu(BelvaTia.Models.GpuAoVivo g)
    {
        // Maps 0–100% onto a 270° sweep from −135° to +135°. Example: 50% gives 0°.
        double Angulo(double pct) => -135 + Math.Clamp(pct, 0, 100) / 100.0 * 270;

        // With no usable reading, the panel is reset to zero and _gpuOk is set to false, which
        // also halts further polling.
        if (!g.Ok || g.Uso is null)
        {
            _gpuOk = false;
            txtIniGpuValor.Text = "N/D";
            txtIniGpuDetalhe.Text = "sem leitura ao vivo";
            txtIniNivelGpu.Text = "--";
            Segmentos(ugGpuSeg, 0, "#2FD35A", "#2FD35A", "#12301A", "#12301A");
            Segmentos(spGpuLeds, 0, "#2FD35A", "#2FD35A", "#12301A", "#12301A");
            foreach (var rot in new[] { rotGpuTemp, rotGpuUso, rotGpuVram, rotGpuEnergia }) rot.Angle = -135;
            return;
        }

        _gpuOk = true; _gpu = g;
        double uso = g.Uso.Value;

        // The level is the worse of usage (75/95) and temperature (80/85).
        int nvGpu = Math.Max(Nivel(uso, 75, 95), g.Temp is { } gt ? Nivel(gt, 80, 85) : 0);
        txtIniGpuValor.Text = $"{(int)uso}%";
        var partes = new List<string>();
        if (g.Temp is { } t) partes.Add($"{(int)t}°C");
        double vram = 0;
        if (g.VramTotal is > 0)
        {
            var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // VRAM values are divided by 1024 for the GB text. Example: 6144 used of 8192 shows
            // "VRAM 6,0/8 GB" and gives vram = 75.
            partes.Add($"VRAM {((g.VramUsada ?? 0) / 1024.0).ToString("N1", br)}/{(g.VramTotal.Value / 1024.0).ToString("N0", br)} GB");
            vram = (g.VramUsada ?? 0) / g.VramTotal.Value * 100;
        }
        txtIniGpuDetalhe.Text = partes.Count > 0 ? string.Join("  •  ", partes) : "placa de vídeo";
        txtIniGpuDetalhe.Foreground = nvGpu > 0 ? Cor(NiveisChip[nvGpu].Cor) : Cor("#D5D8DD");
        Chip(bdIniNivelGpu, txtIniNivelGpu, nvGpu);

        // O painel inteiro segue o uso; o que muda com o nível é a cor.
        string csegGpu = CorPainel("#2FD35A", nvGpu);
        Segmentos(ugGpuSeg, uso, csegGpu, csegGpu, "#12301A", "#12301A");
        // The LED strip rounds usage up to the next 20%. Example: 41% lights the strip to 60%.
        Segmentos(spGpuLeds, Math.Ceiling(uso / 20) * 20, csegGpu, csegGpu, "#12301A", "#12301A");
        Brilho(ugGpuSeg, csegGpu);

        // Gauges: temperatura, uso, VRAM e energia (ou ventoinha)
        rotGpuTemp.Angle = Angulo(g.Temp ?? 0);
        rotGpuUso.Angle = Angulo(uso);
        rotGpuVram.Angle = Angulo(vram);
        // Uses power as a percentage of maximum when a maximum is known, otherwise the fan value.
        rotGpuEnergia.Angle = Angulo(g.EnergiaMax is > 0 ? (g.Energia ?? 0) / g.EnergiaMax.Value * 100 : g.Fan ?? 0);
    }

    private void AplicarRedeVivo(TelemetriaService.Rapido d)
    {
        // An empty adapter name or "OFFLINE" counts as disconnected.
        bool conectado = d.Adaptador.Length > 0 && d.Adaptador != "OFFLINE";
        txtIniRedeStatus.Text = conectado ? "CONECTADO" : "OFFLINE";
        txtIniRedeStatus.Foreground = Cor(conectado ? "#3FB950" : "#FF6B70");
        dotIniRede.Fill = Cor(conectado ? "#3FB950" : "#FF6B70");
        txtIniRedeNome.Text = conectado ? "Conectado via " + d.Adaptador : "Sem conexão de rede";
        // a faixa pequena mostra a taxa curta; a taxa completa vai na dica
        if (d.NetRx is { } rx)
        {
            txtIniDownload.Text = RedeService.FormatarTaxa(rx, true);
            txtIniDownload.ToolTip = "Baixando agora: " + RedeService.FormatarTaxa(rx, false);
        }
        if (d.NetTx is { } tx)
        {
            txtIniUpload.Text = RedeService.FormatarTaxa(tx, true);
            txtIniUpload.ToolTip = "Enviando agora: " + RedeService.FormatarTaxa(tx, false);
        }
        // A negative ping is shown as "sem ping".
        if (d.Ping is { } ping) txtIniLatencia.Text = d.Ping >= 0 ? $"{d.Ping} ms" : "sem ping";
    }

    /// <summary>Snapshot: dados de info, armazenamento, IPs e a lista de discos.</summary>
    private async Task SnapshotAsync(bool forcar)
    {
        if (_snapBusy) return;
        // Unforced calls within 25 seconds of the last start return without reading.
        if (!forcar && (DateTime.Now - _ultimoSnap).TotalSeconds < 25) return;
        _snapBusy = true;
        // Stamped before the await so the timer does not start overlapping snapshots.
        _ultimoSnap = DateTime.Now;
        try
        {
            var s = await TelemetriaService.LerSnapshotAsync();
            // Each field is overwritten only when present, so a partial snapshot keeps earlier
            // text. The core and thread counts feed AplicarRapido's status line.
            if (s.CpuNucleos > 0) { _cpuNucleos = s.CpuNucleos; _cpuThreads = s.CpuThreads; }
            if (!string.IsNullOrEmpty(s.SO)) { txtInfoSO.Text = s.SO; txtChipWin.Text = s.SO; }
            if (!string.IsNullOrEmpty(s.CpuNome)) { txtInfoCpu.Text = s.CpuNome; txtChipCpu.Text = s.CpuNome; }
            if (!string.IsNullOrEmpty(s.GpuNome)) { txtInfoGpu.Text = s.GpuNome; txtChipGpu.Text = s.GpuNome; }
            if (!string.IsNullOrEmpty(s.RamTexto)) txtInfoRam.Text = s.RamTexto;
            if (!string.IsNullOrEmpty(s.RamChip)) txtChipRam.Text = s.RamChip;
            if (s.RamPentes > 0 || s.RamTipo is not null)
            {
                txtRamTipo.Text = (s.RamTipo ?? "RAM")
                    + (s.RamPentes > 0 ? $" · {s.RamPentes} {(s.RamPentes == 1 ? "pente" : "pentes")}" : "");
            }
            if (s.RamFreqMHz is { Count: > 0 } freqs)
            {
                // Duplicate frequencies are merged and sorted high to low. Example: 3200, 2666 and
                // 3200 show "3200 / 2666 MHz" with the mixed-frequency tooltip.
                var distintas = freqs.Distinct().OrderByDescending(x => x).ToList();
                txtRamFreq.Text = string.Join(" / ", distintas) + " MHz";
                txtRamFreq.ToolTip = distintas.Count > 1
                    ? "Os pentes estão em frequências diferentes; o computador usa a menor delas para todos."
                    : $"Todos os pentes trabalhando a {distintas[0]} MHz.";
            }
            if (!string.IsNullOrEmpty(s.ArmazenamentoResumo)) txtInfoArmazenamento.Text = s.ArmazenamentoResumo;
            if (!string.IsNullOrEmpty(s.IpLocal)) txtIniIpLocal.Text = s.IpLocal;
            if (!string.IsNullOrEmpty(s.IpPublico)) txtIniIpPublico.Text = s.IpPublico;
            if (!string.IsNullOrEmpty(s.LinkVeloc)) txtIniRedeVeloc.Text = s.LinkVeloc;
            // a lista pode vir vazia; mesmo assim o painel de discos é remontado
            if (s.Discos is not null)
            {
                MontarDiscos(s.Discos);
            }
        }
        catch { }
        finally { _snapBusy = false; }
    }

    /// <summary>
    /// Clears and rebuilds the list on every call; an empty list shows a placeholder line instead.
    /// </summary>
    private void MontarDiscos(List<TelemetriaService.DiscoResumo> discos)
    {
        spIniDiscos.Children.Clear();
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        if (discos.Count == 0)
        {
            spIniDiscos.Children.Add(new TextBlock
            {
                Text = "Nenhum disco encontrado.",
                FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Cor("#565D67")
            });
            return;
        }
        int i = 0;
        foreach (var d in discos)
        {
            int nv = NivelDisco(d.Pct, d.LivreGB);
            // Red when critical, yellow at attention, otherwise a palette color by position.
            // Example: the fifth disk (i = 4) takes CoresDisco[0].
            string color = nv >= 2 ? "#FF6B70" : nv == 1 ? "#F5C04A" : CoresDisco[i % CoresDisco.Length];
            var bloco = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

            var linha = new Grid();
            linha.Children.Add(new TextBlock
            {
                Text = "Disco " + d.Letra + (d.Rotulo.Length > 0 ? " (" + d.Rotulo + ")" : ""),
                FontSize = 11.5, Foreground = Cor("#C9CDD2"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            linha.Children.Add(new TextBlock
            {
                Text = $"{d.Pct}%",
                FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold,
                FontSize = 11.5, Foreground = Cor(color), HorizontalAlignment = HorizontalAlignment.Right
            });
            bloco.Children.Add(linha);

            // a massa ocupa o trilho inteiro e é encolhida pela escala, a partir da esquerda
            var massa = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = Cor(color),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = new ScaleTransform(Math.Clamp(d.Pct / 100.0, 0, 1), 1)
            };
            var trilho = new Border
            {
                Height = 7, CornerRadius = new CornerRadius(4),
                Background = Cor("#171C23"), ClipToBounds = true,
                Margin = new Thickness(0, 6, 0, 0), Child = massa
            };
            bloco.Children.Add(trilho);

            bloco.Children.Add(new TextBlock
            {
                Text = d.LivreGB.ToString("N0", br) + " GB livres de " + d.TotalGB.ToString("N0", br) + " GB",
                FontFamily = new FontFamily("Consolas"), FontSize = 9.5, Foreground = Cor("#6B737D"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            spIniDiscos.Children.Add(bloco);
            i++;
        }
    }

    // ----- rede: dispositivos conectados -----

    private async Task DispositivosAsync()
    {
        if (_dispBusy) return;
        _dispBusy = true;
        // Stamped before the scan so the 120-second schedule counts from the start of the scan.
        _ultimaDisp = DateTime.Now;
        try
        {
            // a mesma varredura compartilhada com o painel Rede
            var v = await RedeService.VarrerCompartilhadoAsync(TimeSpan.FromMinutes(2));
            // A scan with an error but some devices still shows those devices; only an error with
            // no devices shows the message.
            if (v.Erro is not null && v.Dispositivos.Count == 0)
            {
                txtIniDispEstado.Text = "Sem rede ativa para escanear.";
                return;
            }

            var linhas = v.Dispositivos.Select(d => new RedeLinha
            {
                IP = d.IP, MAC = d.MAC, Host = d.Host, Apelido = d.Apelido,
                Fabricante = d.Fabricante, Tipo = d.Tipo, GlifoHex = d.Glifo,
                Confianca = d.Confianca, EsteComputador = d.EsteComputador,
                Roteador = d.Roteador, MacPrivado = d.MacPrivado,
                Online = d.Online, LatenciaMs = d.LatenciaMs, Limite = d.Limite, Ordem = d.Ordem
            }).ToList();

            // Runs on every row before the rows are filtered, sorted and projected below.
            foreach (var l in linhas) l.AtualizarVisual();

            var online = linhas.Where(l => l.Online).ToList();
            var novos = online.Where(l => l.NaoIdentificado).ToList();

            txtIniDispQtd.Text = online.Count.ToString();
            if (novos.Count > 0)
            {
                txtIniDispAlerta.Text = novos.Count == 1 ? "1 NÃO IDENTIFICADO" : $"{novos.Count} NÃO IDENTIFICADOS";
                bdIniDispAlerta.Visibility = Visibility.Visible;
            }
            else bdIniDispAlerta.Visibility = Visibility.Collapsed;

            // Leaves out this computer and the router, and sorts unidentified devices first, then
            // by name.
            var outros = online.Where(l => !l.EsteComputador && !l.Roteador)
                               .OrderByDescending(l => l.NaoIdentificado).ThenBy(l => l.Nome).ToList();
            var destaque = outros.Take(5).Select(l => new DispItem
            {
                Nome = l.Nome, Glifo = l.Glifo,
                Cor = l.NaoIdentificado ? "#F5C04A" : "#8B929B",
                OnlineCor = "#3FB950",
                Borda = l.NaoIdentificado ? "#66F5C04A" : "#252C35",
                Dica = $"{l.IP}  ·  {l.Fabricante}  ·  {l.TipoTexto}"
            }).ToList();
            // Shows at most five devices plus one summary item. Example: 8 others give 5 items and
            // "+3 outros".
            if (outros.Count > 5)
                destaque.Add(new DispItem
                {
                    Nome = $"+{outros.Count - 5} outros", Glifo = "\uE712", // MoreHorizontal
                    Cor = "#6B737D", OnlineCor = "#3A414B", Borda = "#252C35",
                    Dica = "Ver todos na aba Rede"
                });
            icIniDisp.ItemsSource = destaque;
            txtIniDispEstado.Text = outros.Count == 0
                ? "Só este PC e o roteador estão conectados."
                : $"Inclui este PC e o roteador  ·  atualizado às {DateTime.Now:HH:mm}";
        }
        catch (OperationCanceledException) { txtIniDispEstado.Text = "A varredura demorou e foi cancelada."; }
        catch { }
        finally { _dispBusy = false; }
    }

    /// <summary>
    /// Item shape for icIniDisp.ItemsSource, with colors kept as hex strings for the item template.
    /// </summary>
    private class DispItem
    {
        public string Nome { get; set; } = "";
        public string Glifo { get; set; } = "";
        public string Cor { get; set; } = "";
        public string OnlineCor { get; set; } = "";
        public string Borda { get; set; } = "";
        public string Dica { get; set; } = "";
    }
}
