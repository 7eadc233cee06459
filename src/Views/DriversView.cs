/*
 * A WPF control that reads the PC's devices and their installed drivers, looks for newer drivers
 * through Windows Update and the NVIDIA site, and lets the user install, auto-fix, repair or back
 * them up. VerificarAsync runs the scan: it reads the devices, then runs the Windows Update query
 * and the manufacturer lookup at the same time, calling Montar after each one finishes. Montar
 * rebuilds the DriverLinha rows in _linhas, which a filtered and sorted ListCollectionView shows,
 * using Preencher to set each row's category and status. AtualizarDetalhe then fills the side
 * panel for the selected row. The scan, install, auto-fix and backup actions each return at once
 * while _verificando or _ocupado is set. Install, auto-fix and backup run through ElevacaoService,
 * and each ends by rereading the devices and calling Montar again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views
{
    public partial class DriversView : UserControl
    {
        /// <summary>
        /// Rows behind the list. Montar reuses an existing row when its Chave matches, so a row's
        /// selection and checkbox mark carry over from one rebuild to the next.
        /// </summary>
        private readonly ObservableCollection<DriverLinha> _linhas = new();
        /// <summary>
        /// View over _linhas that carries the filter (Filtrar) and the sort (DefinirOrdem). Any
        /// count taken from _view covers only the rows the current filter lets through.
        /// </summary>
        private readonly ListCollectionView _view;
        private string _filtro = "Principais";
        /// <summary>
        /// Chave of the row last shown in the detail panel. It lets AtualizarDetalhe clear the
        /// previous result text only when the selection really moves to another row.
        /// </summary>
        private string _selChave = "";
        /// <summary>
        /// _verificando is set while a scan runs and _ocupado while an install, auto-fix or backup
        /// runs. Both flags decide which buttons are enabled and whether a new action may start.
        /// </summary>
        private bool _verificando, _ocupado;
        /// <summary>
        /// Devices from the last successful read. A failed reread keeps the previous list.
        /// </summary>
        private List<DriversService.Dispositivo> _disps = new();
        /// <summary>
        /// Updates returned by the last Windows Update query that answered.
        /// </summary>
        private List<DriversService.DriverNovo> _wu = new();
        /// <summary>
        /// NVIDIA site result for each display adapter, keyed by the adapter's name so Grava can
        /// look it up by d.Nome. A null value means the lookup threw.
        /// </summary>
        private readonly Dictionary<string, DriversService.DriverNovo?> _nv = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Update IDs that an install or auto-fix reported as installed. Montar leaves them out, so
        /// they stop showing before Windows Update is asked again.
        /// </summary>
        private readonly HashSet<string> _instalados = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _wuEstado and _nvEstado hold "" before any query, then "buscando", "ok" or "erro".
        /// Preencher, Resumo and the detail panel compare against these exact strings. _wuErro
        /// holds the message of the last Windows Update failure.
        /// </summary>
        private string _wuEstado = "", _wuErro = "", _nvEstado = "";
        /// <summary>
        /// DateTime.MinValue means no scan has finished yet. ResumoAba, the footer, the summary and
        /// the auto button all test for it.
        /// </summary>
        private DateTime _verificadoEm = DateTime.MinValue;
        /// <summary>
        /// _selMarcando is set while AtualizarSelInfo writes chkDrvTodos itself, and the select-all
        /// click handler returns while it is set. _selLote holds back the per-checkbox refreshes
        /// during SelecionarTodos, so the summary is worked out only once.
        /// </summary>
        private bool _selMarcando, _selLote;
        /// <summary>
        /// Feeds the elapsed-time label while a scan runs. It is restarted and stopped by
        /// VerificarAsync only.
        /// </summary>
        private readonly Stopwatch _cron = new();
        private readonly DispatcherTimer _timerTempo = new() { Interval = TimeSpan.FromSeconds(1) };

        public DriversView()
        {
            InitializeComponent();

            // The view has to exist, with its filter and sort set, before it becomes the list's
            // ItemsSource.
            _view = new ListCollectionView(_linhas)
            {
                Filter = Filtrar
            };
            // The default sort is by status, then category, then name.
            DefinirOrdem("Status");
            lbDrivers.ItemsSource = _view;

            // Any change of selection redraws the detail panel.
            lbDrivers.SelectionChanged += (_, _) => AtualizarDetalhe();

            btnDrvVerificar.Click += async (_, _) => await VerificarAsync();
            btnDrvGerenciador.Click += (_, _) => Abrir("devmgmt.msc");
            btnDrvBackup.Click += async (_, _) => await BackupAsync();
            // The motherboard support URL is looked up again on each click.
            btnDrvSuportePlaca.Click += (_, _) => Abrir(DriversService.SitePlacaMae().Url);

            btnDrvFiltroPrincipais.Click += (_, _) => DefinirFiltro("Principais");
            btnDrvFiltroAtualizacoes.Click += (_, _) => DefinirFiltro("Atualizacoes");
            btnDrvFiltroProblemas.Click += (_, _) => DefinirFiltro("Problemas");
            btnDrvFiltroTodos.Click += (_, _) => DefinirFiltro("Todos");

            btnDrvOrdNome.Click += (_, _) => DefinirOrdem("Nome");
            btnDrvOrdCategoria.Click += (_, _) => DefinirOrdem("Categoria");
            btnDrvOrdStatus.Click += (_, _) => DefinirOrdem("Status");

            tbDrvBusca.TextChanged += (_, _) =>
            {
                // The hint text shows only while the search box is empty.
                txtDrvBuscaDica.Visibility = string.IsNullOrEmpty(tbDrvBusca.Text) ? Visibility.Visible : Visibility.Collapsed;
                // Passing null keeps the current filter and only reapplies the search text.
                DefinirFiltro(null);
            };

            btnDrvDetInstalar.Click += async (_, _) =>
            {
                // A single-row install goes through the same confirmation and install path as a
                // batch.
                if (lbDrivers.SelectedItem is DriverLinha l) await InstalarAsync(new List<DriverLinha> { l });
            };
            // Hooks up the auto-fix, NVIDIA download and repair buttons.
            InicializarAuto();

            // With nothing selected, SiteFabricante receives a null device.
            btnDrvDetSite.Click += (_, _) =>
                Abrir(DriversService.SiteFabricante((lbDrivers.SelectedItem as DriverLinha)?.Disp).Url);

            // Marcação em lote para instalar vários drivers de uma vez.
            chkDrvTodos.Click += (_, _) =>
            {
                if (_selMarcando) return;
                // Only selectable rows that the current filter shows count here. If any of them is
                // unchecked, the click checks all of them, and otherwise it unchecks all of them.
                // For example, with 3 such rows and 2 checked, all 3 end up checked.
                var visiveis = _view.Cast<DriverLinha>().Where(l => l.PodeSel).ToList();
                SelecionarTodos(visiveis.Any(x => !x.Sel));
            };
            // Clearing covers every row, including rows hidden by the filter.
            btnDrvLimparSel.Click += (_, _) => SelecionarTodos(false);
            // Checked and Unchecked events bubble up from the row checkboxes and refresh the
            // selection summary, except during a batch change made by SelecionarTodos.
            lbDrivers.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
            lbDrivers.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
            btnDrvAtualizarSel.Click += async (_, _) =>
            {
                // Reads _linhas and not _view, so marked rows hidden by the current filter are
                // installed as well.
                var alvos = _linhas.Where(l => l.Sel && l.PodeSel).ToList();
                await InstalarAsync(alvos);
            };

            // Shows minutes and seconds of the running scan. For example, 75 seconds shows "T+
            // 01:15".
            _timerTempo.Tick += (_, _) => txtDrvTempo.Text = $"T+ {_cron.Elapsed:mm\\:ss}";
            // Restarting the beam recomputes its travel distance and speed for the new width.
            gridDrvFeixe.SizeChanged += (_, _) => { if (rcDrvFeixe.Visibility == Visibility.Visible) IniciarFeixe(); };
        }

        /// <summary>
        /// Raised at the end of Montar and DefinirOcupado, and again after an auto-fix, so the host
        /// can call ResumoAba again.
        /// </summary>
        public event System.Action? EstadoMudou;

        /// <summary>Aba usada dentro do hub (Manutenção): esconde o título próprio.</summary>
        public bool Embutido
        {
            // Write-only: hides or shows this control's own title panel.
            set => pnlDrvTitulo.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Estado atual dos drivers, para o chip da aba no hub.</summary>
        public ResumoDrivers ResumoAba()
        {
            // Any running action counts as checking. Erro is set only when Windows Update failed,
            // and Instalaveis counts the rows that Corrigivel accepts.
            var r = new ResumoDrivers
            {
                Verificando = _verificando || _ocupado,
                Verificado = _verificadoEm != DateTime.MinValue,
                Erro = _wuEstado == "erro" ? _wuErro : null,
                Instalaveis = _linhas.Count(Corrigivel)
            };
            // Only main rows and fixable rows are counted. A row with an update or a newer site
            // version goes to Faltam by name, a problem row goes there with its status text in
            // lower case, and an Ok row adds to EmDia. Rows in any other state count nowhere. For
            // example, a problem row titled "SEM DRIVER" is added as "Name (sem driver)".
            foreach (var l in _linhas.Where(l => l.Principal || Corrigivel(l)))
            {
                if (l.Novo != null || l.SiteMaisNovo) r.Faltam.Add(l.Nome);
                else if (l.Status == "Problema") r.Faltam.Add(l.Nome + " (" + l.StatusTexto.ToLowerInvariant() + ")");
                else if (l.Status == "Ok") r.EmDia++;
            }
            return r;
        }

        /// <summary>Instala o que o SymeBex consegue corrigir, em segundo plano, sem abrir o navegador.</summary>
        public Task InstalarTodosAsync() => AutoAsync(_linhas.Where(Corrigivel).ToList());

        /// <summary>
        /// Plain result of ResumoAba; Faltam holds display names.
        /// </summary>
        public sealed class ResumoDrivers { public bool Verificado, Verificando; public string? Erro; public List<string> Faltam = new(); public int EmDia, Instalaveis; }

        /// <summary>
        /// Returns at once. A scan starts only when no devices have been read yet and none is
        /// running, so reopening the tab after a scan does not rescan.
        /// </summary>
        public Task LoadDataAsync()
        {
            // The label only reports whether the process already runs as administrator.
            var admin = ElevacaoService.EhAdmin();
            txtDrvAdmin.Text = admin ? "MODO ADMINISTRADOR" : "INSTALAÇÃO PEDE PERMISSÃO (UAC)";
            txtDrvAdmin.Foreground = Cor(admin ? "#5FD37A" : "#8B929B");
            // Not awaited; PreencherPlacaAsync swallows its own errors.
            _ = PreencherPlacaAsync();
            if (_disps.Count == 0 && !_verificando) _ = VerificarAsync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Thin wrapper over UiUtil.Cor, used for the many literal hex colors below.
        /// </summary>
        private static SolidColorBrush Cor(string hex) => Services.UiUtil.Cor(hex);

        /// <summary>
        /// Opens a URL or a console such as devmgmt.msc through the shell. An empty target and any
        /// launch failure are silently ignored.
        /// </summary>
        private static void Abrir(string? alvo)
        {
            if (string.IsNullOrEmpty(alvo)) return;
            try { Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Sets a text and a brush taken from the resource dictionary by key.
        /// </summary>
        private void Texto(TextBlock t, string texto, string recurso)
        {
            t.Text = texto;
            t.Foreground = (Brush)FindResource(recurso);
        }

        /// <summary>
        /// A null hex removes the glow. A hex that fails to parse leaves whatever effect the shape
        /// already had, because the exception is swallowed. A shadow depth of 0 makes the shadow
        /// spread evenly as a glow.
        /// </summary>
        private static void Brilho(System.Windows.Shapes.Shape forma, string? hex, double raio = 14)
        {
            if (hex == null) { forma.Effect = null; return; }
            try
            {
                forma.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(hex),
                    BlurRadius = raio,
                    ShadowDepth = 0,
                    Opacity = .6
                };
            }
            catch { }
        }

        /// <summary>
        /// Fills the motherboard and Windows labels from HardwareService. Any failure leaves the
        /// labels as they were.
        /// </summary>
        private async Task PreencherPlacaAsync()
        {
            try
            {
                var hw = await HardwareService.ObterAsync();
                // Trim drops the joining space when one part is empty. A board with no maker and
                // no model shows "Não identificada".
                var placa = (hw.PlacaFabricante + " " + hw.PlacaModelo).Trim();
                txtDrvPlaca.Text = placa.Length > 0 ? placa : "Não identificada";
                txtDrvPlaca.ToolTip = placa;
                // Strips the "Microsoft " prefix and appends the build number. It shows nothing
                // when the OS name is empty.
                txtDrvSo.Text = hw.SoNome.Length > 0 ? hw.SoNome.Replace("Microsoft ", "") + " · build " + hw.SoBuild : "";
                btnDrvSuportePlaca.Content = "SUPORTE " + DriversService.SitePlacaMae().Fabricante.ToUpperInvariant() + " ↗";
            }
            catch { }
        }

        /// <summary>
        /// Display data per category name. The key has to match the category that the device or
        /// DriversService.Categoria gives, and an unknown name falls back to "Outros". Ordem
        /// becomes CategoriaOrdem, the category sort key.
        /// </summary>
        private static readonly Dictionary<string, (string Glifo, string Cor, int Ordem)> Categorias = new()
        {
            ["Vídeo"] = ("\uE7F4", "#4FC3E8", 0),
            ["Áudio"] = ("\uE767", "#C4B5FD", 1),
            ["Rede"] = ("\uE839", "#5FD37A", 2),
            ["Bluetooth"] = ("\uE702", "#60A5FA", 3),
            ["Chipset e sistema"] = ("\uE950", "#FF8A8E", 4),
            ["Armazenamento"] = ("\uEDA2", "#F5C04A", 5),
            ["USB"] = ("\uE88E", "#9AA1AA", 6),
            ["Periféricos"] = ("\uE765", "#9AA1AA", 7),
            ["Câmera"] = ("\uE722", "#9AA1AA", 8),
            ["Impressão"] = ("\uE749", "#9AA1AA", 9),
            ["Monitor"] = ("\uE7F4", "#9AA1AA", 10),
            ["Energia"] = ("\uE945", "#9AA1AA", 11),
            ["Segurança"] = ("\uE72E", "#9AA1AA", 12),
            ["Sensores"] = ("\uE772", "#9AA1AA", 13),
            ["Outros"] = ("\uE772", "#8B929B", 14)
        };

        /// <summary>
        /// Colors and sort order for each status passed to Situacao, which indexes this table
        /// directly, so every status used needs an entry. Ok and NaoVerificado share order 3, so
        /// they sort together and are then split by category and name.
        /// </summary>
        private static readonly Dictionary<string, (string Cor, string Fundo, int Ordem)> Situacoes = new()
        {
            ["Problema"] = ("#FF6B70", "#2B1519", 0),
            ["Atualizacao"] = ("#F5C04A", "#2A2210", 1),
            ["Verificando"] = ("#4FC3E8", "#10232B", 2),
            ["Ok"] = ("#5FD37A", "#14261A", 3),
            ["NaoVerificado"] = ("#8B929B", "#1A1F25", 3),
            ["Desativado"] = ("#6B737D", "#1A1F25", 4)
        };

        /// <summary>
        /// Turns a device problem code into an explanation for the detail panel. Codes not listed
        /// get a generic sentence that includes the number.
        /// </summary>
        private static string ProblemaTexto(int codigo) => codigo switch
        {
            1 => "O dispositivo não está configurado corretamente (código 1). Instalar o driver do fabricante costuma resolver.",
            3 => "O driver pode estar corrompido ou o sistema ficou sem memória (código 3). Reinstale o driver.",
            10 => "O dispositivo não consegue iniciar (código 10). Normalmente é resolvido instalando o driver correto do fabricante.",
            12 => "Não há recursos livres suficientes para este dispositivo (código 12).",
            14 => "O dispositivo só volta a funcionar depois de reiniciar o computador (código 14).",
            18 => "O driver precisa ser reinstalado (código 18).",
            19 => "A configuração deste dispositivo no registro está corrompida (código 19). Reinstale o driver.",
            21 => "O Windows está removendo este dispositivo (código 21). Reinicie o computador.",
            24 => "O dispositivo não está presente ou está sem todos os drivers (código 24).",
            28 => "Nenhum driver instalado (código 28). O dispositivo não funciona até receber um driver.",
            31 => "O Windows não conseguiu carregar o driver deste dispositivo (código 31).",
            32 => "O serviço do driver está desativado (código 32).",
            37 => "O driver falhou ao iniciar (código 37). Reinstale o driver.",
            39 => "O driver está corrompido ou não foi encontrado (código 39).",
            43 => "O Windows parou o dispositivo porque ele relatou problemas (código 43). Em placas de vídeo costuma ser driver com defeito; se persistir após reinstalar, pode ser falha no hardware.",
            48 => "O driver foi bloqueado pelo Windows por ter problemas conhecidos (código 48). Instale uma versão mais nova.",
            52 => "O Windows não conseguiu verificar a assinatura digital do driver (código 52).",
            _ => $"O Windows relatou o código de erro {codigo} para este dispositivo."
        };

        /// <summary>
        /// Paints one of the three scan steps. An n of 1 or 2 picks that step, and any other value
        /// picks step 3. The estado values "ativo", "ok", "erro" and "aviso" get their own color,
        /// and anything else, such as "espera", gets a neutral one.
        /// </summary>
        private void Fase(int n, string estado, string texto)
        {
            // Picks the marker shape, number text and label of the chosen step.
            var (marca, num, rotulo) = n switch
            {
                1 => (pathDrvF1, txtDrvF1Num, txtDrvF1),
                2 => (pathDrvF2, txtDrvF2Num, txtDrvF2),
                _ => (pathDrvF3, txtDrvF3Num, txtDrvF3)
            };
            var cor = estado switch
            {
                "ativo" => "#4FC3E8",
                "ok" => "#5FD37A",
                "erro" => "#FF6B70",
                "aviso" => "#F5C04A",
                _ => "#3A414B"
            };
            marca.Stroke = Cor(cor);
            // The fill follows the same estado choices as the stroke color.
            marca.Fill = Cor(estado switch { "ativo" => "#10232B", "ok" => "#14261A", "erro" => "#2B1519", "aviso" => "#2A2210", _ => "#141920" });
            // No glow while waiting. The glow radius is 16 for the active step and 8 otherwise.
            Brilho(marca, estado == "espera" ? null : cor, estado == "ativo" ? 16 : 8);
            // Ok shows a check and erro or aviso shows "!". Any other state shows the two-digit
            // step number, so Fase(2, "ativo", ...) shows "02".
            num.Text = estado switch { "ok" => "✓", "erro" or "aviso" => "!", _ => $"0{n}" };
            num.Foreground = Cor(estado == "espera" ? "#6B737D" : cor);
            rotulo.Text = texto;
            rotulo.Foreground = Cor(estado == "espera" ? "#5A616B" : cor);
            rotulo.ToolTip = texto;
        }

        /// <summary>
        /// Sweeps the beam from -140 to the grid's width, forever. A new transform is made on each
        /// call, so calling again restarts the sweep.
        /// </summary>
        private void IniciarFeixe()
        {
            rcDrvFeixe.Visibility = Visibility.Visible;
            var tt = new TranslateTransform(-140, 0);
            rcDrvFeixe.RenderTransform = tt;
            // Before layout the width is 0, so 1200 is used instead.
            var largura = gridDrvFeixe.ActualWidth > 0 ? gridDrvFeixe.ActualWidth : 1200;
            // The duration is width/650 seconds with a floor of 1.2. A width of 1300 gives 2
            // seconds, and a width of 650 gives 1.0, which is raised to 1.2.
            tt.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(
                -140, largura, TimeSpan.FromSeconds(Math.Max(1.2, largura / 650)))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }

        private void PararFeixe()
        {
            // Passing null to BeginAnimation removes the running animation from the property.
            if (rcDrvFeixe.RenderTransform is TranslateTransform tt)
                tt.BeginAnimation(TranslateTransform.XProperty, null);
            rcDrvFeixe.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Last progress target asked for. Increments build on it, not on the bar's animated Value,
        /// which may still be moving.
        /// </summary>
        private double _progAlvo;

        /// <summary>
        /// Animates the scan bar to a value capped at 100. During a full scan the targets are 8,
        /// 25, 62, 99 and finally 100.
        /// </summary>
        private void Avancar(double valor)
        {
            _progAlvo = Math.Min(100, valor);
            pbDrvVarredura.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
                new System.Windows.Media.Animation.DoubleAnimation(_progAlvo, TimeSpan.FromMilliseconds(450))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() });
        }

        /// <summary>
        /// Three-step scan: read devices, then query Windows Update and the manufacturer sites at
        /// the same time, then summarise. It returns without doing anything while any action runs.
        /// </summary>
        private async Task VerificarAsync()
        {
            if (_verificando || _ocupado) return;
            _verificando = true;
            // Lets the finally block tell whether _verificadoEm was set by this run or by an
            // earlier one.
            var inicio = DateTime.Now;
            btnDrvVerificar.IsEnabled = false;
            btnDrvVerificar.Content = "VERIFICANDO...";
            btnDrvBackup.IsEnabled = false;
            IniciarFeixe();
            _cron.Restart();
            _timerTempo.Start();
            txtDrvTempo.Text = "T+ 00:00";
            // The running animation must be removed first, or it would keep overriding the reset
            // to 0.
            pbDrvVarredura.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            pbDrvVarredura.Value = 0;
            _progAlvo = 0;
            Fase(1, "ativo", "LENDO DISPOSITIVOS...");
            Fase(2, "espera", "AGUARDANDO");
            Fase(3, "espera", "AGUARDANDO");
            txtDrvFase.Text = "ETAPA 1/3  ·  LENDO TODOS OS DISPOSITIVOS E OS DRIVERS INSTALADOS...";
            // The loading text shows only on the first scan; on a rescan the old rows stay
            // visible.
            if (_linhas.Count == 0) txtDrvCarregando.Text = "LENDO OS DISPOSITIVOS...";
            Avancar(8);
            try
            {
                // 1) Lê os dispositivos e os drivers já instalados, sem acesso a sites.
                try
                {
                    // Device reading runs on the thread pool. On failure the method returns early,
                    // and the finally block still resets the UI and keeps the error text, because
                    // _verificadoEm is not updated.
                    _disps = await Task.Run(DriversService.LerDispositivos);
                    // For example, 12 main devices out of 140 read shows "12 PRINCIPAIS · 140 NO
                    // TOTAL".
                    Fase(1, "ok", $"{_disps.Count(d => d.Principal)} PRINCIPAIS  ·  {_disps.Count} NO TOTAL");
                }
                catch (Exception ex)
                {
                    Fase(1, "erro", "FALHOU");
                    txtDrvFase.Text = "NÃO FOI POSSÍVEL LER OS DISPOSITIVOS: " + ex.Message;
                    return;
                }
                Avancar(25);

                // Mostra a lista imediatamente, sem esperar o Windows Update.
                _wuEstado = "buscando";
                _wuErro = "";
                _nvEstado = "buscando";
                // With both states set to "buscando", rows show "VERIFICANDO..." and the updates
                // chip shows "..." until the queries answer.
                Montar();
                Fase(2, "ativo", "CONSULTANDO OS SERVIDORES DA MICROSOFT...");
                Fase(3, "ativo", "CONSULTANDO...");
                txtDrvFase.Text = "ETAPAS 2 E 3  ·  PROCURANDO VERSÕES MAIS NOVAS (O WINDOWS UPDATE PODE LEVAR ATÉ 2 MINUTOS)...";

                // The Windows Update query runs on the thread pool. BuscarFabricantesAsync starts
                // on the UI thread and updates _nv and step 3 itself.
                var tWu = Task.Run(() => DriversService.BuscarWindowsUpdate());
                var tNv = BuscarFabricantesAsync();
                var pendentes = new List<Task> { tWu, tNv };
                // Handles whichever source finishes first and rebuilds the list after each one, so
                // results from one source show without waiting for the other.
                while (pendentes.Count > 0)
                {
                    var feito = await Task.WhenAny(pendentes);
                    // Removing the finished task keeps WhenAny from returning it again.
                    pendentes.Remove(feito);
                    if (feito == tWu)
                    {
                        try
                        {
                            // Awaiting the finished task rethrows its exception, which the catch
                            // turns into the "erro" state.
                            _wu = await tWu;
                            _wuEstado = "ok";
                            Fase(2, "ok", _wu.Count > 0 ? $"{_wu.Count} DRIVER(S) NOVO(S) ENCONTRADO(S)" : "NENHUM DRIVER NOVO NO CATÁLOGO");
                        }
                        catch (Exception ex)
                        {
                            _wuEstado = "erro";
                            // Uses the inner exception's message when there is one.
                            _wuErro = (ex.InnerException ?? ex).Message;
                            Fase(2, "erro", "FALHOU  ·  " + _wuErro.ToUpperInvariant());
                        }
                    }
                    // Each finished source adds 37 to the progress target.
                    Avancar(_progAlvo + 37);
                    Montar();
                }
                // Reached only when both sources have finished.
                _verificadoEm = DateTime.Now;
            }
            finally
            {
                _verificando = false;
                _cron.Stop();
                _timerTempo.Stop();
                PararFeixe();
                Avancar(100);
                // The buttons are enabled again unless _ocupado is set.
                btnDrvVerificar.IsEnabled = !_ocupado;
                btnDrvVerificar.Content = "VERIFICAR AGORA";
                btnDrvBackup.IsEnabled = !_ocupado;
                AtualizarBotaoAuto();
                // Only a check that finished in this run gets the summary; a failure keeps its message.
                if (_verificadoEm >= inicio && _disps.Count > 0)
                    txtDrvFase.Text = Resumo();
                // Redraws the rows with the final states, including after a failed device read.
                Montar();
            }
        }

        /// <summary>Texto do estado final, para não mostrar "concluído" quando o Windows Update falhou.</summary>
        private string Resumo()
        {
            // Counts rows with a Windows Update or newer site version, and rows with a problem
            // status.
            var comNovo = _linhas.Count(l => l.Novo != null || l.SiteMaisNovo);
            var comProblema = _linhas.Count(l => l.Status == "Problema");
            // For example, 2 updates and 1 problem give "VARREDURA CONCLUÍDA · 2 ATUALIZAÇÃO(ÕES)
            // DISPONÍVEL(IS) · 1 COM PROBLEMA".
            var trecho = comNovo == 0 && comProblema == 0 ? "VARREDURA CONCLUÍDA  ·  TODOS OS DRIVERS ESTÃO EM DIA"
                                                          : $"VARREDURA CONCLUÍDA  ·  {comNovo} ATUALIZAÇÃO(ÕES) DISPONÍVEL(IS)  ·  {comProblema} COM PROBLEMA";
            // A Windows Update failure replaces the counts with the partial-scan text, whatever
            // the counts were.
            if (_wuEstado == "erro")
                trecho = "VARREDURA PARCIAL  ·  O WINDOWS UPDATE NÃO RESPONDEU";
            // Ends with the time the scan finished.
            return $"{trecho}  ·  {_verificadoEm:HH:mm:ss}";
        }

        /// <summary>
        /// Drives step 3. Display adapters with vendor 10DE are looked up by name on the NVIDIA
        /// site. Adapters with vendor 1002 or 8086 only add a note pointing to the official
        /// assistant.
        /// </summary>
        private async Task BuscarFabricantesAsync()
        {
            // NVIDIA: consultada pelo nome da placa.
            var placas = _disps.Where(d => d.Classe == "DISPLAY" && d.Vendor == "10DE")
                .Select(d => d.Nome).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // AMD e Intel não têm consulta direta: o usuário é levado ao assistente oficial.
            var outras = _disps.Where(d => d.Classe == "DISPLAY" && (d.Vendor == "1002" || d.Vendor == "8086"))
                .Select(d => d.Vendor == "1002" ? "AMD" : "INTEL").Distinct().ToList();
            // Joins the AMD and Intel labels into one note, for example "  ·  AMD / INTEL: VER
            // ASSISTENTE OFICIAL".
            var extra = outras.Count > 0 ? "  ·  " + string.Join(" / ", outras) + ": VER ASSISTENTE OFICIAL" : "";
            // With no card to look up, step 3 ends at once: "aviso" with the note when there are
            // AMD or Intel adapters, "ok" otherwise.
            if (placas.Count == 0)
            {
                _nvEstado = "ok";
                // TrimStart removes the note's leading spaces and dots, so "  ·  AMD: VER
                // ASSISTENTE OFICIAL" becomes "AMD: VER ASSISTENTE OFICIAL".
                Fase(3, outras.Count > 0 ? "aviso" : "ok", outras.Count > 0 ? extra.TrimStart(' ', '·') : "SEM PLACA COM CONSULTA DIRETA");
                return;
            }
            var achados = 0;
            var falhou = false;
            // Cards are looked up one at a time. A lookup that throws stores null and sets falhou.
            foreach (var nome in placas)
            {
                try
                {
                    var r = await Task.Run(() => DriversService.BuscarNvidiaAsync(nome));
                    _nv[nome] = r;
                    if (r != null) achados++;
                }
                catch { _nv[nome] = null; falhou = true; }
            }
            // Set to "erro" only when some lookup failed and none found anything. One failure plus
            // one found card gives "ok", and one failure plus one card not found gives "erro".
            _nvEstado = achados > 0 || !falhou ? "ok" : "erro";
            // Reports the first non-null entry held in _nv. When there is none, step 3 shows
            // either the server failure or "model not found".
            var n = _nv.Values.FirstOrDefault(x => x != null);
            if (n != null) Fase(3, "ok", $"NVIDIA: ÚLTIMA VERSÃO {n.Versao}{extra}");
            else if (falhou) Fase(3, "erro", "NVIDIA: SERVIDOR NÃO RESPONDEU" + extra);
            else Fase(3, "aviso", "NVIDIA: MODELO NÃO ENCONTRADO NO SITE" + extra);
        }

        /// <summary>
        /// Reconcilia os drivers do Windows Update com os dispositivos. Leva em conta todos os IDs do
        /// dispositivo (não só o primeiro): primeiro os IDs de hardware, depois os compatíveis.
        /// </summary>
        private void Montar()
        {
            // Leaves out updates already installed in this session and updates with no hardware
            // ID, since these can never match a device.
            var pendentes = _wu.Where(u => !_instalados.Contains(u.UpdateId) && u.HardwareId.Length > 0).ToList();

            // Atribui cada driver ao(s) dispositivo(s) que ele serve. Vale o driver de data mais nova.
            var porDisp = new Dictionary<string, DriversService.DriverNovo>(StringComparer.OrdinalIgnoreCase);
            // An update matched in the hardware-ID pass is not reused in the compatible-ID pass,
            // so hardware IDs take priority.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Builds an index from each ID to the devices that carry it. Each pending update whose
            // HardwareId is in the index is then given to every device listed there. When a device
            // already has an update, the newer one replaces it, a missing date counts as the
            // oldest, and a tie keeps the first.
            void Indexar(Func<DriversService.Dispositivo, List<string>> ids)
            {
                // Índice de busca rápida: cada ID → dispositivos.
                var porId = new Dictionary<string, List<DriversService.Dispositivo>>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _disps)
                    foreach (var id in ids(d))
                    {
                        // Creates the device list for an ID the first time that ID is seen.
                        if (!porId.TryGetValue(id, out var lista)) porId[id] = lista = new();
                        lista.Add(d);
                    }
                foreach (var u in pendentes)
                {
                    if (usados.Contains(u.UpdateId)) continue;
                    // An update with no match in this pass stays available for the next pass.
                    if (!porId.TryGetValue(u.HardwareId, out var alvos)) continue;
                    usados.Add(u.UpdateId);
                    foreach (var d in alvos)
                        if (!porDisp.TryGetValue(d.Id, out var atual) || (u.Data ?? DateTime.MinValue) > (atual.Data ?? DateTime.MinValue))
                            porDisp[d.Id] = u;
                }
            }
            // Hardware IDs must be indexed before compatible IDs for the priority to hold.
            Indexar(d => d.HardwareIds);
            Indexar(d => d.CompatibleIds);

            var porChave = new Dictionary<string, DriverLinha>(StringComparer.OrdinalIgnoreCase);
            // Index of the current rows, so Grava can update a row in place instead of replacing
            // it.
            foreach (var l in _linhas) porChave[l.Chave] = l;

            // Keys already written in this rebuild. Only the first Grava for a key counts, and
            // rows whose key is never written are removed below.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Grava(string chave, DriversService.Dispositivo? d, DriversService.DriverNovo? novo)
            {
                if (!vistos.Add(chave)) return;
                // Remembers whether the row is new before the null-coalescing assignment creates
                // it.
                var nova = !porChave.TryGetValue(chave, out var l);
                l ??= new DriverLinha { Chave = chave };
                l.Disp = d;
                l.Novo = novo;
                // The NVIDIA fields are reset on every rebuild, so a row does not keep site data
                // once _nv has no non-null entry for its card.
                l.NovoSite = null;
                l.SiteMaisNovo = false;
                // Placa NVIDIA: guarda a versão do site oficial e se ela é mais nova que a instalada.
                if (d != null && d.Classe == "DISPLAY" && d.Vendor == "10DE" && _nv.TryGetValue(d.Nome, out var novoSite) && novoSite != null)
                {
                    l.NovoSite = novoSite;
                    // Compares the installed driver version with the version on the site.
                    l.SiteMaisNovo = DriversService.NvidiaMaisNova(d.Versao, novoSite.Versao);
                }
                Preencher(l);
                // Existing rows raise their change notifications; new rows are appended to the
                // collection.
                if (nova) _linhas.Add(l); else l.Notificar();
            }

            foreach (var d in _disps)
                Grava(d.Id, d, porDisp.GetValueOrDefault(d.Id));
            // Driver do Windows Update cujo dispositivo não apareceu na leitura: segue na lista.
            foreach (var u in pendentes.Where(x => !usados.Contains(x.UpdateId)))
                Grava("WU:" + u.UpdateId, null, u);
            // Walks backwards so that each RemoveAt does not shift rows that are still to be
            // checked.
            for (int i = _linhas.Count - 1; i >= 0; i--)
                if (!vistos.Contains(_linhas[i].Chave)) _linhas.RemoveAt(i);

            // This chip counts main devices from the read, not list rows.
            txtDrvQtd.Text = _disps.Count(d => d.Principal).ToString();
            var qtdAtu = _linhas.Count(l => l.Novo != null || l.SiteMaisNovo);
            // Enquanto o Windows Update responde e ainda não há atualização conhecida, o chip mostra "...".
            txtDrvQtdAtualizacoes.Text = _wuEstado == "buscando" && qtdAtu == 0 ? "..." : qtdAtu.ToString();
            txtDrvQtdProblemas.Text = _linhas.Count(l => l.Status == "Problema").ToString();
            txtDrvQtdAntigos.Text = _linhas.Count(l => l.Antigo).ToString();
            // Rows whose properties changed are only filtered and sorted again on Refresh.
            _view.Refresh();
            AtualizarVazio();
            // The footer shows the devices read and only the rows that pass the current filter.
            txtDrvRodape.Text = $"{_disps.Count} DISPOSITIVOS LIDOS  //  {_view.Count} NA LISTA" +
                (_verificadoEm != DateTime.MinValue ? $"  //  VERIFICADO ÀS {_verificadoEm:HH:mm:ss}" : "");
            // Runs after Refresh, because these helpers read the filtered view.
            AtualizarBotaoAuto();
            AtualizarSelInfo();
            AtualizarDetalhe();
            EstadoMudou?.Invoke();
        }

        /// <summary>
        /// Shows the placeholder panel when the filter leaves no rows. Its text is replaced only
        /// once devices exist, so the first read keeps its loading text.
        /// </summary>
        private void AtualizarVazio()
        {
            var vazio = _view.Count == 0;
            pnlDrvCarregando.Visibility = vazio ? Visibility.Visible : Visibility.Collapsed;
            if (vazio && _disps.Count > 0)
            {
                txtDrvCarregando.Text = _filtro switch
                {
                    "Atualizacoes" when _wuEstado == "buscando" => "PROCURANDO ATUALIZAÇÕES...",
                    "Atualizacoes" => "NENHUMA ATUALIZAÇÃO DISPONÍVEL",
                    "Problemas" => "NENHUM DISPOSITIVO COM PROBLEMA",
                    _ => "NADA ENCONTRADO NESTE FILTRO"
                };
            }
        }

        /// <summary>
        /// Works out every display field of a row from its device and update, including its status,
        /// which decides sorting and filtering.
        /// </summary>
        private void Preencher(DriverLinha l)
        {
            var d = l.Disp;
            var n = l.Novo;

            // With no device, the category comes from the update's class; a null class is passed
            // as "".
            var cat = d?.Categoria ?? DriversService.Categoria(n?.Classe ?? "");
            if (!Categorias.TryGetValue(cat, out var c)) c = Categorias["Outros"];
            // The name is shown in upper case; the table's Ordem becomes the category sort key.
            l.Categoria = cat.ToUpperInvariant();
            l.CategoriaOrdem = c.Ordem;
            l.Glifo = c.Glifo;
            l.GlifoCor = c.Cor;

            if (d != null)
            {
                l.Nome = d.Nome;
                // The provider is preferred over the maker.
                var fab = d.Provedor.Length > 0 ? d.Provedor : d.Fabricante;
                // Three cases: no driver, an NVIDIA adapter whose version is reformatted by
                // VersaoNvidia, or the provider or maker name alone.
                var linha2 = !d.TemDriver ? "sem driver instalado"
                    : d.Vendor == "10DE" && d.Classe == "DISPLAY" ? fab + "  ·  driver " + DriversService.VersaoNvidia(d.Versao)
                    : fab;
                l.Linha2 = linha2;
                l.VersaoTexto = d.Versao.Length > 0 ? d.Versao : "—";
                // Old means a driver is installed, it is not from Windows, and its date is more
                // than three years before today. A driver dated exactly three years ago is not
                // old, because the comparison is strict.
                l.Antigo = d.TemDriver && !d.DoWindows && d.Data is DateTime dt && dt < DateTime.Today.AddYears(-3);
                l.DataTexto = (d.Data?.ToString("dd/MM/yyyy") ?? "") + (l.Antigo ? "  ·  ANTIGO" : "");
                l.DataCor = l.Antigo ? "#C4B5FD" : "#6B737D";
                // A row with an update or a newer site version is main as well, so it passes the
                // "Principais" filter.
                l.Principal = d.Principal || n != null || l.SiteMaisNovo;
            }
            else
            {
                // Driver do Windows Update sem dispositivo correspondente na leitura inicial.
                l.Nome = n!.Modelo;
                l.Linha2 = n.Provedor + "  ·  driver novo do Windows Update";
                l.VersaoTexto = "—";
                l.DataTexto = "";
                l.Antigo = false;
                l.Principal = true;
            }

            var temNovo = n != null || l.SiteMaisNovo;
            // An NVIDIA adapter keeps "VERIFICANDO" while its site lookup runs, even after Windows
            // Update has answered.
            var nvVerificando = d != null && d.Classe == "DISPLAY" && d.Vendor == "10DE" && _nvEstado == "buscando";

            // Checked in order: problem, generic video driver, update, disabled, checking, up to
            // date, not checked. A problem device with an update still shows as a problem; code 28
            // shows "SEM DRIVER".
            if (d != null && d.ComProblema)
                Situacao(l, "Problema", d.Problema == 28 ? "SEM DRIVER" : "COM PROBLEMA");
            else if (d != null && d.VideoGenerico)
                Situacao(l, "Problema", "DRIVER GENÉRICO");
            else if (temNovo)
                Situacao(l, "Atualizacao", l.SiteMaisNovo && n == null ? "NOVA VERSÃO NO SITE" : "ATUALIZAÇÃO DISPONÍVEL");
            else if (d != null && d.Desativado)
                Situacao(l, "Desativado", "DESATIVADO");
            else if (_wuEstado == "buscando" || nvVerificando)
                Situacao(l, "Verificando", "VERIFICANDO...");
            else if (_wuEstado == "ok")
                Situacao(l, "Ok", "EM DIA");
            else
                Situacao(l, "NaoVerificado", "NÃO VERIFICADO");

            // Instalável pela checkbox apenas os drivers que o Windows Update distribui de verdade.
            l.PodeSel = n != null && !_ocupado;
            // A row that can no longer be selected loses its mark, so a hidden mark cannot be
            // installed later.
            if (!l.PodeSel && l.Sel) l.Sel = false;
        }

        /// <summary>
        /// Copies the colors and sort order of a status from Situacoes. A status missing from that
        /// table throws.
        /// </summary>
        private static void Situacao(DriverLinha l, string status, string texto)
        {
            var s = Situacoes[status];
            l.Status = status;
            l.StatusTexto = texto;
            l.StatusCor = s.Cor;
            l.StatusFundo = s.Fundo;
            l.StatusOrdem = s.Ordem;
        }

        private void AtualizarDetalhe()
        {
            // Shows the empty panel when nothing is selected, or when the selected row has been
            // removed from _linhas.
            if (lbDrivers.SelectedItem is not DriverLinha l || !_linhas.Contains(l))
            {
                pnlDrvVazio.Visibility = Visibility.Visible;
                svDrvDetalhe.Visibility = Visibility.Collapsed;
                _selChave = "";
                return;
            }
            if (l.Chave != _selChave)
            {
                _selChave = l.Chave;
                // Ao trocar de dispositivo, o resultado da instalação anterior não faz mais sentido.
                if (!_ocupado) txtDrvDetResultado.Text = "";
            }
            pnlDrvVazio.Visibility = Visibility.Collapsed;
            svDrvDetalhe.Visibility = Visibility.Visible;

            var d = l.Disp;
            var novo = l.Novo;

            // "SITE" é sempre a NVIDIA: qualquer outro fabricante aparece como atualização do Windows Update.
            var site = l.NovoSite;

            // The panel's outline and glow follow the row's status color.
            pathDrvDetHex.Stroke = Cor(l.StatusCor);
            Brilho(pathDrvDetHex, l.StatusCor);
            txtDrvDetGlifo.Text = l.Glifo;
            txtDrvDetGlifo.Foreground = Cor(l.GlifoCor);
            txtDrvDetTitulo.Text = l.Nome;
            // With no device, the update's provider is used instead of the maker.
            txtDrvDetFab.Text = d == null ? novo?.Provedor ?? ""
                : d.Fabricante.Length > 0 ? d.Fabricante : "Fabricante não informado";
            txtDrvDetStatus.Text = l.StatusTexto;
            txtDrvDetStatus.Foreground = Cor(l.StatusCor);
            bdDrvDetStatus.Background = Cor(l.StatusFundo);
            txtDrvDetCategoria.Text = l.Categoria;
            // The signature badge shows only when a driver is installed.
            if (d != null && d.TemDriver)
            {
                bdDrvDetAssinado.Visibility = Visibility.Visible;
                txtDrvDetAssinado.Text = d.Assinado ? "ASSINADO DIGITALMENTE" : "SEM ASSINATURA DIGITAL";
                txtDrvDetAssinado.Foreground = Cor(d.Assinado ? "#5FD37A" : "#F5C04A");
            }
            else bdDrvDetAssinado.Visibility = Visibility.Collapsed;

            // The text comes from the problem code, or from the generic video driver case, or is
            // empty.
            var prob = d == null ? "" : d.ComProblema ? ProblemaTexto(d.Problema)
                : d.VideoGenerico ? "A placa de vídeo está usando o driver básico da Microsoft: sem aceleração 3D completa, sem os recursos do fabricante e com desempenho muito menor em jogos. Instale o driver oficial." : "";
            pnlDrvDetProblema.Visibility = prob.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            txtDrvDetProblema.Text = prob;

            if (d != null && d.TemDriver)
            {
                // NVIDIA adapters show the reformatted version. The raw Windows version is kept in
                // the tooltip and in the INF line.
                var ver = d.Vendor == "10DE" && d.Classe == "DISPLAY" ? DriversService.VersaoNvidia(d.Versao) : "";
                txtDrvDetVersao.Text = ver.Length > 0 ? ver : d.Versao;
                txtDrvDetVersao.ToolTip = d.Versao;
                txtDrvDetData.Text = d.Data?.ToString("dd/MM/yyyy") ?? "--";
                txtDrvDetData.Foreground = Cor(l.Antigo ? "#C4B5FD" : "#F2F3F5");
                txtDrvDetProvedor.Text = d.Provedor.Length > 0 ? d.Provedor : "--";
                txtDrvDetInf.Text = (ver.Length > 0 ? "versão no Windows: " + d.Versao + "  ·  " : "") + (d.Inf.Length > 0 ? "arquivo: " + d.Inf : "");
            }
            else
            {
                txtDrvDetVersao.Text = "--";
                txtDrvDetVersao.ToolTip = null;
                txtDrvDetData.Text = "--";
                txtDrvDetData.Foreground = Cor("#F2F3F5");
                // Tells apart a row with no device, which is an update-only row, from a device
                // with no driver.
                txtDrvDetProvedor.Text = d == null ? "Dispositivo não identificado na lista" : "Nenhum driver instalado";
                txtDrvDetInf.Text = "";
            }

            // Quadro da versão nova: primeiro o site da NVIDIA quando ele tem versão mais nova, depois o
            // Windows Update; sem nenhum dos dois, o estado da consulta ao catálogo.
            (string TituloPainel, string TituloNovo, string InfoNovo, string NotaNovo, string Cor) quadro = site != null && l.SiteMaisNovo
                ? (TituloPainel: "SERVIDOR OFICIAL NVIDIA",
                   TituloNovo: site.Titulo + " " + site.Versao,
                   InfoNovo: Juntar(
                        site.Data != null ? $"lançado em {site.Data:dd/MM/yyyy}" : "",
                        site.Tamanho),
                   NotaNovo: "Você tem a versão " + DriversService.VersaoNvidia(d?.Versao) + ". O instalador da NVIDIA atualiza o driver mantendo suas configurações." +
                        (novo != null ? "\nO Windows Update também oferece: " + novo.Titulo + "." : ""),
                   Cor: "#F5C04A")
                : novo != null
                    ? (TituloPainel: "WINDOWS UPDATE  ·  CATÁLOGO OFICIAL MICROSOFT",
                       TituloNovo: novo.Titulo.Length > 0 ? novo.Titulo : novo.Modelo,
                       InfoNovo: Juntar(novo.Versao.Length > 0 ? "versão " + novo.Versao : "", novo.Data != null ? $"data {novo.Data:dd/MM/yyyy}" : "", novo.Tamanho),
                       NotaNovo: (novo.Firmware ? "Atualização de FIRMWARE: mantenha o notebook na tomada e não desligue o computador durante a instalação."
                           : "Driver testado e assinado, distribuído pela Microsoft em nome do fabricante.")
                       + (site != null && !l.SiteMaisNovo ? "\nNo site da NVIDIA a versão mais recente é " + site.Versao + ", a mesma que você já tem." : ""),
                       Cor: "#F5C04A")
                    : site != null
                        ? (TituloPainel: "SERVIDOR OFICIAL NVIDIA",
                           TituloNovo: "Você já tem a versão mais recente (" + site.Versao + ")",
                           InfoNovo: site.Data != null ? $"lançada em {site.Data:dd/MM/yyyy}" : "",
                           NotaNovo: "Nenhuma versão mais nova no Windows Update nem no site da NVIDIA.",
                           Cor: "#5FD37A")
                        : (_wuEstado switch
                        {
                            "buscando" => "PROCURANDO...",
                            "erro" => "WINDOWS UPDATE INDISPONÍVEL",
                            "ok" => "WINDOWS UPDATE",
                            _ => "NÃO VERIFICADO"
                        },
                        _wuEstado switch
                        {
                            "buscando" => "Consultando o catálogo de drivers...",
                            "erro" => "Não foi possível consultar",
                            "ok" => d != null && (d.ComProblema || d.VideoGenerico) ? "Nenhum driver encontrado no catálogo"
                                : "Nenhuma versão mais nova encontrada",
                            _ => "Clique em VERIFICAR AGORA"
                        },
                        "",
                        _wuEstado == "erro" ? _wuErro
                            : d != null && d.Classe == "DISPLAY" && d.Vendor is "1002" or "8086"
                            ? "A " + (d.Vendor == "1002" ? "AMD" : "Intel") + " publica versões novas primeiro no próprio site, antes do Windows Update. Use o botão abaixo para conferir com o assistente oficial."
                            : _wuEstado == "ok" && d != null && (d.ComProblema || d.VideoGenerico)
                            ? "O Windows Update não tem driver para este dispositivo. Baixe no site do fabricante (botão abaixo)."
                            : _wuEstado == "ok" ? "O catálogo do Windows Update não tem versão mais nova para este dispositivo." : "",
                        _wuEstado == "ok" && (d == null || (!d.ComProblema && !d.VideoGenerico)) ? "#2E5E3A" : "#222931");

            // The quadro built above decides the source label, title, info, note and border color
            // of the new-version box.
            txtDrvDetNovoOrigem.Text = quadro.TituloPainel;
            txtDrvDetNovoTitulo.Text = quadro.TituloNovo;
            txtDrvDetNovoInfo.Text = quadro.InfoNovo;
            // Empty info and note lines are collapsed rather than left blank.
            txtDrvDetNovoInfo.Visibility = quadro.InfoNovo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            txtDrvDetNovoNota.Text = quadro.NotaNovo;
            txtDrvDetNovoNota.Visibility = quadro.NotaNovo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            bdDrvDetNovo.BorderBrush = Cor(quadro.Cor);

            // Install is offered only for a Windows Update driver; the NVIDIA download has its own
            // button.
            btnDrvDetInstalar.Visibility = novo != null ? Visibility.Visible : Visibility.Collapsed;
            btnDrvDetInstalar.Content = novo?.Firmware == true
                ? "INSTALAR FIRMWARE (WINDOWS UPDATE)"
                : "INSTALAR ATUALIZAÇÃO (WINDOWS UPDATE)";
            // Disabled while any action or scan runs.
            btnDrvDetInstalar.IsEnabled = !_ocupado && !_verificando;
            // Shows or hides the NVIDIA download, repair and site buttons for this row.
            AtualizarDetalheAuto(l);

            // The site button's tooltip holds the URL it opens.
            var (nomeFab, urlFab) = DriversService.SiteFabricante(d);
            btnDrvDetSite.Content = "SITE OFICIAL  ·  " + nomeFab.ToUpperInvariant() + " ↗";
            btnDrvDetSite.ToolTip = urlFab;
            // Shows the device's first hardware ID, or the update's ID for update-only rows.
            var hw = d?.HardwareIds.FirstOrDefault() ?? novo?.HardwareId ?? "";
            txtDrvDetHwid.Text = hw.Length > 0 ? "ID DE HARDWARE: " + hw : "";
        }

        /// <summary>Junta partes não vazias com o separador usado no painel.</summary>
        private static string Juntar(params string[] partes) =>
            string.Join("  ·  ", partes.Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>
        /// Sets the busy flag and recomputes every row's PodeSel, notifying only rows that changed.
        /// Marks are kept, and AtualizarSelInfo ignores them while PodeSel is false.
        /// </summary>
        private void DefinirOcupado(bool ocupado)
        {
            _ocupado = ocupado;
            btnDrvVerificar.IsEnabled = !ocupado && !_verificando;
            btnDrvBackup.IsEnabled = !ocupado && !_verificando;
            foreach (var l in _linhas)
            {
                var pode = l.Novo != null && !ocupado;
                if (l.PodeSel != pode) { l.PodeSel = pode; l.Notificar(); }
            }
            AtualizarSelInfo();
            AtualizarDetalhe();
            AtualizarBotaoAuto();
            EstadoMudou?.Invoke();
        }

        /// <summary>
        /// Installs the Windows Update drivers of the given rows in one elevated call, after the
        /// user confirms.
        /// </summary>
        private async Task InstalarAsync(List<DriverLinha> alvos)
        {
            if (_ocupado || _verificando) return;
            // An update that serves several rows is installed once; duplicate IDs are compared
            // without regard to case.
            var ups = alvos.Where(l => l.Novo != null).Select(l => l.Novo!)
                .GroupBy(u => u.UpdateId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // Rows without an update are dropped, and the method returns silently when none are
            // left.
            if (ups.Count == 0) return;

            // Lists up to 10 titles. For example, 13 updates show 10 lines plus "e mais 3".
            var lista = string.Join("\r\n", ups.Take(10).Select(u => "•  " + (u.Titulo.Length > 0 ? u.Titulo : u.Modelo)));
            if (ups.Count > 10) lista += $"\r\n•  e mais {ups.Count - 10}";
            var aviso = $"Instalar {ups.Count} driver(s) pelo Windows Update?\r\n\r\n{lista}\r\n\r\n" +
                        "Antes, o BelvaTia cria um ponto de restauração do Windows (se a Proteção do Sistema estiver ligada), para você poder voltar se algo não funcionar bem.";
            // Driver de vídeo pode piscar ou apagar a tela; o usuário pode desconhecer isso.
            if (ups.Any(u => u.Classe.Equals("Display", StringComparison.OrdinalIgnoreCase)))
                aviso += "\r\n\r\nA tela pode piscar ou ficar preta por alguns segundos durante o driver de vídeo.";
            if (ups.Any(u => u.Firmware))
                aviso += "\r\n\r\nATENÇÃO: inclui atualização de FIRMWARE. Mantenha o notebook na tomada e não desligue o computador.";
            // Anything but Yes cancels before any state changes.
            if (MessageBox.Show(aviso, "Atualizar drivers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            DefinirOcupado(true);
            pnlDrvProgresso.Visibility = Visibility.Visible;
            pbDrvProg.Value = 0;
            txtDrvProgPct.Text = "0%";
            // When not yet an administrator, the elevation prompt comes before any progress
            // appears.
            txtDrvProgFase.Text = ElevacaoService.EhAdmin() ? "Iniciando..." : "Aguardando a permissão de administrador...";
            txtDrvDetResultado.Text = "";
            txtDrvFase.Text = $"INSTALANDO {ups.Count} DRIVER(S)...";
            IniciarFeixe();
            // Each run gets its own temp file, where the elevated side writes progress; the timer
            // reads it every 500 ms.
            var arq = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zt_drv_" + Guid.NewGuid().ToString("N") + ".txt");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) =>
            {
                var lido = ArmazenamentoService.LerProgresso(arq);
                if (lido != null)
                {
                    // The bar is clamped to 0–100 while the label shows the raw percent.
                    pbDrvProg.Value = Math.Max(0, Math.Min(100, lido.Value.Porcento));
                    txtDrvProgPct.Text = lido.Value.Porcento + "%";
                    if (lido.Value.Fase.Length > 0) txtDrvProgFase.Text = lido.Value.Fase + "...";
                    txtDrvFase.Text = lido.Value.Fase.ToUpperInvariant();
                }
            };
            timer.Start();
            ElevacaoService.Resposta r;
            // A thrown exception becomes a failed response, so the code below handles both cases
            // the same way.
            try { r = await ElevacaoService.ExecutarAsync("drivers-instalar", new { Ids = ups.Select(u => u.UpdateId).ToList(), CriarPonto = true, ProgressoArquivo = arq }); }
            catch (Exception ex) { r = new() { Ok = false, Erro = ex.Message }; }
            finally { timer.Stop(); try { System.IO.File.Delete(arq); } catch { } }
            PararFeixe();
            pnlDrvProgresso.Visibility = Visibility.Collapsed;

            var reiniciar = false;
            if (!r.Ok)
            {
                Texto(txtDrvDetResultado, "Não foi possível: " + r.Erro, "DangerBrush");
                txtDrvFase.Text = "A INSTALAÇÃO NÃO FOI CONCLUÍDA";
            }
            else
            {
                // Missing result data gives an empty result, which counts as 0 installed.
                var res = r.Dados?.ToObject<DriversService.ResultadoInstalacao>() ?? new DriversService.ResultadoInstalacao();
                // The installed IDs are recorded, so the next Montar no longer offers them.
                foreach (var id in res.Instalados) _instalados.Add(id);
                reiniciar = res.Reiniciar;
                var msg = $"{res.Instalados.Count} de {ups.Count} driver(s) instalado(s).";
                if (res.PontoCriado) msg += " Ponto de restauração criado.";
                if (res.Reiniciar) msg += " Reinicie o computador para concluir.";
                if (res.Falhas.Count > 0) msg += "\n" + res.Falhas[0];
                Texto(txtDrvDetResultado, msg,
                    res.Falhas.Count == 0 ? "SuccessBrush" : res.Instalados.Count > 0 ? "WarningBrush" : "DangerBrush");
                txtDrvFase.Text = $"INSTALAÇÃO CONCLUÍDA  ·  {res.Instalados.Count}/{ups.Count} DRIVER(S)" + (res.Reiniciar ? "  ·  REINICIE O PC" : "");
            }
            // Relê os dispositivos sem limpar a lista, que segue em tela até a nova montagem.
            try { _disps = await Task.Run(DriversService.LerDispositivos); } catch { }
            // Clears the busy flag before Montar, so Preencher sets PodeSel with the flag already
            // off.
            DefinirOcupado(false);
            Montar();

            // Offered only when the result asked for a restart.
            if (reiniciar && MessageBox.Show("Alguns drivers só passam a funcionar depois de reiniciar o computador.\r\n\r\nReiniciar agora?\r\n\r\nO reinício começa em 1 minuto, para dar tempo de salvar o que estiver aberto. Para cancelar, rode \"shutdown /a\" no Prompt de Comando.",
                "Reiniciar o computador", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Schedules a restart in 60 seconds; a failure to start shutdown.exe is ignored.
                try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 60 /c \"BelvaTia: concluindo a instalação de drivers. Para cancelar, rode: shutdown /a\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
            }
        }

        /// <summary>
        /// Botões do caminho automático: corrigir tudo o que for possível, instalar o driver da NVIDIA
        /// e reparar o dispositivo selecionado.
        /// </summary>
        private void InicializarAuto()
        {
            // Fixes every fixable row, including rows hidden by the current filter.
            btnDrvAuto.Click += async (_, _) =>
                await AutoAsync(_linhas.Where(Corrigivel).ToList());
            btnDrvDetBaixar.Click += async (_, _) =>
            {
                // Checks the row again at click time, since the state may have changed after the
                // panel was drawn.
                if (lbDrivers.SelectedItem is DriverLinha l && NvidiaInstalavel(l)) await AutoAsync(new List<DriverLinha> { l });
            };
            btnDrvDetReparar.Click += async (_, _) =>
            {
                // Same check at click time, here for the repair button.
                if (lbDrivers.SelectedItem is DriverLinha l && Reparavel(l)) await AutoAsync(new List<DriverLinha> { l });
            };
        }

        /// <summary>Dispositivo que o SymeBex consegue corrigir sozinho: por driver ou por reparo de dispositivo.</summary>
        private static bool Corrigivel(DriverLinha l) => l.Novo != null || NvidiaInstalavel(l) || Reparavel(l);

        /// <summary>
        /// NVIDIA com versão mais nova no site oficial e download por HTTPS: pode ser instalada em segundo plano.
        /// </summary>
        private static bool NvidiaInstalavel(DriverLinha l) =>
            l.SiteMaisNovo && l.NovoSite is { } n && n.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Dispositivo ativo com problema e sem versão nova a instalar: admite reparo do dispositivo.
        /// </summary>
        private static bool Reparavel(DriverLinha l) =>
            l.Novo == null && l.Disp is { ComProblema: true, Desativado: false } d && !string.IsNullOrEmpty(d.Id);

        /// <summary>Botão ao lado de VERIFICAR: aparece depois da primeira verificação e só habilita quando há algo a corrigir.</summary>
        private void AtualizarBotaoAuto()
        {
            // Counts rows that have a Windows Update driver, an installable NVIDIA version or a
            // repairable problem.
            var qtd = _linhas.Count(Corrigivel);
            var viu = _verificadoEm != DateTime.MinValue;
            // Antes de qualquer verificação o botão some: não convém oferecer uma instalação
            // que o próprio app ainda não conferiu.
            btnDrvAuto.Visibility = viu ? Visibility.Visible : Visibility.Collapsed;
            // Needs something to fix and no action or scan running.
            btnDrvAuto.IsEnabled = !_ocupado && !_verificando && qtd > 0;
            // For example, 4 fixable rows show "⚡ CORRIGIR E ATUALIZAR TUDO (4)".
            btnDrvAuto.Content = _ocupado ? "CORRIGINDO..."
                : qtd > 0 ? $"⚡ CORRIGIR E ATUALIZAR TUDO ({qtd})"
                : "✓ DRIVERS EM DIA";
            // One color while there is something to fix or an action runs, another once nothing is
            // left.
            btnDrvAuto.Background = Cor(qtd > 0 || _ocupado ? "#E5484D" : "#2F9E44");
        }

        /// <summary>Botões de ação automática do painel de detalhe.</summary>
        private void AtualizarDetalheAuto(DriverLinha? l)
        {
            // The download button shows only for an NVIDIA row whose newer site version has an
            // https URL.
            var nv = l != null && NvidiaInstalavel(l);
            btnDrvDetBaixar.Visibility = nv ? Visibility.Visible : Visibility.Collapsed;
            // NovoSite is not null here, because nv is true only when NvidiaInstalavel accepted
            // it.
            btnDrvDetBaixar.Content = nv ? $"⚡ INSTALAR NVIDIA {l!.NovoSite!.Versao} AUTOMATICAMENTE" : "";
            btnDrvDetBaixar.ToolTip = "Baixa do servidor oficial da NVIDIA, confere a assinatura digital e instala em segundo plano, sem abrir o navegador";
            btnDrvDetBaixar.IsEnabled = !_ocupado && !_verificando;

            // The repair button shows only for an active problem device with no update to install.
            var rep = l != null && Reparavel(l);
            btnDrvDetReparar.Visibility = rep ? Visibility.Visible : Visibility.Collapsed;
            btnDrvDetReparar.IsEnabled = !_ocupado && !_verificando;

            // Com problema e sem nada automático à mão, resta o site oficial do fabricante.
            btnDrvDetSite.Visibility = l != null && !Corrigivel(l) && l.Status == "Problema" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Combines Windows Update installs, one NVIDIA download and device repairs into a single
        /// elevated request, after one confirmation.
        /// </summary>
        private async Task AutoAsync(List<DriverLinha> alvos)
        {
            if (_ocupado || _verificando) return;
            var ups = alvos.Where(l => l.Novo != null).Select(l => l.Novo!)
                .GroupBy(u => u.UpdateId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // Only the first row that can take the NVIDIA download is used.
            var nvLinha = alvos.FirstOrDefault(NvidiaInstalavel);
            // Dispositivos com problema a reparar, um por ID.
            var rep = alvos.Where(Reparavel).GroupBy(l => l.Disp!.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            // Returns silently when there is nothing of any kind to do.
            if (ups.Count == 0 && nvLinha == null && rep.Count == 0) return;

            // Each kind of work adds a section to the prompt; lists are cut to 6 names plus a
            // count of the rest.
            var corrigir = new List<string>();
            if (ups.Count > 0)
                corrigir.Add($"Instalar {ups.Count} driver(s) do Windows Update:\r\n" +
                    string.Join("\r\n", ups.Take(6).Select(u => "   •  " + (u.Titulo.Length > 0 ? u.Titulo : u.Modelo))) +
                    (ups.Count > 6 ? $"\r\n   •  e mais {ups.Count - 6}" : ""));
            if (nvLinha != null)
                corrigir.Add($"Instalar o driver NVIDIA {nvLinha.NovoSite!.Versao} ({nvLinha.Nome}), baixado do servidor oficial da NVIDIA (~700 MB).\r\n" +
                    "   A tela pode piscar ou ficar preta por alguns segundos.");
            if (rep.Count > 0)
                corrigir.Add($"Reparar {rep.Count} dispositivo(s) com problema (reiniciar e, se precisar, reinstalar o driver):\r\n" +
                    string.Join("\r\n", rep.Take(6).Select(l => "   •  " + l.Nome)));

            var pontoLigado = false;
            // If the setting cannot be read, it counts as off, and the prompt warns that no
            // restore point will be made.
            try { pontoLigado = RestauracaoService.Ler().Ligada; } catch { }
            // Network and Bluetooth repairs add a warning to the prompt.
            var temRede = rep.Any(l => l.Disp!.Classe is "NET" or "BLUETOOTH");
            var aviso = string.Join("\r\n\r\n", corrigir) +
                        (pontoLigado
                            ? "\r\n\r\nAntes de tudo é criado um ponto de restauração do Windows. Tudo acontece aqui dentro, sem abrir sites."
                            : "\r\n\r\nATENÇÃO: o ponto de restauração do Windows NÃO vai ser criado, porque a Proteção do Sistema está desligada neste PC (dá para ligar em Configurações). Tudo acontece aqui dentro, sem abrir sites.") +
                        (temRede ? "\r\n\r\nATENÇÃO: há aparelho de rede na lista. O SymeBex guarda uma cópia do driver antes de removê-lo e a devolve se a redetecção falhar, mas se o PC ficar sem rede não dá para baixar nada. Se puder, tenha o driver do fabricante à mão." : "") +
                        (ups.Any(u => u.Firmware) ? "\r\n\r\nATENÇÃO: inclui FIRMWARE. Mantenha o notebook na tomada e não desligue o PC." : "");
            if (MessageBox.Show(aviso, "Corrigir e atualizar drivers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            DefinirOcupado(true);
            pnlDrvProgresso.Visibility = Visibility.Visible;
            pbDrvProg.Value = 0;
            txtDrvProgPct.Text = "0%";
            txtDrvProgFase.Text = ElevacaoService.EhAdmin() ? "Iniciando..." : "Aguardando a permissão de administrador...";
            txtDrvDetResultado.Text = "";
            txtDrvFase.Text = "CORRIGINDO E ATUALIZANDO OS DRIVERS...";
            IniciarFeixe();
            // A separate temp file per run, read every 500 ms, as in InstalarAsync.
            var arq = Path.Combine(Path.GetTempPath(), "zt_drvauto_" + Guid.NewGuid().ToString("N") + ".txt");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) =>
            {
                var lido = ArmazenamentoService.LerProgresso(arq);
                if (lido != null)
                {
                    pbDrvProg.Value = Math.Max(0, Math.Min(100, lido.Value.Porcento));
                    txtDrvProgPct.Text = lido.Value.Porcento + "%";
                    if (lido.Value.Fase.Length > 0) txtDrvProgFase.Text = lido.Value.Fase + "...";
                    txtDrvFase.Text = lido.Value.Fase.ToUpperInvariant();
                }
            };
            timer.Start();
            ElevacaoService.Resposta r;
            try
            {
                // When no NVIDIA row is chosen, the URL and version are sent as empty strings.
                r = await ElevacaoService.ExecutarAsync("drivers-auto", new DriversAutoService.Pedido
                {
                    WuIds = ups.Select(u => u.UpdateId).ToList(),
                    NvidiaUrl = nvLinha?.NovoSite?.Url ?? "",
                    NvidiaVersao = nvLinha?.NovoSite?.Versao ?? "",
                    Reparar = rep.Select(l => new DriversAutoService.Reparo { Id = l.Disp!.Id, Nome = l.Nome, Codigo = l.Disp!.Problema, Inf = l.Disp.Inf, Classe = l.Disp.Classe, TemDriver = l.Disp.TemDriver }).ToList(),
                    CriarPonto = true,
                    ProgressoArquivo = arq
                });
            }
            catch (Exception ex) { r = new() { Ok = false, Erro = ex.Message }; }
            finally { timer.Stop(); try { File.Delete(arq); } catch { } }
            PararFeixe();
            pnlDrvProgresso.Visibility = Visibility.Collapsed;

            var reiniciar = false;
            if (!r.Ok)
            {
                Texto(txtDrvDetResultado, "Não foi possível: " + r.Erro, "DangerBrush");
                txtDrvFase.Text = "A CORREÇÃO NÃO FOI CONCLUÍDA";
            }
            else
            {
                // Missing result data gives an empty result.
                var res = r.Dados?.ToObject<DriversAutoService.Resultado>() ?? new DriversAutoService.Resultado();
                // Only Windows Update IDs are recorded as installed; NVIDIA and repairs leave no
                // ID.
                foreach (var id in res.WuInstalados) _instalados.Add(id);
                reiniciar = res.Reiniciar;

                var partes = new List<string>();
                if (ups.Count > 0) partes.Add($"{res.WuInstalados.Count}/{ups.Count} do Windows Update");
                if (nvLinha != null) partes.Add(res.NvidiaInstalada ? "NVIDIA " + nvLinha.NovoSite!.Versao + " instalado" : "NVIDIA não instalado");
                if (rep.Count > 0) partes.Add($"{res.Reparados.Count}/{rep.Count} dispositivo(s) reparado(s)");

                var msg = string.Join("  ·  ", partes) + ".";
                // A restore point that was asked for and not made blocks the success brush. Even
                // with every item done, the result then shows as a warning.
                var semPonto = res.PontoPedido && !res.PontoCriado;
                if (res.PontoCriado) msg += " Ponto de restauração criado.";
                else if (semPonto) msg += " ATENÇÃO: o ponto de restauração NÃO foi criado — o Windows recusou (Proteção do Sistema desligada ou já criou um nas últimas 24 horas).";
                if (res.Reiniciar) msg += " Reinicie o computador para concluir.";
                // Shows at most 4 failures.
                if (res.Falhas.Count > 0) msg += "\n" + string.Join("\n", res.Falhas.Take(4));
                // Whether anything at all was installed or repaired decides between warning and
                // danger.
                var algo = res.WuInstalados.Count > 0 || res.NvidiaInstalada || res.Reparados.Count > 0;
                Texto(txtDrvDetResultado, msg, res.Falhas.Count == 0 && !semPonto ? "SuccessBrush" : algo ? "WarningBrush" : "DangerBrush");
                txtDrvFase.Text = "CORREÇÃO CONCLUÍDA  ·  " + string.Join("  ·  ", partes).ToUpperInvariant() + (res.Reiniciar ? "  ·  REINICIE O PC" : "");
            }
            // Rereads the devices; on failure the previous list stays.
            try { _disps = await Task.Run(DriversService.LerDispositivos); } catch { }
            // The busy flag is cleared before Montar, as in InstalarAsync.
            DefinirOcupado(false);
            Montar();
            EstadoMudou?.Invoke();

            if (reiniciar && MessageBox.Show("Alguns drivers só passam a funcionar depois de reiniciar o computador.\r\n\r\nReiniciar agora?\r\n\r\nO reinício começa em 1 minuto, para dar tempo de salvar o que estiver aberto. Para cancelar, rode \"shutdown /a\" no Prompt de Comando.",
                "Reiniciar o computador", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 60 /c \"BelvaTia: concluindo a atualização de drivers. Para cancelar, rode: shutdown /a\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
            }
        }

        /// <summary>
        /// Copies the installed manufacturer drivers, through the elevated side, into a new folder
        /// under Documents.
        /// </summary>
        private async Task BackupAsync()
        {
            if (_ocupado || _verificando) return;
            // The folder name is the current date and time, down to the minute.
            var destino = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "BelvaTia", "Backup de drivers", DateTime.Now.ToString("yyyy-MM-dd_HH-mm"));
            if (MessageBox.Show("Salvar uma cópia de todos os drivers de fabricantes instalados neste PC em:\r\n\r\n" + destino +
                "\r\n\r\nÚtil depois de formatar: Gerenciador de Dispositivos → Atualizar driver → Procurar no computador → escolha esta pasta." +
                "\r\n\r\nPode levar alguns minutos.",
                "Backup dos drivers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // No progress file here; only the beam shows that work is going on.
            DefinirOcupado(true);
            IniciarFeixe();
            txtDrvFase.Text = "SALVANDO O BACKUP DOS DRIVERS...";
            ElevacaoService.Resposta r;
            try { r = await ElevacaoService.ExecutarAsync("drivers-backup", new { Pasta = destino }); }
            catch (Exception ex) { r = new() { Ok = false, Erro = ex.Message }; }
            PararFeixe();
            DefinirOcupado(false);
            // The result is read only when the call succeeded, and success also needs the result's
            // own Ok.
            var res = r.Ok ? r.Dados?.ToObject<DriversService.ResultadoBackup>() : null;
            if (res != null && res.Ok)
            {
                txtDrvFase.Text = $"BACKUP CONCLUÍDO  ·  {res.Quantidade} DRIVERS SALVOS";
                // Opens the backup folder in Explorer; the path is quoted so spaces in it do not
                // split it.
                try { Process.Start("explorer.exe", "\"" + res.Pasta + "\""); } catch { }
            }
            else
            {
                // Uses the result's error first, then the call's error, then a generic text.
                var erro = res?.Erro ?? r.Erro ?? "erro desconhecido";
                txtDrvFase.Text = "O BACKUP NÃO FOI CONCLUÍDO";
                MessageBox.Show("Não foi possível salvar o backup dos drivers.\r\n\r\n" + erro, "Backup dos drivers", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Counts marks across all rows, not only the visible ones, and counts only rows that can
        /// be selected.
        /// </summary>
        private void AtualizarSelInfo()
        {
            var marcados = _linhas.Where(l => l.Sel && l.PodeSel).ToList();
            var qtd = marcados.Count;
            btnDrvAtualizarSel.IsEnabled = qtd > 0 && !_ocupado && !_verificando;
            btnDrvLimparSel.IsEnabled = qtd > 0;
            btnDrvAtualizarSel.Content = qtd > 0 ? $"ATUALIZAR SELECIONADOS ({qtd})" : "ATUALIZAR SELECIONADOS";
            // Novo is not null here, because PodeSel is only set true when Novo is set.
            txtDrvSelInfo.Text = qtd == 0 ? "" : marcados.Any(l => l.Novo!.Firmware)
                ? $"{qtd} marcado(s)  ·  inclui firmware" : $"{qtd} marcado(s)";

            _selMarcando = true;
            try
            {
                var visiveis = _view.Cast<DriverLinha>().Where(l => l.PodeSel).ToList();
                var qtdVis = visiveis.Count(l => l.Sel);
                chkDrvTodos.IsEnabled = visiveis.Count > 0;
                // All visible selectable rows checked gives true, none checked gives false, and
                // anything else gives null, the indeterminate state. For example, 2 of 5 checked
                // gives null; with no visible selectable rows the box is false and disabled.
                chkDrvTodos.IsChecked = visiveis.Count > 0 && qtdVis == visiveis.Count ? true : qtdVis == 0 ? false : null;
            }
            finally { _selMarcando = false; }
        }

        private void SelecionarTodos(bool marcar)
        {
            _selLote = true;
            try
            {
                // Marking checks only the rows the filter shows and unchecks the visible rows that
                // cannot be selected. Clearing unchecks every row, hidden ones included. A
                // snapshot is taken so that setting Sel does not disturb the loop.
                foreach (var l in marcar ? _view.Cast<DriverLinha>().ToList() : _linhas.ToList()) l.Sel = marcar && l.PodeSel;
            }
            finally { _selLote = false; }
            // Refreshes the summary once, after the batch change.
            AtualizarSelInfo();
        }

        private bool Filtrar(object o)
        {
            // Anything that is not a DriverLinha is hidden.
            if (o is not DriverLinha l) return false;
            var passa = _filtro switch
            {
                "Principais" => l.Principal || l.Status == "Problema" || l.Status == "Atualizacao",
                "Atualizacoes" => l.Novo != null || l.SiteMaisNovo,
                "Problemas" => l.Status == "Problema",
                _ => true
            };
            if (!passa) return false;
            // The search is trimmed and matched as a substring, ignoring case, across name, second
            // line, version, category and maker. For example, "rede" matches the category "REDE".
            var busca = tbDrvBusca.Text.Trim();
            if (busca == "") return true;
            return l.Nome.Contains(busca, StringComparison.OrdinalIgnoreCase)
                || l.Linha2.Contains(busca, StringComparison.OrdinalIgnoreCase)
                || l.VersaoTexto.Contains(busca, StringComparison.OrdinalIgnoreCase)
                || l.Categoria.Contains(busca, StringComparison.OrdinalIgnoreCase)
                || (l.Disp?.Fabricante ?? "").Contains(busca, StringComparison.OrdinalIgnoreCase);
        }

        private void DefinirFiltro(string? filtro)
        {
            // Null keeps the current filter and only reapplies the search.
            if (filtro != null) _filtro = filtro;
            // The "ativo" tag marks the active filter button.
            btnDrvFiltroPrincipais.Tag = _filtro == "Principais" ? "ativo" : "";
            btnDrvFiltroAtualizacoes.Tag = _filtro == "Atualizacoes" ? "ativo" : "";
            btnDrvFiltroProblemas.Tag = _filtro == "Problemas" ? "ativo" : "";
            btnDrvFiltroTodos.Tag = _filtro == "Todos" ? "ativo" : "";
            // Refilters first, because the helpers below read the filtered view.
            _view.Refresh();
            AtualizarVazio();
            AtualizarSelInfo();
            AtualizarDetalhe();
        }

        private void DefinirOrdem(string ordem)
        {
            // DeferRefresh makes the view sort only once after all sort keys are replaced.
            using (_view.DeferRefresh())
            {
                _view.SortDescriptions.Clear();
                // Status sort uses StatusOrdem, CategoriaOrdem, Nome; category sort uses
                // CategoriaOrdem, Nome; name sort uses Nome alone.
                if (ordem == "Status") _view.SortDescriptions.Add(new SortDescription(nameof(DriverLinha.StatusOrdem), ListSortDirection.Ascending));
                if (ordem == "Status" || ordem == "Categoria") _view.SortDescriptions.Add(new SortDescription(nameof(DriverLinha.CategoriaOrdem), ListSortDirection.Ascending));
                _view.SortDescriptions.Add(new SortDescription(nameof(DriverLinha.Nome), ListSortDirection.Ascending));
            }
            // The active column gets an up arrow and the "ativo" tag.
            btnDrvOrdNome.Content = ordem == "Nome" ? "DISPOSITIVO ▲" : "DISPOSITIVO";
            btnDrvOrdCategoria.Content = ordem == "Categoria" ? "CATEGORIA ▲" : "CATEGORIA";
            btnDrvOrdStatus.Content = ordem == "Status" ? "SITUAÇÃO ▲" : "SITUAÇÃO";
            btnDrvOrdNome.Tag = ordem == "Nome" ? "ativo" : "";
            btnDrvOrdCategoria.Tag = ordem == "Categoria" ? "ativo" : "";
            btnDrvOrdStatus.Tag = ordem == "Status" ? "ativo" : "";
        }
    }
}
