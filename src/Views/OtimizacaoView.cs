/*
 * Drives the Turbo optimization page. The constructor wires every button to its handler and sets
 * up the network, tab and collapse helpers. MostrarSecao always lands on Turbo, and
 * AtualizarTurboUI then decides what to show from three inputs: the license config, the local
 * license and the adjustments still pending in the backup. The three possible areas are the
 * not-configured card, the sales panel and the active panel. Buying opens the store in the browser
 * and starts a polling timer, while activating a key refreshes the same UI. LinhaDe turns an
 * adjustment definition into a display row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>Página Otimização (aba Turbo): rede, Windows, GPU, Drivers, jogos.</summary>
public partial class OtimizacaoView : UserControl
{
    // Turbo
    private string _abaTurbo = "";
    private List<AjusteDef> _jogosPendentes = new();
    private readonly List<AbaUi> _abas = new();

    // CS2
    private List<Cs2ItemLinha> _cs2Itens = new();
    private bool _cs2Competitivo = true;

    // Jogo
    private string _jogoAtual = "";
    private string _jogoOpcId = "";
    private List<OpcaoJogoLinha> _jogoOpcoes = new();
    private List<TweakLinha> _jogoLinhas = new();

    // Recolher caixas
    private HashSet<string> _recolhidos = new();
    private readonly List<CartaoRecolhivel> _cartoes = new();

    // Rede
    private List<TweakLinha> _redeLinhas = new();
    private List<DnsLinha> _dnsLinhas = new();
    private string _redeDestinoNome = "Cloudflare";

    // seção selecionada
    private string _secao = "Nenhuma";

    // Backups
    private List<BpHistoricoItem> _turboHistorico = new();

    // GPU
    private List<TweakLinha> _gpuLinhas = new();
    /// <summary>
    /// Ticks every 1.5 s. It only starts on Loaded when Turbo is shown, the active panel is visible
    /// and the GPU tab is selected. It stops on Unloaded and whenever the license is not active.
    /// </summary>
    private readonly DispatcherTimer _gpuTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Polls every 4 s while a purchase is pending. IniciarAssinatura starts it and CancelarPedido
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _pedidoTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private DateTime _jogosUltima = DateTime.MinValue;

    // Catálogo de jogos
    private readonly Dictionary<string, JogosService.JogoInfo> _jogos = new();

    public OtimizacaoView()
    {
        InitializeComponent();

        // Vitalício (único plano).
        btnTurboIrConta.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.AbrirConta();
        btnPlanoVitalicio.Click += (_, _) => IniciarAssinatura("vitalicio");
        btnTurboCopiarId.Click += BtnTurboCopiarId_Click;
        btnTurboAbrirLink.Click += (_, _) => AbrirUrl(_pedidoUrl);
        btnTurboCancelarEspera.Click += (_, _) => CancelarPedido();
        btnTurboAtivarChave.Click += BtnTurboAtivarChave_Click;
        btnTurboDesfazerTudo.Click += (_, _) => TurboDesfazerTudoAsync(txtTurboVendaResultado, true);
        _pedidoTimer.Tick += PedidoTimer_Tick;

        // Aba Jogos (facilidade do jogador).
        btnJogosAtualizar.Click += (_, _) => AtualizarJogosAsync(true);
        // Each tuple is deconstructed per iteration, so each lambda captures its own id and every
        // button opens its own game.
        foreach (var (botao, id) in new[] { (btnJogoCs2, "cs2"), (btnJogoGta5, "gta5"), (btnJogoBf, "bf"), (btnJogoCod, "cod"), (btnJogoAion2, "aion2") })
            botao.Click += (_, _) => AbrirJogo(id);

        btnTurboRecarregar.Click += (_, _) => CarregarTurboListaAsync();
        btnTurboAplicar.Click += BtnTurboAplicar_Click;
        // Passing false to AjustesAsync undoes the selected rows, and the list is reloaded
        // afterward through the callback.
        btnTurboDesfazer.Click += (_, _) => AjustesAsync(_turboLinhas, false, txtTurboResultado, CarregarTurboListaAsync);
        btnTurboDesfazerTodos.Click += (_, _) => TurboDesfazerTudoAsync(txtTurboResultado, false);
        btnTurboLiberar.Click += BtnTurboLiberar_Click;
        btnTurboReabrir.Click += BtnTurboReabrir_Click;
        _gpuTimer.Tick += GpuTimer_Tick;

        // NVIDIA.
        btnNvAlvoGlobal.Click += (_, _) => NvLerAsync();
        btnNvLer.Click += (_, _) => NvLerAsync();
        btnNvAplicar.Click += (_, _) => NvAcaoAsync(NvGlobal, true);
        btnNvRestaurar.Click += (_, _) => NvAcaoAsync(NvGlobal, false);
        btnTweaksGpuAplicar.Click += (_, _) => AjustesAsync(_gpuLinhas, true, txtTweaksGpuResultado, CarregarGpuTweaksAsync);
        btnTweaksGpuDesfazer.Click += (_, _) => AjustesAsync(_gpuLinhas, false, txtTweaksGpuResultado, CarregarGpuTweaksAsync);

        // Rede.
        InicializarRede();
        InicializarAbas();
        InicializarRecolher();

        // Stopping here keeps the GPU timer from ticking while the view is off screen. Loaded
        // restarts it only under the conditions below.
        Unloaded += (_, _) =>
        {
            _gpuTimer.Stop();
        };
        Loaded += (_, _) =>
        {
            if (_secao == "Turbo" && pnlTurboAtivo.Visibility == Visibility.Visible && _abaTurbo == "Gpu")
                _gpuTimer.Start();
        };

        PintarNvAlvo();
    }

    /// <summary>
    /// All work here is synchronous, so an already completed task is returned. Any open game view
    /// is closed before the Turbo section is shown.
    /// </summary>
    public Task LoadDataAsync()
    {
        FecharJogo();
        MostrarSecao("Turbo");
        return Task.CompletedTask;
    }

    /// <summary>
    /// FindResource throws if the key is not found in the resource tree, so callers must pass keys
    /// that exist.
    /// </summary>
    private Brush PincelRecurso(string chave) => (Brush)FindResource(chave);

    private static Brush Cor(string hex) => UiUtil.Cor(hex);

    /// <summary>
    /// The foreground changes only when a resource key is given. Otherwise the previous color
    /// stays, which may be a warning color from an earlier message.
    /// </summary>
    private void Texto(TextBlock t, string texto, string? corRecurso = null)
    {
        t.Text = texto;
        if (corRecurso != null) t.Foreground = PincelRecurso(corRecurso);
    }

    private static void AbrirUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute is needed so the URL opens in the default browser. Any failure to launch
        // is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Abre uma seção pela barra lateral. Sempre aterrissa na aba Turbo.</summary>
    public void AbrirSecao(string secao) => MostrarSecao(secao);
    /// <summary>
    /// The argument is ignored, so every call sets the section to Turbo.
    /// </summary>
    private void MostrarSecao(string secao)
    {
        _secao = "Turbo";
        pnlTurbo.Visibility = Visibility.Visible;
        AtualizarTurboUI();
    }

    private void AtualizarTurboUI()
    {
        var cfg = OtimizacaoService.GetConfigLicenca();
        // If the machine id cannot be read, the label shows "--" instead of failing the refresh.
        try { txtTurboMaquina.Text = LicencaService.GetMachineId(); }
        catch { txtTurboMaquina.Text = "--"; }
        try { (Window.GetWindow(this) as MainWindow)?.AtualizarTopoConta(); } catch { }

        var lic = LicencaService.GetLicencaLocal();
        bool ativa = lic != null && lic.Ativa;
        // Pending backup adjustments are only looked up when the license is not active. With an
        // active license the list is empty, so the undo card stays hidden.
        var pendentes = ativa ? new List<OtimizacaoService.BackupAjuste>() : OtimizacaoService.TurboPendentesNoBackup();

        // With no store config, no active license and nothing left to undo, only the
        // not-configured card shows and the GPU timer stops.
        if (!cfg.Configurado && !ativa && pendentes.Count == 0)
        {
            cardTurboNaoConfig.Visibility = Visibility.Visible;
            pnlTurboVenda.Visibility = Visibility.Collapsed;
            pnlTurboAtivo.Visibility = Visibility.Collapsed;
            _gpuTimer.Stop();
            return;
        }

        cardTurboNaoConfig.Visibility = Visibility.Collapsed;
        pnlTurboAtivo.Visibility = ativa ? Visibility.Visible : Visibility.Collapsed;
        if (ativa && _secao == "Turbo")
        {
            AtualizarGpuAba();
            AtualizarJogosAsync(false);
            // The driver scan runs once per view instance. It is queued at Background priority so
            // it runs after the current layout and render work.
            if (!_driversAutoVarrido)
            {
                _driversAutoVarrido = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(AbrirDrivers));
            }
        }
        else
        {
            _gpuTimer.Stop();
        }

        // Visible when the store is configured and either there is no active license or an order
        // is pending. It is also visible whenever adjustments remain to undo. Example: not
        // configured, inactive, 2 pending: visible, but the plans grid and key card below stay
        // hidden, leaving the undo card.
        pnlTurboVenda.Visibility = (cfg.Configurado && (!ativa || _pedido != null)) || pendentes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        gridPlanos.Visibility = cfg.Configurado ? Visibility.Visible : Visibility.Collapsed;
        cardTurboChave.Visibility = cfg.Configurado ? Visibility.Visible : Visibility.Collapsed;

        // A revoked license gets its own message ahead of the expired or inactive case.
        if (lic != null && lic.Revogada)
        {
            txtTurboVendaAviso.Text = "SUA LICENÇA FOI CANCELADA. Fale com o suporte do BelvaTia. Os ajustes já aplicados continuam valendo e podem ser desfeitos a qualquer momento.";
            txtTurboVendaAviso.Visibility = Visibility.Visible;
        }
        else if (lic != null && !ativa)
        {
            // Non-lifetime licenses show the expiry converted to local time as dd/MM/yyyy.
            // Lifetime ones get a generic inactive message.
            txtTurboVendaAviso.Text = !lic.Vitalicio
                ? $"SUA LICENÇA VENCEU EM {lic.Expira.ToLocalTime():dd/MM/yyyy}. Compre o acesso vitalício para voltar a usar o Turbo. Os ajustes aplicados podem ser desfeitos a qualquer momento."
                : "Sua licença está inativa. Fale com o suporte. Os ajustes aplicados podem ser desfeitos a qualquer momento.";
            txtTurboVendaAviso.Visibility = Visibility.Visible;
        }
        else
        {
            txtTurboVendaAviso.Visibility = Visibility.Collapsed;
        }

        cardTurboDesfazerVencido.Visibility = pendentes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (pendentes.Count > 0)
            txtTurboDesfazerVencido.Text = $"{pendentes.Count} ajuste(s) continuam valendo: {string.Join("; ", pendentes.Select(p => p.Titulo))}. Você pode mantê-los ou voltar tudo ao original, sem custo.";

        if (ativa)
        {
            // The Turbo list loads only while it is still null, so later refreshes keep the loaded
            // rows.
            if (_turboLinhas == null) CarregarTurboListaAsync();
            if (_secao == "Turbo") AbrirRede();
        }

        // Plans are fetched only while the sales panel is visible. _planosOk is set only after a
        // successful fetch, so a failed fetch is retried on the next refresh.
        if (cfg.Configurado && pnlTurboVenda.Visibility == Visibility.Visible && !_planosOk)
            CarregarPlanosAsync();
    }

    private async Task CarregarPlanosAsync()
    {
        try
        {
            var planos = await OtimizacaoService.GetPlanosAsync();
            _planosOk = true;
            var br = CultureInfo.GetCultureInfo("pt-BR");
            foreach (JObject p in planos)
            {
                // Only the entry with id "vitalicio" is used; other plans are skipped.
                if ((p["id"]?.ToString() ?? "") != "vitalicio") continue;
                double porMes = p["porMes"]?.Value<double>() ?? 0;
                double total = p["total"]?.Value<double>() ?? 0;
                // The price is written only when both values are finite and positive. Only the
                // total is shown, e.g. 1234.5 becomes "R$ 1.234,50" with pt-BR formatting.
                if (double.IsFinite(porMes) && double.IsFinite(total) && porMes > 0 && total > 0)
                    txtPlanoVitalicioPreco.Text = "R$ " + total.ToString("N2", br);
            }
        }
        catch { }
    }

    /// <summary>
    /// Disables the buy and activate buttons together so a purchase and an activation cannot be
    /// started while activation runs.
    /// </summary>
    private void BotoesPlano(bool livre)
    {
        foreach (var b in new[] { btnPlanoVitalicio, btnTurboAtivarChave })
            b.IsEnabled = livre;
    }

    private void BtnTurboCopiarId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(LicencaService.GetMachineId());
            btnTurboCopiarId.Content = "✓ COPIADO";
            // A new timer is created per click and stops itself on its first tick, restoring the
            // label after 2 s.
            var voltar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            voltar.Tick += (s, _) =>
            {
                voltar.Stop();
                btnTurboCopiarId.Content = "COPIAR ID";
            };
            voltar.Start();
        }
        catch (Exception ex)
        {
            Texto(txtTurboVendaResultado, "Não consegui copiar: " + ex.Message, "DangerBrush");
        }
    }

    /// <summary>
    /// Records the plan as the pending order and opens the store page with the plan id URL-escaped.
    /// It then shows the waiting panel and starts polling. The message uses the plan's display name
    /// from NomesPlano, falling back to the raw id.
    /// </summary>
    private void IniciarAssinatura(string plano)
    {
        _pedido = plano;
        _pedidoUrl = "https://www.loja.example/conta.html?comprar=" + Uri.EscapeDataString(plano);
        AbrirUrl(_pedidoUrl);
        pnlTurboAguardando.Visibility = Visibility.Visible;
        _pedidoTimer.Start();
        Texto(txtTurboVendaResultado, "Abri a página do plano " + NomesPlano.GetValueOrDefault(plano, plano) + " no seu navegador. Depois de pagar, a chave aparece em Minha Conta — cole no campo acima ou ative por lá.", "TextSecondaryBrush");
    }

    /// <summary>
    /// Clears everything IniciarAssinatura set, so pnlTurboVenda's pending-order condition no
    /// longer holds on the next refresh.
    /// </summary>
    private void CancelarPedido()
    {
        _pedidoTimer.Stop();
        _pedido = null;
        _pedidoUrl = null;
        pnlTurboAguardando.Visibility = Visibility.Collapsed;
    }

    private async void BtnTurboAtivarChave_Click(object sender, RoutedEventArgs e)
    {
        string chave = (tbTurboChave.Text ?? "").Trim();
        // A blank or whitespace-only key only shows a warning and never reaches the service.
        if (chave.Length == 0)
        {
            Texto(txtTurboVendaResultado, "Digite a sua chave (ZTX-XXXX-XXXX-XXXX-XXXX).", "WarningBrush");
            return;
        }
        // Buttons stay disabled for the whole await and are re-enabled in finally, on success and
        // on failure.
        BotoesPlano(false);
        Texto(txtTurboVendaResultado, "Ativando...", "TextSecondaryBrush");
        try
        {
            var lic = await OtimizacaoService.AtivarChaveAsync(chave);
            tbTurboChave.Text = "";
            // Success clears the field and reports either the expiry date or lifetime access.
            // AtualizarTurboUI then switches the panels to the active state.
            Texto(txtTurboVendaResultado, !lic.Vitalicio
                ? $"Chave ativada! Turbo liberado até {lic.Expira.ToLocalTime():dd/MM/yyyy}."
                : "Chave ativada! Acesso vitalício ao Turbo liberado.", "SuccessBrush");
            AtualizarTurboUI();
        }
        catch (Exception ex)
        {
            Texto(txtTurboVendaResultado, "Não foi possível ativar: " + ex.Message, "DangerBrush");
        }
        finally
        {
            BotoesPlano(true);
        }
    }

    /// <summary>
    /// Builds a display row from a definition and its status code. Extra joins "ADMIN" for Admin
    /// scope and any detail with "  //  ", e.g. Admin plus "x" gives "ADMIN  //  x". An impact
    /// without a color entry falls back to a neutral gray. A row is preselected only when the
    /// adjustment is recommended and its code is "NaoAplicado".
    /// </summary>
    private static TweakLinha LinhaDe(AjusteDef d, string codigo, string detalhe)
    {
        var extras = new List<string>();
        if (d.Escopo == "Admin") extras.Add("ADMIN");
        if (!string.IsNullOrEmpty(detalhe)) extras.Add(detalhe);
        return new TweakLinha
        {
            Id = d.Id,
            Def = d,
            Titulo = d.Titulo,
            Descricao = d.Descricao,
            Escopo = d.Escopo,
            Extra = string.Join("  //  ", extras),
            ExtraCor = "#8B929B",
            Impacto = d.Impacto,
            ImpactoCor = OtimizacaoService.CorImpacto.TryGetValue(d.Impacto, out var cor) ? cor : "#3A414B",
            Status = OtimizacaoService.TxtStatus[codigo],
            StatusCor = OtimizacaoService.CorStatus[codigo],
            ReinicioVis = d.Reinicio ? Visibility.Visible : Visibility.Collapsed,
            Selecionado = d.Recomendado && codigo == "NaoAplicado",
            Codigo = codigo
        };
    }
}
