using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BelvaTia.Services;
using BelvaTia.Views;

namespace BelvaTia
{
    public partial class MainWindow : Window
    {
        private InicioView? _inicioView;
        private LimpezaView? _limpezaView;
        private SistemaView? _sistemaView;
        private ProcessosView? _processosView;
        private ServicosView? _servicosView;
        private ProgramasView? _programasView;
        private RedeView? _redeView;
        private ArmazenamentoView? _armazenamentoView;
        private OtimizacaoView? _otimizacaoView;
        private ConfiguracoesView? _configuracoesView;
        private MinhaContaView? _minhaContaView;

        // Historico de navegacao (Voltar) — tela anterior e jogo aberto.
        private readonly List<string> _historico = new();
        /// <summary>
        /// Empty until the first navigation. While it is empty, nothing gets pushed to the history.
        /// </summary>
        private string _atual = "";
        private const int HistoricoMax = 30;
        private bool _voltando;
        private string _ultimaTela = "";

        public MainWindow()
        {
            InitializeComponent();
            // Botao lateral do mouse (X2) como Voltar. Tratado no PreviewMouseDown
            // porque alguns drivers mandam o XBUTTON sem declarar comando algum
            // (nem o BrowseBack); o comando fica como segunda via, ignorado logo
            // apos o clique pra nao voltar 2x. So o X2 volta — o X1 fica livre.
            PreviewMouseDown += (_, e) =>
            {
                if (e.ChangedButton != MouseButton.XButton2) return;
                // The press is consumed here, and the time is kept, so the BrowseBack command that
                // may follow within 1.5 s does nothing.
                e.Handled = true;
                _ultimoXButton = DateTime.UtcNow;
                _ = VoltarAsync();
            };
            PreviewMouseUp += (_, e) =>
            {
                // The release of X2 is consumed too, so nothing below sees half of the click.
                if (e.ChangedButton == MouseButton.XButton2) e.Handled = true;
            };
            CommandBindings.Add(new CommandBinding(NavigationCommands.BrowseBack,
                async (_, _) =>
                {
                    // Se o evento de mouse ja tratou, ignora o comando pra nao
                    // cair duas voltas no mesmo clique (janela de 1,5 s).
                    if ((DateTime.UtcNow - _ultimoXButton).TotalMilliseconds < 1500) return;
                    await VoltarAsync();
                }));
        }

        private DateTime _ultimoXButton = DateTime.MinValue;

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Fechar a janela nao encerra o app quando o segundo plano esta
            // ligado: esconde na bandeja. So encerra de vez via "Sair".
            if (!SegundoPlanoService.Saindo && PreferenciasService.Atual().SegundoPlano)
            {
                // Cancelling the close keeps the window object alive, so it can be shown again
                // from the tray.
                e.Cancel = true;
                SegundoPlanoService.Esconder(this);
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing for real goes through the same exit path as the "Sair" button.
            SegundoPlanoService.SairDeVez();
        }

        /// <summary>Libera o conteudo e para os timers das telas, lembrando a
        /// tela atual para quando a janela voltar.</summary>
        public void Descarregar()
        {
            // The key has to be read before the content is cleared, since ChaveAtual looks at
            // contentMain.Content.
            _ultimaTela = ChaveAtual();
            contentMain.Content = null;
            foreach (UserControl uc in new UserControl?[]
                { _inicioView, _limpezaView, _sistemaView, _processosView, _servicosView,
                  _programasView, _redeView, _armazenamentoView, _otimizacaoView,
                  _configuracoesView, _minhaContaView })
                SegundoPlanoService.PararTimers(uc);
            // After this, Sistema(), Otimizacao() and Conta() build new instances and subscribe
            // their events again on the next navigation.
            _inicioView = null; _limpezaView = null; _sistemaView = null; _processosView = null;
            _servicosView = null; _programasView = null; _redeView = null; _armazenamentoView = null;
            _otimizacaoView = null; _configuracoesView = null; _minhaContaView = null;
        }

        /// <summary>Mostra a janela vinda do segundo plano (bandeja).</summary>
        public void VoltarDoSegundoPlano()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Setting Topmost on and straight off brings the window to the front without leaving
            // it pinned above other windows.
            Topmost = true; Topmost = false;
            // Se o conteudo foi descarregado, volta a tela onde estava.
            if (contentMain.Content == null)
                Navegar(_ultimaTela.Length > 0 ? _ultimaTela : "Inicio");
        }

