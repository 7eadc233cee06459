/*
 * Shows the devices found on the local network, the machine's network adapters and a live
 * download/upload rate, and lets the user name or mark a device and, with a PRO license, get help
 * limiting or blocking it on the router. Scans come from RedeService. AtualizarTabela merges them
 * into _linhas by a stable key, and a sorted, filtered view of _linhas feeds the list. Selection
 * drives AtualizarDetalhe, which fills the detail panel. _selChave remembers the selected device
 * so refreshes and filter changes can restore it. PRO-gated handlers call OferecerPro first. A
 * one-second timer samples byte counters only while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

public partial class RedeView : UserControl
{
    /// <summary>
    /// Backing rows for the device list; rows are updated in place so bindings and selection
    /// survive rescans.
    /// </summary>
    private readonly ObservableCollection<RedeLinha> _linhas = new();
    /// <summary>
    /// Default view over _linhas; sorting and filtering happen here, so the list is never bound to
    /// _linhas directly.
    /// </summary>
    private readonly ICollectionView _view;
    private string _filtro = "Todos";
    /// <summary>
    /// Set for the whole of VarrerAsync so a second scan request is ignored while one is running.
    /// </summary>
    private bool _escaneando;

    // Seleção atual guardada pela chave estável (MAC), para sobreviver a refresh.
    private string _selChave = "";

    // Estado vindo da última varredura.
    private string _gateway = "";
    /// <summary>
    /// Router page URL reported by the scan; UrlRoteador prefers it over the gateway address.
    /// </summary>
    private string _rotUrl = "";

    // Taxa: sample anterior do contador de bytes de todos os adaptadores.
    private (double recv, double sent, DateTime t)? _ultimoTotal;
    /// <summary>
    /// The tick handler awaits a background read, so the next tick can fire before it ends; this
    /// flag drops such overlapping ticks.
    /// </summary>
    private bool _trafLendo;
    private readonly DispatcherTimer _trafTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Maps each limit chip to its Mbps value; 0 means no limit.
    /// </summary>
    private readonly Dictionary<Button, int> _limites;
    private readonly List<TextBlock> _cadeados = new();

    /// <summary>
    /// Wires every control, builds the view and the PRO locks, and starts the traffic timer only
    /// while loaded; the device data itself arrives later through LoadDataAsync.
    /// </summary>
    public RedeView()
    {
        InitializeComponent();

        _view = CollectionViewSource.GetDefaultView(_linhas);
        // Rows are ordered by the Ordem value supplied with each scanned device, not by insertion
        // order.
        _view.SortDescriptions.Add(new SortDescription(nameof(RedeLinha.Ordem), ListSortDirection.Ascending));
        // The filter closure reads _filtro at each Refresh, so DefinirFiltro only has to change
        // the field and refresh.
        _view.Filter = o => o is RedeLinha l && _filtro switch
        {
            "Desc" => l.NaoIdentificado,
            "Online" => l.Online,
            _ => true,
        };
        lbRedeDisp.ItemsSource = _view;

        _limites = new Dictionary<Button, int>
        {
            [btnRedeLim0] = 0,
            [btnRedeLim1] = 1,
            [btnRedeLim2] = 2,
            [btnRedeLim5] = 5,
            [btnRedeLim10] = 10,
            [btnRedeLim20] = 20,
        };

        // The manual button forces a scan and bypasses the 60-second cache check in VarrerAsync.
        btnRedeEscanear.Click += (_, _) => VarrerAsync(forcar: true);
        btnRedeOtimizar.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.Navegar("Otimizacao:Rede");

        lbRedeDisp.SelectionChanged += (_, _) => AtualizarDetalhe();

        btnRedeFiltroTodos.Click += (_, _) => DefinirFiltro("Todos");
        btnRedeFiltroDesc.Click += (_, _) => DefinirFiltro("Desc");
        btnRedeFiltroOnline.Click += (_, _) => DefinirFiltro("Online");

        btnRedeSalvarApelido.Click += (_, _) =>
        {
            // The nickname is trimmed, and a null Text is treated as empty, before it is saved.
            if (SalvarAtual(apelido: (tbRedeDetApelido.Text ?? "").Trim()))
                Texto("Apelido salvo.", "SuccessBrush");
        };
        btnRedeConfiavel.Click += (_, _) =>
        {
            if (SalvarAtual(marca: "confiavel"))
                Texto("Marcado como confiável.", "SuccessBrush");
        };
        btnRedeDesconhecido.Click += (_, _) =>
        {
            if (SalvarAtual(marca: "desconhecido"))
                Texto("Marcado como suspeito. Você pode bloqueá-lo no roteador.", "WarningBrush");
        };

        btnRedeBloquear.Click += BtnRedeBloquear_Click;
        btnRedeAbrir.Click += (_, _) =>
        {
            // The PRO check comes before the selection check, so a non-PRO user sees the offer
            // even with nothing selected.
            if (!OferecerPro()) return;
            var linha = Selecionado;
            // The device is opened as a plain HTTP address built from its IP.
            if (linha != null) Abrir("http://" + linha.IP);
        };
        btnRedeCopiar.Click += (_, _) =>
        {
            if (!OferecerPro()) return;
            var linha = Selecionado;
            if (linha == null) return;
            try { Clipboard.SetText(linha.IP + "  " + linha.MAC); Texto("IP e MAC copiados.", "SuccessBrush"); }
            catch { /* área de transferência ocupada: ignora */ }
        };

        // All six limit chips share one handler that looks up its value in _limites.
        foreach (var b in _limites.Keys) b.Click += BtnLimite_Click;
        btnRedeAplicarLimite.Click += BtnRedeAplicarLimite_Click;

        // Runs after _limites is built, because the chip buttons come from its keys, and before
        // AplicarTravaPro, which sets the visibility of the locks created here.
        CriarCadeados();
        bdRedeLimiteTrava.MouseLeftButtonUp += (_, _) => OferecerPro();
        bdRedeAcoesTrava.MouseLeftButtonUp += (_, _) => OferecerPro();
        AplicarTravaPro();

        _trafTimer.Tick += TrafTimer_Tick;
        // Clearing the previous sample makes the first tick after a reload record a baseline only,
        // so no rate is computed across the time the view was unloaded.
        Loaded += (_, _) => { _ultimoTotal = null; _trafTimer.Start(); };
        Unloaded += (_, _) => _trafTimer.Stop();

        // Nothing is selected yet, so this shows the empty detail panel.
        AtualizarDetalhe();
    }

    // ----- entrada -----

    public async Task LoadDataAsync()
    {
        // Reaplica a trava conforme trial/licença.
        AplicarTravaPro();

        // Mostra o que já foi varrido neste ciclo sem esperar a rede.
        if (_linhas.Count == 0)
        {
            // A cached scan from RedeService is shown at once, so the list is not blank while a
            // new scan may run.
            var ultima = RedeService.UltimaVarredura;
            // Com linhas na tela, DefinirEscaneando tira o aviso de varredura que o XAML começa mostrando.
            if (ultima != null) { AtualizarTabela(ultima); DefinirEscaneando(_escaneando); }
        }

        // The scan is started without awaiting so the adapter list loads in parallel; VarrerAsync
        // catches its own errors.
        _ = VarrerAsync(forcar: false);
        await AtualizarAdaptadoresAsync();
    }

    // ----- pincéis e glifos -----

    private Brush PincelRecurso(string chave) => (Brush)FindResource(chave);

    /// <summary>
    /// Brushes built from hex literals, unlike PincelRecurso, which looks up named theme resources.
    /// </summary>
    private static Brush Cor(string hex) => UiUtil.Cor(hex);

    /// <summary>
    /// Parses a hex code point into a single character, for example "E968" becomes the char 0xE968,
    /// for use with an icon font.
    /// </summary>
    private static string GlifoDe(string hex) => ((char)Convert.ToInt32(hex, 16)).ToString();

    private RedeLinha? Selecionado => lbRedeDisp.SelectedItem as RedeLinha;

    private void Texto(string texto, string corRecurso)
    {
        txtRedeDetResultado.Text = texto;
        txtRedeDetResultado.Foreground = PincelRecurso(corRecurso);
    }

    /// <summary>Abre URL/caminho com o app padrão do Windows.</summary>
    private static void Abrir(string url)
    {
        // UseShellExecute lets the shell pick the default handler for a URL.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* nada associado: ignora */ }
    }

    private string UrlRoteador()
    {
        if (_rotUrl.Length > 0) return _rotUrl;
        return _gateway.Length > 0 ? "http://" + _gateway : "";
    }

    // ----- adaptadores -----

    private async Task AtualizarAdaptadoresAsync()
    {
        // Adapter enumeration runs off the UI thread; the UI is updated after the await.
        var adaptadores = await Task.Run(() => RedeService.Adaptadores());
        var glifos = new Dictionary<string, string>
        {
            ["Wi-Fi"] = "E701",
            ["Cabo"] = "E839",
            ["Bluetooth"] = "E702",
            ["Virtual"] = "E950",
            ["Rede"] = "E968",
        };
        // Each adapter becomes a display row; an inactive adapter shows "--" speed and a dimmed
        // look.
        icRedeAdapt.ItemsSource = adaptadores.Select(a =>
        {
            // Status is chosen in order: active gives CONECTADO, a status containing
            // "Disconnected" gives DESCONECTADO, and any other status is shown in upper case as
            // given.
            var (status, statusCor, fundo) = a.Ativo
                ? ("CONECTADO", "#5FD37A", "#14261A")
                : a.Status.Contains("Disconnected")
                    ? ("DESCONECTADO", "#8B929B", "#1A1F25")
                    : (a.Status.ToUpperInvariant(), "#8B929B", "#1A1F25");
            // An IPv4 of "--" is shown as blank, and an adapter type missing from the glyph table
            // falls back to "E968".
            return new RedeAdaptadorLinha
            {
                Adaptador = a.Nome,
                Velocidade = a.Ativo ? a.Velocidade : "--",
                IPv4 = a.IPv4 != "--" ? a.IPv4 : "",
                Glifo = GlifoDe(glifos.TryGetValue(a.Tipo, out var g) ? g : "E968"),
                Cor = a.Ativo ? "#4FC3E8" : "#5A616B",
                StatusTexto = status,
                StatusCor = statusCor,
                StatusFundo = fundo,
                Opacidade = a.Ativo ? 1.0 : 0.6,
            };
        }).ToList();

        // The header uses the first adapter that is active and has an address; with none it shows
        // "sem conexão".
        var ativo = adaptadores.FirstOrDefault(a => a.Ativo && a.IPv4 != "--");
        if (ativo != null)
        {
            txtRedeConexao.Text = ativo.Tipo + "  ·  " + ativo.IPv4;
            txtRedeConexaoIcone.Foreground = Cor("#5FD37A");
        }
        else
        {
            txtRedeConexao.Text = "sem conexão";
            txtRedeConexaoIcone.Foreground = PincelRecurso("TextSecondaryBrush");
        }
    }

    // ----- taxa de tráfego -----

    private async void TrafTimer_Tick(object? sender, EventArgs e)
    {
        // Skips this tick if the previous read is still running.
        if (_trafLendo) return;
        _trafLendo = true;
        try
        {
            var (recv, sent) = await Task.Run(() => RedeService.Totais());
            var agora = DateTime.UtcNow;
            // The rate needs two samples, so the first tick after load only stores one.
            if (_ultimoTotal is { } u)
            {
                // The elapsed time is held to at least 0.2 s so a very short interval cannot
                // inflate the rate, and negative deltas from a counter that dropped are clamped to
                // 0. Example: 1,000,000 bytes received, then 1,500,000 one second later, gives
                // 500,000 bytes per second passed to FormatarTaxa.
                var seg = Math.Max(0.2, (agora - u.t).TotalSeconds);
                var down = Math.Max(0, (recv - u.recv) / seg);
                var up = Math.Max(0, (sent - u.sent) / seg);
                txtRedeTraf.Text = RedeService.FormatarTaxa(down) + "  /  " + RedeService.FormatarTaxa(up);
            }
            // The sample is stored even on the first tick, so the next tick has a baseline.
            _ultimoTotal = (recv, sent, agora);
        }
        catch { /* contadores indisponíveis nesse instante */ }
        finally { _trafLendo = false; }
    }

    // ----- varredura -----

    private void DefinirEscaneando(bool ativo)
    {
        // The scan button stays disabled while a scan runs, so the user cannot start a second one.
        txtRedeScanTxt.Text = ativo ? "ESCANEANDO..." : "ESCANEAR";
        btnRedeEscanear.IsEnabled = !ativo;
        // The placeholder panel only appears while the list is empty; once rows exist it is
        // collapsed whatever the scan state.
        if (_linhas.Count == 0)
        {
            pnlRedeScan.Visibility = Visibility.Visible;
            // Only the scanning text is replaced by "none found", so messages such as SEM REDE
            // ATIVA set before finally runs stay on screen.
            if (ativo) txtRedeScanEstado.Text = "ESCANEANDO A REDE...";
            else if (txtRedeScanEstado.Text == "ESCANEANDO A REDE...")
                txtRedeScanEstado.Text = "NENHUM DISPOSITIVO ENCONTRADO";
        }
        else
        {
            pnlRedeScan.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// With forcar false it returns early if a scan is running or the cached scan is under 60 s
    /// old. For example, a cache 45 s old leaves the current table as it is. Otherwise it runs a
    /// shared scan with a 60-second limit and merges the result.
    /// </summary>
    private async Task VarrerAsync(bool forcar)
    {
        if (_escaneando) return;

        // Evita scan automático repetido: se a última varredura tem menos de
        // 60 s e não é forçada, apenas mostra o cache.
        if (!forcar && RedeService.UltimaVarredura != null
            && (DateTime.Now - RedeService.UltimaVarreduraEm).TotalSeconds < 60)
            return;

        _escaneando = true;
        DefinirEscaneando(true);

        try
        {
            var saida = await RedeService.VarrerCompartilhadoAsync(TimeSpan.FromSeconds(60), forcar);

            // An error alone is not fatal: if devices still came back they are shown; only an
            // error with no devices leaves the table unchanged.
            if (saida.Erro != null && saida.Dispositivos.Count == 0)
            {
                txtRedeScanEstado.Text = "SEM REDE ATIVA";
                txtRedeRodape.Text = saida.Erro;
                return;
            }

            AtualizarTabela(saida);
        }
        catch (OperationCanceledException)
        {
            txtRedeScanEstado.Text = "A VARREDURA DEMOROU E FOI CANCELADA";
        }
        catch (Exception ex)
        {
            txtRedeRodape.Text = "Erro na varredura: " + ex.Message;
        }
        finally
        {
            // Runs on success, error, cancellation and the early return alike, so the button is
            // always re-enabled.
            _escaneando = false;
            DefinirEscaneando(false);
        }
    }

    /// <summary>
    /// Merges a scan into _linhas. It stores the gateway and router URL, updates or adds a row per
    /// device, removes rows whose keys are gone, recounts online and unidentified devices,
    /// refreshes the view while keeping the selection, and redraws the detail panel.
    /// </summary>
    private void AtualizarTabela(RedeService.Varredura saida)
    {
        _gateway = saida.Gateway;
        _rotUrl = saida.RoteadorUrl;

        // Upsert por chave estável (MAC; fallback IP) preservando UI-state.
        var chavesAtivas = new HashSet<string>();
        int online = 0, desconhecidos = 0;

        foreach (var d in saida.Dispositivos)
        {
            // The key is the MAC, unless it is empty or "--"; then "IP:" plus the IP is used. A
            // second device with the same key updates the same row.
            var chave = (d.MAC.Length > 0 && d.MAC != "--") ? d.MAC : "IP:" + d.IP;
            chavesAtivas.Add(chave);

            // Reusing an existing row keeps its identity, so the list's selection still points at
            // it after the update.
            var linha = _linhas.FirstOrDefault(x => x.Chave == chave);
            var novo = linha == null;
            if (linha == null) linha = new RedeLinha { Chave = chave };

            // Dados brutos da rede
            linha.IP = d.IP;
            linha.MAC = d.MAC;
            linha.Host = d.Host;
            linha.Apelido = d.Apelido;
            linha.Fabricante = d.Fabricante;
            linha.Tipo = d.Tipo;
            linha.GlifoHex = d.Glifo;
            linha.Confianca = d.Confianca;
            linha.EsteComputador = d.EsteComputador;
            linha.Roteador = d.Roteador;
            linha.MacPrivado = d.MacPrivado;
            linha.Online = d.Online;
            linha.LatenciaMs = d.LatenciaMs;
            linha.Limite = d.Limite;
            linha.Ordem = d.Ordem;
            // Derived display values are recomputed only after every raw field is set.
            linha.AtualizarVisual();

            // New rows are added only after all fields are filled, so the view sorts and filters
            // them with their final values.
            if (novo) _linhas.Add(linha);

            if (d.Online) online++;
            if (linha.NaoIdentificado) desconhecidos++;
        }

        // Remove os que saíram da rede (de trás pra frente).
        for (int i = _linhas.Count - 1; i >= 0; i--)
            if (!chavesAtivas.Contains(_linhas[i].Chave))
                _linhas.RemoveAt(i);

        // Refresh is needed because rows changed in place, which the view does not re-sort or
        // re-filter on its own.
        AplicarFiltroMantendoSelecao();

        txtRedeQtd.Text = online.ToString();
        txtRedeQtdDesc.Text = desconhecidos.ToString();
        // The unidentified count drives its own text, the alert icon and the filter button
        // caption, in the same way as AtualizarContadores.
        txtRedeQtdDesc.Foreground = desconhecidos > 0 ? PincelRecurso("WarningBrush") : Cor("#5FD37A");
        txtRedeAlertaIcone.Foreground = desconhecidos > 0 ? PincelRecurso("WarningBrush") : Cor("#3FB950");
        btnRedeFiltroDesc.Content = desconhecidos > 0
            ? $"NÃO IDENTIFICADOS  {desconhecidos}" : "NÃO IDENTIFICADOS";

        txtRedeInfo.Text = saida.Rede != "--" ? saida.Rede + " // " + saida.Interface : "SEM REDE";
        // The footer counts every device in the scan, including offline ones, while the header
        // count above is online devices only.
        txtRedeRodape.Text = $"REDE {saida.Rede}  //  ROTEADOR {saida.Gateway}  //  {saida.Dispositivos.Count} APARELHOS  //  {DateTime.Now:HH:mm:ss}";

        AtualizarDetalhe();
    }

    /// <summary>
    /// Refresh can clear the selection, and SelectionChanged then runs AtualizarDetalhe, which
    /// resets _selChave to "". So the key is read first and then used to reselect the matching row
    /// if it is still visible under the current filter.
    /// </summary>
    private void AplicarFiltroMantendoSelecao()
    {
        var chave = _selChave; // guarda antes do refresh reposicionar
        _view.Refresh();

        // Se a linha selecionada saiu do filtro e voltou, reancora pela chave.
        if (chave.Length > 0 && Selecionado?.Chave != chave)
        {
            var alvo = _view.Cast<RedeLinha>().FirstOrDefault(x => x.Chave == chave);
            if (alvo != null) lbRedeDisp.SelectedItem = alvo;
        }
    }

    /// <summary>
    /// Exactly one filter button gets the "ativo" tag.
    /// </summary>
    private void DefinirFiltro(string filtro)
    {
        _filtro = filtro;
        btnRedeFiltroTodos.Tag = filtro == "Todos" ? "ativo" : "";
        btnRedeFiltroDesc.Tag = filtro == "Desc" ? "ativo" : "";
        btnRedeFiltroOnline.Tag = filtro == "Online" ? "ativo" : "";
        AplicarFiltroMantendoSelecao();
        AtualizarDetalhe();
    }

    // ----- gate PRO: limite e ações (bloquear passa pelo roteador) -----

    private static bool EhPro => LicencaService.GetLicencaLocal() is { } lic && lic.Ativa;

    /// <summary>
    /// Adds a lock glyph to the limit chips and the four action buttons. A text caption is wrapped
    /// with the lock in a horizontal panel, and a panel caption gets the lock inserted first. A
    /// button with any other content gets no lock and is not tracked in _cadeados.
    /// </summary>
    private void CriarCadeados()
    {
        // Cadeado decorativo visível também no trial, destacando o recurso PRO
        // antes do clique. O clique continua abrindo o gate legítimo.
        var alvos = _limites.Keys.Concat(new Button[] { btnRedeAplicarLimite, btnRedeBloquear, btnRedeAbrir, btnRedeCopiar });
        foreach (var b in alvos)
        {
            var cad = new TextBlock
            {
                Text = "\uE72E", // Segoe Fluent Icons: cadeado
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = Cor("#F5C04A"),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Recurso PRO",
            };
            if (b.Content is string s)
            {
                // Preserva o texto do botão embrulhando num StackPanel centralizado.
                var caixa = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                caixa.Children.Add(cad);
                caixa.Children.Add(new TextBlock { Text = s, VerticalAlignment = VerticalAlignment.Center });
                b.Content = caixa;
            }
            else if (b.Content is Panel p)
            {
                p.Children.Insert(0, cad);
            }
            else
            {
                continue;
            }
            _cadeados.Add(cad);
        }
    }

    /// <summary>
    /// The license is read once, and the locks, PRO badges and click overlays are then shown or
    /// hidden together, with the gated panels dimmed to 0.6 when not PRO.
    /// </summary>
    private void AplicarTravaPro()
    {
        bool pro = EhPro;
        var bloquear = pro ? Visibility.Collapsed : Visibility.Visible;
        foreach (var c in _cadeados) c.Visibility = bloquear;
        bdRedeLimitePro.Visibility = bloquear;
        bdRedeAcoesPro.Visibility = bloquear;
        bdRedeLimiteTrava.Visibility = bloquear;
        bdRedeAcoesTrava.Visibility = bloquear;
        pnlRedeLimite.Opacity = pro ? 1.0 : 0.6;
        pnlRedeAcoes.Opacity = pro ? 1.0 : 0.6;
    }

    /// <summary>Não-PRO: informa o recurso e oferece a Otimização. Retorna se pode prosseguir.</summary>
    private bool OferecerPro()
    {
        // An active license also re-hides the locks, in case it was activated after the view was
        // built.
        if (EhPro)
        {
            AplicarTravaPro();
            return true;
        }
        var r = MessageBox.Show(
            "Limitar o consumo de internet de cada aparelho e as ações sobre eles " +
            "(bloquear no roteador, abrir no navegador e copiar IP e MAC) são recursos PRO, " +
            "liberados com a assinatura da Otimização Turbo.\r\n\r\n" +
            "Quer conhecer os planos agora?",
            "Recurso PRO", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (r == MessageBoxResult.Yes)
            (Window.GetWindow(this) as MainWindow)?.Navegar("Otimizacao:Rede");
        // A non-PRO user can never proceed from here, even after choosing Yes; Yes only navigates
        // to the plans.
        return false;
    }

    // ----- seleção / painel de detalhe -----

    private void AtualizarDetalhe()
    {
        var linha = Selecionado;

        if (linha == null)
        {
            pnlRedeVazio.Visibility = Visibility.Visible;
            svRedeDetalhe.Visibility = Visibility.Collapsed;
            // Clearing the key makes the next selection count as a change, so its fields are
            // reset.
            _selChave = "";
            return;
        }

        // Só reseta texto e campos quando a seleção muda: refresh não apaga o que o usuário digitou.
        if (linha.Chave != _selChave)
        {
            _selChave = linha.Chave;
            txtRedeDetResultado.Text = "";
            tbRedeDetApelido.Text = linha.Apelido;
        }

        pnlRedeVazio.Visibility = Visibility.Collapsed;
        svRedeDetalhe.Visibility = Visibility.Visible;

        bool selfOuRoteador = linha.EsteComputador || linha.Roteador;

        // Hex
        pathRedeDetHex.Stroke = Cor(linha.IconeCor);
        // ColorConverter throws on strings it cannot parse; then the glow keeps its previous color
        // while the stroke above still gets the new one.
        try { fxRedeDetHex.Color = (Color)ColorConverter.ConvertFromString(linha.IconeCor); }
        catch { } // cor fora do formato conhecido: mantém o que estava

        txtRedeDetGlifo.Text = linha.Glifo;
        txtRedeDetGlifo.Foreground = Cor(linha.IconeCor);
        txtRedeDetNome.Text = linha.Nome;
        txtRedeDetTipo.Text = linha.Tipo;
        txtRedeDetTrust.Text = linha.TrustTexto;
        txtRedeDetTrust.Foreground = Cor(linha.TrustCor);
        bdRedeDetTrust.Background = Cor(linha.TrustFundo);
        txtRedeDetOnline.Text = linha.Online ? "ONLINE" : "SEM RESPOSTA";
        txtRedeDetOnline.Foreground = Cor(linha.Online ? "#5FD37A" : "#8B929B");

        txtRedeDetIp.Text = linha.IP;
        txtRedeDetMac.Text = linha.MAC != "--" ? linha.MAC : "não visível";
        txtRedeDetFab.Text = linha.MacPrivado ? "MAC privado (aleatório)" : linha.Fabricante;
        txtRedeDetHost.Text = linha.Host.Length > 0 ? linha.Host : "não informado";

        // Próprio computador / roteador: sem marcação de confiança, bloqueio ou limite.
        bool permiteAcoes = !selfOuRoteador;
        // Only the nickname stays editable for this PC and the router; marking, blocking and
        // limiting are turned off below.
        tbRedeDetApelido.IsEnabled = true;   // apelido liberado também no próprio PC/roteador
        btnRedeConfiavel.IsEnabled = permiteAcoes;
        btnRedeDesconhecido.IsEnabled = permiteAcoes;
        btnRedeBloquear.IsEnabled = permiteAcoes;
        btnRedeBloquear.Opacity = permiteAcoes ? 1.0 : 0.4;
        // Opening in the browser depends only on the device answering and having an IP, so it is
        // allowed for the router too.
        btnRedeAbrir.IsEnabled = linha.Online && linha.IP.Length > 0;

        AtualizarChipsLimite(linha.Limite, permiteAcoes);

        // The hint is chosen in order: this PC, router, private MAC, then the general advice for
        // unknown devices.
        txtRedeDetDica.Text = linha.EsteComputador
            ? "Este é o seu computador."
            : linha.Roteador
                ? "Este é o seu roteador — a porta de entrada da internet. Abra no navegador para entrar nas configurações dele."
                : linha.MacPrivado
                    ? "Este aparelho usa um MAC aleatório (recurso de privacidade de celulares e notebooks). O fabricante fica oculto; use o apelido para reconhecê-lo."
                    : "Não reconhece este aparelho? Marque como SUSPEITO e use BLOQUEAR NO ROTEADOR: o bloqueio de verdade é feito lá, pelo endereço MAC.";
    }

    /// <summary>
    /// Tags the chip whose value equals the limit; a value outside the chip set tags none. Apply is
    /// enabled only when chips are enabled and a limit above 0 is stored.
    /// </summary>
    private void AtualizarChipsLimite(int limite, bool habilitado)
    {
        foreach (var (btn, val) in _limites)
        {
            btn.Tag = val == limite ? "ativo" : "";
            btn.IsEnabled = habilitado;
        }
        btnRedeAplicarLimite.IsEnabled = habilitado && limite > 0;
    }

    /// <summary>
    /// Null arguments and a limit of -1 mean "leave unchanged". Returns true only when the save
    /// succeeded, so callers show their success message only then.
    /// </summary>
    private bool SalvarAtual(string? apelido = null, string? marca = null, int limite = -1)
    {
        var linha = Selecionado;
        if (linha == null) return false;

        // Only MAC-keyed devices can be saved; rows keyed by IP are refused with a warning.
        if (string.IsNullOrEmpty(linha.MAC) || linha.MAC == "--")
        {
            Texto("Sem MAC visível: não dá para guardar este aparelho.", "WarningBrush");
            return false;
        }

        try
        {
            // limite == -1 deixa o valor guardado inalterado (editar só o apelido
            // não apaga um corte que já está no roteador). 0 = sem corte.
            var salvo = RedeService.SalvarDispositivo(linha.MAC, apelido, marca, limite);

            // The row takes the values returned by the save, with a null nickname or mark turned
            // into an empty string.
            linha.Apelido = salvo.apelido ?? "";
            // Próprio PC e roteador nunca ganham marca de confiança.
            linha.Confianca = (linha.EsteComputador || linha.Roteador) ? "confiavel" : salvo.confianca ?? "";
            linha.Limite = salvo.limite;
            linha.AtualizarVisual();

            // A new mark can change NaoIdentificado, so the unidentified count is recomputed over
            // all rows and the filter is applied again. The online count does not depend on marks.
            AtualizarContadores();
            AplicarFiltroMantendoSelecao();
            AtualizarDetalhe();
            return true;
        }
        catch (Exception ex)
        {
            Texto("Erro ao salvar: " + ex.Message, "DangerBrush");
            return false;
        }
    }

    /// <summary>
    /// Recounts unidentified rows across all of _linhas, not just the filtered view.
    /// </summary>
    private void AtualizarContadores()
    {
        int desc = _linhas.Count(x => x.NaoIdentificado);
        txtRedeQtdDesc.Text = desc.ToString();
        txtRedeQtdDesc.Foreground = desc > 0 ? PincelRecurso("WarningBrush") : Cor("#5FD37A");
        txtRedeAlertaIcone.Foreground = desc > 0 ? PincelRecurso("WarningBrush") : Cor("#3FB950");
        btnRedeFiltroDesc.Content = desc > 0
            ? $"NÃO IDENTIFICADOS  {desc}" : "NÃO IDENTIFICADOS";
    }

    private void BtnLimite_Click(object sender, RoutedEventArgs e)
    {
        if (!OferecerPro()) return;
        // A sender that is not one of the mapped chips is ignored.
        if (sender is not Button b || !_limites.TryGetValue(b, out var mbps)) return;

        // Example: clicking the 5 chip saves a limit of 5 and reports it as stored but not yet
        // applied; the 0 chip reports the limit as removed.
        if (!SalvarAtual(limite: mbps)) return;

        if (mbps > 0)
            Texto($"Limite de {mbps} Mbps guardado. Use APLICAR NO ROTEADOR para valer na prática.", "CyanBrush");
        else
            Texto("Limite removido.", "SuccessBrush");
    }

    /// <summary>
    /// Guides a manual block on the router. Only after the user confirms is the MAC copied, the
    /// router page opened if known, and the device marked as unknown.
    /// </summary>
    private void BtnRedeBloquear_Click(object sender, RoutedEventArgs e)
    {
        if (!OferecerPro()) return;
        var linha = Selecionado;
        if (linha == null) return;

        // An empty URL means no router address was found; the page is then not opened, and the
        // final message says so.
        var url = UrlRoteador();

        // O bloqueio se faz no roteador: guia o usuário e copia o MAC.
        var resp = MessageBox.Show(
            "Para tirar \"" + linha.Nome + "\" da rede de verdade, o bloqueio precisa ser " +
            "feito no ROTEADOR (filtro de MAC). Um programa no Windows não consegue, sozinho, " +
            "expulsar outro aparelho sem atrapalhar a sua própria conexão.\r\n\r\n" +
            "Vou abrir a página do seu roteador e copiar o MAC abaixo para você colar lá, " +
            "na parte de bloqueio / filtro de MAC (o nome varia por modelo: " +
            "'Controle de acesso', 'MAC Filtering', 'Dispositivos bloqueados').\r\n\r\n" +
            "MAC a bloquear:  " + linha.MAC + "\r\n\r\n" +
            "Abrir o roteador agora?",
            "Bloquear no roteador", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (resp != MessageBoxResult.Yes) return;

        try { Clipboard.SetText(linha.MAC); } catch { /* área de transferência ocupada: ignora */ }
        if (url.Length > 0) Abrir(url);
        // A failed save keeps its own warning on screen.
        if (!SalvarAtual(marca: "desconhecido")) return;
        if (url.Length > 0)
            Texto("MAC copiado. A página do roteador (" + url + ") foi aberta: cole o MAC no filtro/bloqueio de dispositivos.", "SuccessBrush");
        else
            Texto("MAC copiado. Não achei o endereço do roteador: abra a página dele no navegador e cole o MAC no filtro/bloqueio de dispositivos.", "WarningBrush");
    }

    /// <summary>
    /// Guides a bandwidth limit on the router for the stored value. Nothing is saved here, and it
    /// returns at once if no limit above 0 is stored.
    /// </summary>
    private void BtnRedeAplicarLimite_Click(object sender, RoutedEventArgs e)
    {
        if (!OferecerPro()) return;
        var linha = Selecionado;
        if (linha == null || linha.Limite <= 0) return;

        // O limite por aparelho é configurado no roteador: guia o usuário e copia o MAC.
        var url = UrlRoteador();

        var resp = MessageBox.Show(
            $"Para limitar \"{linha.Nome}\" a {linha.Limite} Mbps de verdade, o limite precisa ser " +
            "feito no ROTEADOR — na parte de QoS / Controle de Banda " +
            "(o nome varia por modelo: 'QoS', 'Bandwidth Control', 'Controle de banda', " +
            "'Limite por dispositivo'). Um programa no Windows não consegue frear outro " +
            "aparelho da rede sozinho sem atrapalhar a sua própria conexão.\r\n\r\n" +
            $"Vou abrir a página do roteador e copiar o MAC para você achar o aparelho lá:\r\n\r\n" +
            $"Aparelho:  {linha.MAC}\r\nLimite desejado:  {linha.Limite} Mbps\r\n\r\n" +
            "Abrir o roteador agora?",
            "Limitar consumo no roteador", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (resp != MessageBoxResult.Yes) return;

        try { Clipboard.SetText(linha.MAC); } catch { /* área de transferência ocupada: ignora */ }
        if (url.Length > 0) Abrir(url);

        // The message names the router URL in parentheses, even when no URL was known.
        Texto($"MAC copiado. Na página do roteador ({url}), procure QoS / Controle de banda e defina {linha.Limite} Mbps para este MAC.", "SuccessBrush");
    }
}
