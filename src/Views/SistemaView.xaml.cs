/*
 * Shows a two-tab system panel: an information tab filled from SystemInfoService, and an embedded
 * DiagnosticoView. DefinirSubAba switches tabs by toggling visibility and the buttons' Tag.
 * MostrarInfoAsync and MostrarDiagnosticoAsync switch the tab, raise Navegou, then load data. The
 * visibility of ccSistemaDiag is the only record of which tab is open, and both LoadDataAsync and
 * EmDiagnostico read it. CarregarInfoAsync uses _carregando to ignore calls while a load is
 * running, and _infoCarregada so that switching tabs fills the info only once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvaTia.Services;

namespace BelvaTia.Views
{
    /// <summary>
    /// Sub-aba dentro de "Sistema": Informações (OS, CPU, RAM, GPU, placa-mãe...) e
    /// Diagnóstico (painel de saúde embutido).
    /// LoadDataAsync decide o que recarregar pela sub-aba ativa.
    /// </summary>
    public partial class SistemaView : UserControl
    {
        /// <summary>
        /// Set in the finally block even after a failed load, so MostrarInfoAsync does not retry;
        /// only the refresh button or LoadDataAsync reloads afterwards.
        /// </summary>
        private bool _infoCarregada;
        private bool _carregando;   // CarregarInfoAsync ainda rodando — evita corrida

        /// <summary>
        /// Created once with the control and kept for its lifetime, so every switch to the
        /// Diagnóstico tab reuses the same instance and its state.
        /// </summary>
        public DiagnosticoView Diagnostico { get; } = new DiagnosticoView();

        public SistemaView()
        {
            InitializeComponent();

            // Marked as embedded before it is placed in the content control that hosts it.
            Diagnostico.DefinirEmbutido(true);
            ccSistemaDiag.Content = Diagnostico;

            // The Info button loads data only the first time; the Diagnóstico button passes false,
            // so it reloads the data without running the full diagnostic.
            btnSisAbaInfo.Click += async (_, _) => { await MostrarInfoAsync(); };
            btnSisAbaDiag.Click += async (_, _) => { await MostrarDiagnosticoAsync(false); };
        }

        public async Task LoadDataAsync()
        {
            // se já está no Diagnóstico, recarrega ele; senão, recarrega Informações
            if (ccSistemaDiag.Visibility == Visibility.Visible)
                await Diagnostico.LoadDataAsync();
            else
                await CarregarInfoAsync();
        }

        /// <summary>Avisa que o usuário clicou numa sub-aba.</summary>
        public event Action? Navegou;

        /// <summary>True se a sub-aba Diagnóstico está aberta.</summary>
        public bool EmDiagnostico => ccSistemaDiag.Visibility == Visibility.Visible;

        /// <summary>
        /// Exactly one of the two buttons gets the "ativo" Tag and the other gets null. The action
        /// panel is only shown on the info tab.
        /// </summary>
        public void DefinirSubAba(bool diagnostico)
        {
            btnSisAbaInfo.Tag = diagnostico ? null : "ativo";
            btnSisAbaDiag.Tag = diagnostico ? "ativo" : null;
            svSistemaInfo.Visibility = diagnostico ? Visibility.Collapsed : Visibility.Visible;
            ccSistemaDiag.Visibility = diagnostico ? Visibility.Visible : Visibility.Collapsed;
            pnlSisAcoes.Visibility = diagnostico ? Visibility.Collapsed : Visibility.Visible;
            txtSisSubtitulo.Text = diagnostico ? "ANÁLISE COMPLETA DE SAÚDE DO COMPUTADOR" : "HARDWARE E SISTEMA OPERACIONAL";
        }

        /// <summary>Mostra a aba Informações e (na 1ª vez) carrega OS/CPU/RAM/GPU/etc.</summary>
        public async Task MostrarInfoAsync()
        {
            DefinirSubAba(false);
            // Navegou fires before any loading starts, so listeners run before the first await.
            Navegou?.Invoke();
            if (!_infoCarregada)
                await CarregarInfoAsync();
        }

        /// <summary>Mostra a aba Diagnóstico. Se <paramref name="executar"/> for true, roda o diagnóstico completo; caso contrário, só recarrega os dados dele.</summary>
        public async Task MostrarDiagnosticoAsync(bool executar)
        {
            DefinirSubAba(true);
            Navegou?.Invoke();
            if (executar)
                await Diagnostico.ExecutarAsync();
            else
                await Diagnostico.LoadDataAsync();
        }

        private async void BtnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            await CarregarInfoAsync();
        }

        private async Task CarregarInfoAsync()
        {
            // The check and the set run on the UI thread with no await between them, so a second
            // call during a load returns at once without waiting for the first to finish.
            if (_carregando) return;          // já em andamento — ignora clique duplo
            _carregando = true;

            try
            {
                btnAtualizar.IsEnabled    = false;
                txtLoading.Visibility     = Visibility.Visible;

                // An exception from the service skips every assignment below and goes to the outer
                // catch, which shows "Erro ao carregar".
                var info = await Services.SystemInfoService.GetSystemInfoAsync();

                // OS
                txtSO.Text      = !string.IsNullOrEmpty(info.SO) ? info.SO : "Não disponível";
                txtSOSub.Text   = !string.IsNullOrEmpty(info.SoSub) ? info.SoSub : "";

                // HOST
                var machine     = Environment.MachineName;
                var user        = Environment.UserName;
                txtHost.Text    = machine;
                txtHostSub.Text = $"Usuário: {user}\n.NET: {Environment.Version}";

                // CPU
                txtCPU.Text     = !string.IsNullOrEmpty(info.CPU) ? info.CPU : "Não disponível";
                txtCPUSub.Text  = !string.IsNullOrEmpty(info.CpuSub) ? info.CpuSub : "";

                // Placa-mãe
                txtPlacaMae.Text    = !string.IsNullOrEmpty(info.PlacaMae) ? info.PlacaMae : "Não disponível";
                txtPlacaMaeFab.Text = !string.IsNullOrEmpty(info.PlacaMaeFab) ? info.PlacaMaeFab : "";

                // RAM
                txtRAM.Text         = info.RamTotal + " " + info.RamTipo;
                txtRAMSub.Text      = info.RamFrequencia + " | Saúde: " + info.RamSaude;
                txtRAMUsada.Text    = info.RamUsada;
                txtRAMLivre.Text    = info.RamLivre;

                // Barra de RAM (proporção usada/total)
                try
                {
                    // Text such as "15,6 GB" becomes "15.6", and "32 GB" becomes 32, so the bar is
                    // 15.6 / 32 * 200 = 97.5 wide. If either value fails to parse, or the total is
                    // 0, the bar keeps its previous width.
                    if (double.TryParse(info.RamUsada?.Replace(" GB", "").Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var usada))
                    {
                        if (double.TryParse(info.RamTotal?.Replace(" GB", "").Replace(",", "."),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var total) && total > 0)
                        {
                            var proporcao = usada / total;
                            var maxWidth = 200.0; // largura máxima da barra
                            barRAM.Width = proporcao * maxWidth;
                        }
                    }
                }
                catch { }

                // GPU
                txtGPU.Text     = !string.IsNullOrEmpty(info.GpuNome) ? info.GpuNome : "Não disponível";
                txtGPUSub.Text  = !string.IsNullOrEmpty(info.GpuSub) ? info.GpuSub : "";

                // UPTIME
                var upt = info.Uptime;
                // Example: an uptime of 30h 5m shows "1d 6h 5m". Below 24 hours, seconds are shown
                // instead of days. Hours is the 0–23 component, not TotalHours.
                if (upt.TotalHours >= 24)
                    txtUptime.Text = $"{(int)upt.TotalDays}d {upt.Hours}h {upt.Minutes}m";
                else
                    txtUptime.Text = $"{upt.Hours}h {upt.Minutes}m {upt.Seconds}s";

                // The boot time is estimated by subtracting uptime from the current local time, so
                // it can be slightly off from the moment uptime was measured.
                var boot = DateTime.Now - upt;
                txtUptimeSub.Text = $"Boot: {boot:dd/MM/yyyy HH:mm}";

                // MACHINE ID
                try
                {
                    // This has its own try block, so a failure here only marks the ID and leaves
                    // the hardware fields already filled.
                    var machineId = Services.LicencaService.GetMachineId();
                    txtMachineId.Text = machineId;
                    txtMachineIdSub.Text = "Identificador único desta máquina";
                }
                catch
                {
                    txtMachineId.Text = "Erro ao obter";
                    txtMachineIdSub.Text = "";
                }
            }
            catch (Exception)
            {
                // Only the main fields are overwritten; the sub-text fields keep whatever they
                // showed before.
                txtSO.Text = "Erro ao carregar";
                txtCPU.Text = "Erro ao carregar";
                txtRAM.Text = "Erro ao carregar";
                txtGPU.Text = "Erro ao carregar";
                txtPlacaMae.Text = "Erro ao carregar";
                txtUptime.Text = "--";
                txtMachineId.Text = "--";
            }
            finally
            {
                txtLoading.Visibility = Visibility.Collapsed;
                btnAtualizar.IsEnabled = true;
                // Marked as loaded even when loading failed.
                _infoCarregada = true;
                _carregando = false;
            }
        }
    }
}