        private SistemaView Sistema()
        {
            // Navegou is subscribed only when the instance is created, so a reused view never gets
            // a second handler.
            if (_sistemaView == null) { _sistemaView = new SistemaView(); _sistemaView.Navegou += AposNavegar; }
            return _sistemaView;
        }
        private OtimizacaoView Otimizacao()
        {
            if (_otimizacaoView == null) { _otimizacaoView = new OtimizacaoView(); _otimizacaoView.Navegou += AposNavegar; }
            return _otimizacaoView;
        }
        private MinhaContaView Conta()
        {
            if (_minhaContaView == null)
            {
                _minhaContaView = new MinhaContaView();
                _minhaContaView.ContaMudou += AtualizarTopoConta;
            }
            return _minhaContaView;
        }

        /// <summary>
        /// These keys must be strings that IrAsync accepts, because Back and VoltarDoSegundoPlano
        /// feed them straight back into it. Unknown or null content gives "", which AposNavegar
        /// ignores.
        /// </summary>
        private string ChaveAtual() => contentMain.Content switch
        {
            InicioView => "Inicio",
            LimpezaView => "Limpeza",
            ProcessosView => "Processos",
            ProgramasView => "Programas",
            ServicosView => "Servicos",
            RedeView => "Rede",
            ArmazenamentoView => "Armazenamento",
            ConfiguracoesView => "Configuracoes",
            MinhaContaView => "Conta",
            SistemaView sv => sv.EmDiagnostico ? "Diagnostico" : "Sistema",
            OtimizacaoView ov => ov.JogoAberto.Length > 0 ? "Jogo:" + ov.JogoAberto : "Otimizacao",
            _ => ""
        };

        private static string NomeAmigavel(string chave)
        {
            if (chave.StartsWith("Jogo:"))
            {
                // chave[5..] drops the five characters of "Jogo:" and leaves the game id.
                var d = Services.JogosService.Def(chave[5..]);
                return d?.Nome ?? "Jogo";
            }
            return chave switch
            {
                "Inicio" => "Início",
                "Limpeza" => "Limpeza",
                "Processos" => "Processos",
                "Programas" => "Programas",
                "Servicos" => "Serviços",
                "Rede" => "Rede",
                "Armazenamento" => "Armazenamento",
                "Configuracoes" => "Configurações",
                "Conta" => "Minha Conta",
                "Sistema" => "Sistema",
                "Diagnostico" => "Diagnóstico",
                "Otimizacao" => "Otimização",
                _ => chave
            };
        }

        /// <summary>Registra que o conteudo mudou: a tela anterior (quando houve
        /// troca real de tela) entra no historico pro botao Voltar.</summary>
        private void AposNavegar()
        {
            string nova = ChaveAtual();
            // An empty key or the same screen again adds nothing. Reopening the current tab leaves
            // the history as it is.
            if (nova.Length == 0 || nova == _atual) return;
            // Only forward moves add to the history. During Back, the screen being left is
            // dropped, not recorded.
            if (!_voltando && _atual.Length > 0)
            {
                _historico.Add(_atual);
                // Capped at HistoricoMax (30). The oldest entry goes first.
                if (_historico.Count > HistoricoMax) _historico.RemoveAt(0);
            }
            _atual = nova;
            AtualizarVoltar();
        }

        /// <summary>Liga/desliga o botao Voltar e mostra pra onde ele vai.</summary>
        private void AtualizarVoltar()
        {
            bool pode = _historico.Count > 0;
            btnVoltar.IsEnabled = pode;
            btnVoltar.ToolTip = pode
                ? $"Voltar para {NomeAmigavel(_historico[^1])}  (botão lateral do mouse ou Alt + ←)"
                : "Voltar para a tela anterior (também funciona com o botão lateral do mouse ou Alt + ←)";
        }

        /// <summary>Volta para a tela anterior (ou o jogo aberto antes).</summary>
        public async Task VoltarAsync()
        {
            // This also blocks re-entry while a previous back navigation is still awaiting.
            if (_voltando || _historico.Count == 0) return;
            // Anti-ressalto: o botao lateral do mouse pode chegar mais de uma
            // vez para o mesmo aperto. Sem isso, cada mensagem extra desfazia a
            // volta que tinha acabado de acontecer.
            var agora = DateTime.UtcNow;
            // Checked after the _voltando guard, so a repeated press during a running back
            // navigation doesn't reset the 300 ms window.
            if ((agora - _ultimoVoltar).TotalMilliseconds < 300) return;
            _ultimoVoltar = agora;
            string destino = _historico[^1];
            // The entry is popped before navigating, and _voltando is set before IrAsync runs.
            // That way AposNavegar doesn't push the screen being left back onto the history, which
            // would make Back bounce between two screens.
            _historico.RemoveAt(_historico.Count - 1);
            _voltando = true;
            try { await IrAsync(destino); }
            catch { }
            finally
            {
                _voltando = false;
                // Recaptura a chave real (a tela pode aparecer por outro caminho
                // que nao chama AposNavegar).
                _atual = ChaveAtual();
                AtualizarVoltar();
            }
        }
        private DateTime _ultimoVoltar = DateTime.MinValue;

        /// <summary>So volta se a chave for a ultima do historico.
        /// Devolve true se voltou.</summary>
        public async Task<bool> VoltarSeAnteriorForAsync(string chave)
        {
            // Only the top of the history is compared. An older match returns false.
            if (_historico.Count > 0 && _historico[^1] == chave)
            {
                // VoltarAsync pops the entry only when it really goes back (not inside the 300 ms
                // window, nor during another back navigation).
                int antes = _historico.Count;
                await VoltarAsync();
                return _historico.Count < antes;
            }
            return false;
        }

        private async void BtnVoltar_Click(object sender, RoutedEventArgs e) => await VoltarAsync();

        /// <summary>Modo simulacao (DEV): selo bem visivel na janela e no titulo.</summary>
        private void MostrarSeloSimulacao()
        {
            string sit = LicencaService.Simulacao switch
            {
                "vencida" => "ASSINATURA VENCIDA",
                "cancelada" => "LICENÇA CANCELADA",
                _ => "SEM ASSINATURA"
            };
            Title = Title + "  —  SIMULAÇÃO: " + sit;
            // The badge is added to the root grid and spans every row and column, so it can sit at
            // the window's bottom-left over everything. IsHitTestVisible = false lets clicks pass
            // through it.
            if (Content is not Grid root) return;
            var ambar = new SolidColorBrush(Color.FromRgb(245, 165, 36));
            var selo = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(18, 0, 0, 18),
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = ambar,
                Background = new SolidColorBrush(Color.FromArgb(230, 30, 21, 6)),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = "◉ MODO SIMULAÇÃO  ·  " + sit,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = ambar
                }
            };
            // Math.Max(1, …) keeps the span valid when the grid has no row or column definitions.
            Grid.SetRowSpan(selo, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(selo, Math.Max(1, root.ColumnDefinitions.Count));
            // 9999 keeps the badge above the Z-Bot, which sits at 9000.
            Panel.SetZIndex(selo, 9999);
            root.Children.Add(selo);
        }

        // Z-Bot: assistente sempre visivel, flutuando em cima do conteudo.
        private void AdicionarZ()
        {
            if (Content is not Grid root) return;
            var z = new BelvaTia.Views.ZBot();
            Grid.SetRowSpan(z, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(z, Math.Max(1, root.ColumnDefinitions.Count));
            // 9000 keeps the assistant above all page content but below the simulation badge.
            Panel.SetZIndex(z, 9000);
            root.Children.Add(z);
        }

        /// <summary>Recarrega o estado da tela de Otimizacao, se ja foi aberta.</summary>
        public void AtualizarOtimizacao() => _otimizacaoView?.RecarregarEstado();

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VarreduraSync.Registrar(varreduraTopo);
            // Modo simulacao (DEV): marca na cara, impossivel esquecer de desligar.
            if (LicencaService.Simulando) MostrarSeloSimulacao();
            AdicionarZ();
            Services.HudService.Aplicar();
            AtualizarTopoConta();
            // Badge ADMIN/PADRÃO no canto do topo + hover com identidade completa.
            try
            {
                var ident = $"{Environment.UserDomainName}\\{Environment.UserName}  ·  {VersaoWindows()}  ·  {Environment.MachineName}";
                if (ElevacaoService.EhAdmin())
                {
                    txtUserPerfil.Text = "ADMIN";
                    txtUserPerfil.Foreground = new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50));
                    bdUserPerfil.Background = new SolidColorBrush(Color.FromRgb(0x14, 0x2A, 0x1A));
                    bdUserPerfil.ToolTip = "O BelvaTia está rodando como administrador.\n" + ident;
                }
                else
                {
                    txtUserPerfil.Text = "PADRÃO";
                    bdUserPerfil.ToolTip = "Rodando sem privilégios de administrador. Ajustes ADMIN pedem permissão do Windows.\n" + ident;
                }
            }
            catch { }
            Button aba = btnNavInicio;
            try
            {
                // Only these four start screens are honoured. Any other value, or a failure
                // reading preferences, opens Inicio.
                aba = PreferenciasService.Atual().TelaInicial switch
                {
                    "Otimizacao" => btnNavOtimizacao,
                    "Limpeza" => btnNavLimpeza,
                    "Armazenamento" => btnNavArmazenamento,
                    "Sistema" => btnNavSistema,
                    _ => btnNavInicio
                };
            }
            catch { }
            // The first screen is awaited before the background work below starts.
            await AbrirAsync(aba);
            // Pre-aquece dados caros em segundo plano (hardware + id da maquina)
            // pra Otimizacao e Minha Conta abrirem na hora.
            _ = Task.Run(() =>
            {
                // Results are discarded and failures ignored. This only warms things up.
                try { HardwareService.Obter(); } catch { }
                try { LicencaService.GetMachineId(); } catch { }
            });
            // Diagnostico automatico ao abrir o app.
            _ = Sistema().Diagnostico.ExecutarAsync();
        }

        /// <summary>Navega para um destino, sem deixar erros escaparem.</summary>
        public async void Navegar(string destino)
        {
            // async void swallows every error, so a bad destination can't crash a click handler.
            try { await IrAsync(destino); } catch { }
        }

        /// <summary>Navega para um destino: "Secao" ou "Secao:acao"
        /// (ex.: "Sistema:Diagnostico", "Otimizacao:Turbo", "Jogo:minecraft").</summary>
        private async Task IrAsync(string destino)
        {
            // Only the first two ':' parts are used. An empty destination gives partes[0] == "",
            // which matches nothing and returns.
            var partes = destino.Split(':');
            string acao = partes.Length > 1 ? partes[1] : "";

            // Jogos sao dentro da Otimizacao.
            if (partes[0] == "Jogo")
            {
                // Opening the Otimizacao tab calls FecharJogo. The game is opened only after that,
                // or it would be closed again right away.
                await AbrirAsync(btnNavOtimizacao);
                Otimizacao().AbrirJogoPorId(acao);
                return;
            }
            // So mostra o conteudo do Sistema (sem o diagnostico).
            if (partes[0] == "Sistema") { Sistema().DefinirSubAba(diagnostico: false); await AbrirAsync(btnNavSistema); return; }
            // Diagnostico mora em Sistema.
            if (partes[0] == "Diagnostico")
            {
                // Diagnostico skips AbrirAsync. The sub-tab is set before AposNavegar, because
                // ChaveAtual tells "Diagnostico" from "Sistema" by EmDiagnostico.
                var s = Sistema();
                s.DefinirSubAba(diagnostico: true);
                MarcarAtivo(btnNavSistema);
                contentMain.Content = s;
                AposNavegar();
                await s.MostrarDiagnosticoAsync(acao == "Executar");
                return;
            }
            // Otimizacao Basica virou a tela Limpeza: continua com o nome antigo.
            if (partes[0] == "Otimizacao" && acao == "Basica") { await AbrirAsync(btnNavLimpeza); return; }

            Button? btn = partes[0] switch
            {
                "Inicio" => btnNavInicio,
                "Limpeza" => btnNavLimpeza,
                "Processos" => btnNavProcessos,
                "Programas" => btnNavProgramas,
                "Servicos" => btnNavServicos,
                "Rede" => btnNavRede,
                "Armazenamento" => btnNavArmazenamento,
                "Otimizacao" => btnNavOtimizacao,
                "Configuracoes" => btnNavConfiguracoes,
                "Conta" => btnNavConta,
                "Drivers" => btnNavOtimizacao, // atualizador mora dentro de Otimizacao
                _ => null
            };
            // Unknown destinations are ignored without navigating.
            if (btn == null) return;
            await AbrirAsync(btn);
            // The action reaches the account screen only here, for example "Conta:entrar" or
            // "Conta:cadastrar".
            if (btn == btnNavConta && acao.Length > 0) Conta().AbrirAba(acao);
            // Config especifica de uma secao da Otimizacao — assim abre direto
            // na tela do problema.
            if (acao == "Turbo" && _otimizacaoView != null) _otimizacaoView.AbrirSecao("Turbo");
            if (acao == "Rede" && _otimizacaoView != null) _otimizacaoView.AbrirRedeTurbo();
            // "Drivers" works both as a section ("Drivers") and as an action
            // ("Otimizacao:Drivers").
            if (acao == "Drivers" || partes[0] == "Drivers")
            {
                if (_otimizacaoView != null) _otimizacaoView.AbrirAbaTurbo("Drivers");
            }
        }

        /// <summary>Versao do Windows lida do registro (produto + DisplayVersion),
        /// sem WMI.</summary>
        private static string VersaoWindows()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (k == null) return Environment.MachineName;
                string produto = Convert.ToString(k.GetValue("ProductName")) ?? "";
                // Build 22000+ e Win10 ficou errado: corrige o texto (ex.: Win 11 24H2).
                if (int.TryParse(Convert.ToString(k.GetValue("CurrentBuild")), out int build) && build >= 22000)
                    produto = produto.Replace("Windows 10", "Windows 11");
                // Substring(8) removes "Windows " (8 characters). "Windows 11 Pro" with
                // DisplayVersion "23H2" ends as "Win 11 Pro · 23H2".
                if (produto.StartsWith("Windows ")) produto = "Win " + produto.Substring(8);
                string ver = Convert.ToString(k.GetValue("DisplayVersion")) ?? "";
                if (ver.Length > 0) produto = produto + " · " + ver;
                // An empty product name falls back to the machine name.
                return produto.Length > 0 ? produto : Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }

        public void AbrirConta()
        {
            Navegar("Conta");
        }

        /// <summary>Sair: fecha o app DE VEZ (mesma via da bandeja).</summary>
        private void BtnSair_Click(object sender, RoutedEventArgs e)
        {
            SegundoPlanoService.SairDeVez();
        }

        private async void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn) await AbrirAsync(btn);
        }

        private void MarcarAtivo(Button clicked)
        {
            // Only one nav button carries "ativo" at a time. The NavButton style makes that one
            // bold.
            foreach (var child in pnlNav.Children)
                if (child is Button b) b.Tag = null;
            clicked.Tag = "ativo";
        }

        private async Task AbrirAsync(Button clicked)
        {
            MarcarAtivo(clicked);

            if (clicked == btnNavInicio)
            {
                // Views are created lazily and reused, but their data loads again on every visit.
                _inicioView ??= new InicioView();
                // The content is set and the history recorded before the load is awaited. A slow
                // load doesn't hold up the Back button's state.
                contentMain.Content = _inicioView;
                AposNavegar();
                await _inicioView.LoadDataAsync();
            }
            else if (clicked == btnNavLimpeza)
            {
                _limpezaView ??= new LimpezaView();
                contentMain.Content = _limpezaView;
                AposNavegar();
                await _limpezaView.LoadDataAsync();
            }
            else if (clicked == btnNavSistema)
            {
                var sv = Sistema();
                contentMain.Content = sv;
                AposNavegar();
                await sv.LoadDataAsync();
            }
            else if (clicked == btnNavProcessos)
            {
                _processosView ??= new ProcessosView();
                contentMain.Content = _processosView;
                AposNavegar();
                await _processosView.LoadDataAsync();
            }
            else if (clicked == btnNavProgramas)
            {
                _programasView ??= new ProgramasView();
                contentMain.Content = _programasView;
                AposNavegar();
                await _programasView.LoadDataAsync();
            }
            else if (clicked == btnNavServicos)
            {
                _servicosView ??= new ServicosView();
                contentMain.Content = _servicosView;
                AposNavegar();
                await _servicosView.LoadDataAsync();
            }
            else if (clicked == btnNavRede)
            {
                _redeView ??= new RedeView();
                contentMain.Content = _redeView;
                AposNavegar();
                await _redeView.LoadDataAsync();
            }
            else if (clicked == btnNavArmazenamento)
            {
                _armazenamentoView ??= new ArmazenamentoView();
                contentMain.Content = _armazenamentoView;
                AposNavegar();
                await _armazenamentoView.LoadDataAsync();
            }
            else if (clicked == btnNavOtimizacao)
            {
                var ov = Otimizacao();
                // Dropping the open game first makes the recorded key "Otimizacao", not "Jogo:…".
                ov.FecharJogo(); // reabrir Otimizacao volta para Ferramentas e secoes (nao deixa so um jogo na arvore)
                contentMain.Content = ov;
                AposNavegar();
                await ov.LoadDataAsync();
            }
            else if (clicked == btnNavConfiguracoes)
            {
                _configuracoesView ??= new ConfiguracoesView();
                contentMain.Content = _configuracoesView;
                AposNavegar();
                // Configuracoes and Conta load synchronously. There is nothing to await here.
                _configuracoesView.LoadData();
            }
            else if (clicked == btnNavConta)
            {
                var cv = Conta();
                contentMain.Content = cv;
                AposNavegar();
                cv.LoadData();
            }
        }

        // Conta no topo direito: a identidade do usuário mora aqui (acesso rápido).
        // Entrar/cadastrar também ficam acessíveis já na abertura quando não há
        // conta salva.

        /// <summary>Atualiza a área de conta (topo direito): logado → avatar + nome + plano;
        /// deslogado → Entrar/Cadastrar.</summary>
        public void AtualizarTopoConta()
        {
            try
            {
                var conta = ContaService.ContaLocal();
                if (conta == null)
                {
                    pnlTopoDeslogado.Visibility = Visibility.Visible;
                    btnTopoConta.Visibility = Visibility.Collapsed;
                    return;
                }
                pnlTopoDeslogado.Visibility = Visibility.Collapsed;
                btnTopoConta.Visibility = Visibility.Visible;
                // A blank name falls back to the e-mail.
                txtContaNomeTopo.Text = string.IsNullOrWhiteSpace(conta.Nome) ? conta.Email : conta.Nome;
                txtContaInicialTopo.Text = conta.Inicial;
                btnTopoConta.ToolTip = conta.Email;
                var lic = LicencaService.GetLicencaLocal();
                // The plan counts as active only when a licence exists, isn't revoked and is
                // active.
                if (lic != null && !lic.Revogada && lic.Ativa)
                {
                    // Example: Plano "pro" with DiasRestantes 12 shows "PRO · 12 dia(s)".
                    txtContaPlanoTopo.Text = lic.Vitalicio ? "VITALÍCIO · Acesso permanente" : $"{lic.Plano.ToUpperInvariant()} · {lic.DiasRestantes} dia(s)";
                    elContaPonto.Fill = new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50));
                }
                else
                {
                    // A null licence and an inactive licence get different texts.
                    txtContaPlanoTopo.Text = lic == null ? "sem licença neste PC" : "licença inativa";
                    elContaPonto.Fill = new SolidColorBrush(Color.FromRgb(0xE3, 0xA0, 0x08));
                }
            }
            catch { }
        }

        private void BtnTopoEntrar_Click(object sender, RoutedEventArgs e) => Navegar("Conta:entrar");
        private void BtnTopoCadastrar_Click(object sender, RoutedEventArgs e) => Navegar("Conta:cadastrar");
        private void BtnTopoConta_Click(object sender, RoutedEventArgs e) => Navegar("Conta");

        /// <summary>Todo o conteudo preenche a tela. Mais janela =
        /// mais ar nas laterais (margem escala com a largura, limitada).</summary>
        private void ContentMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // w is the content's slot: the content plus its current side margins. A new margin
            // doesn't change it, so the margin can't push w back across a threshold.
            double w = e.NewSize.Width + contentMain.Margin.Left + contentMain.Margin.Right;
            // Worked numbers: content 1076 with margins 12 gives w = 1100 and m = 20. Content 1944
            // with margins 28 gives w = 2000 and m = 28 + 200 × 0.02 = 32. From w = 3400 on, m
            // stays at 60. At w = 1800 both branches give 28, so the margin doesn't jump there.
            double m = w < 1100 ? 12 : w < 1400 ? 20 : w < 1800 ? 28 : Math.Min(60, 28 + (w - 1800) * 0.02);
            contentMain.Margin = new Thickness(m, 14, m, 14);
        }
    }
}
