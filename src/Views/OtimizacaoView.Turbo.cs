/*
 * Backs the Turbo section of this view. It lists Windows tweaks with their live status, applies or
 * undoes the checked ones, and undoes everything the Turbo backup still marks as applied. It also
 * closes background programs before gaming and reopens them later, and shows GPU details with
 * periodic live readings. The fields are shared: _turboLinhas is rebuilt by
 * CarregarTurboListaAsync and read when applying, and _turboHistorico collects closed programs for
 * the reopen and undo-all paths. Slow work runs through Task.Run, and controls are only touched
 * after the awaits return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views
{
    /// <summary>
    /// Turbo: jogar mais liso e ter mais desempenho no Windows. Ajustes do Windows,
    /// cada um com como desfazer, mostrando na hora se o ajuste já está aplicado neste PC.
    /// </summary>
    public partial class OtimizacaoView : UserControl
    {
        /// <summary>
        /// Lê o estado de cada ajuste num thread de segundo plano, para a tela não congelar.
        /// As funções ficam internas ao OtimizacaoService e não tocam em UI.
        /// </summary>
        private static Task<List<(AjusteDef Def, string Status, string Detalhe)>> StatusAsync(List<AjusteDef> defs)
        {
            // ToList runs inside Task.Run, so every Status call happens on the pool thread rather
            // than lazily on the UI thread when the list is later enumerated.
            return Task.Run(() => defs
                .Select(d => { var s = OtimizacaoService.Status(d); return (Def: d, Status: s.Codigo, Detalhe: s.Detalhe); })
                .ToList());
        }

        /// <summary>
        /// Verifica o estado de cada ajuste na hora (lê a configuração atual).
        /// </summary>
        private async Task CarregarTurboListaAsync()
        {
            try
            {
                // Set before the awaits so the message is visible while definitions and statuses
                // load.
                txtTurboStatus.Text = "Verificando os ajustes...";
                var defs = await OtimizacaoService.ObterAjustesTurboAsync();
                var estados = await StatusAsync(defs);

                // The rows are rebuilt from fresh status on every load, and BtnTurboAplicar_Click
                // reads this field, so it holds whatever the last successful load produced.
                _turboLinhas = estados.Select(s => LinhaDe(s.Def, s.Status, s.Detalhe)).ToList();
                icTweaksTurbo.ItemsSource = _turboLinhas;

                // Anything other than "NaoAplicado" counts, so pending tweaks count as applied: 3
                // applied, 1 pending and 2 not applied show "4 de 6".
                int aplicados = estados.Count(s => s.Status != "NaoAplicado");
                txtTurboStatus.Text = $"{aplicados} de {estados.Count} ajuste(s) já aplicados neste PC.";

                // Pending means applied but waiting for a restart; their titles are joined with ";
                // " in the restart banner.
                var pendentes = estados.Where(s => s.Status == "Pendente").ToList();
                if (pendentes.Count > 0)
                {
                    txtTurboReinicio.Text = $"{pendentes.Count} ajuste(s) só vão funcionar depois que você reiniciar o computador: {string.Join("; ", pendentes.Select(p => p.Def.Titulo))}.";
                    bdTurboReinicio.Visibility = Visibility.Visible;
                }
                else
                {
                    bdTurboReinicio.Visibility = Visibility.Collapsed;
                }
                // Cleared on success and set in the catch, so it reflects only the latest check.
                _erroSistema = null;
            }
            catch (Exception ex)
            {
                _erroSistema = ex.Message;
                Texto(txtTurboStatus, "Erro ao verificar os ajustes: " + ex.Message, "DangerBrush");
            }
            // Outside the try, so the tabs refresh after both success and failure.
            AtualizarAbas();
        }

        private void BtnTurboAplicar_Click(object sender, RoutedEventArgs e)
        {
            // Without an active local license nothing is applied; the Turbo UI is refreshed
            // instead.
            var lic = LicencaService.GetLicencaLocal();
            if (lic == null || !lic.Ativa)
            {
                AtualizarTurboUI();
                return;
            }
            // Fire-and-forget is used because AjustesAsync catches its own exceptions; passing
            // CarregarTurboListaAsync makes statuses refresh before the result message appears.
            _ = AjustesAsync(_turboLinhas, true, txtTurboResultado, CarregarTurboListaAsync);
        }

        /// <summary>
        /// Aplica ou desfaz a lista de ajustes marcados (a tela Turbo e a das Configurações
        /// usam a mesma regra: o que diz "faz", o que diz "desfaz").
        /// </summary>
        private async Task AjustesAsync(List<TweakLinha> linhas, bool aplicar, TextBlock controle, Func<Task> recarregar)
        {
            try
            {
                // A null list counts as empty, and rows without a definition are skipped; if
                // nothing remains, only a warning is shown.
                var sel = (linhas ?? new List<TweakLinha>()).Where(l => l.Selecionado && l.Def != null).ToList();
                if (sel.Count == 0)
                {
                    Texto(controle, "Marque pelo menos um ajuste.", "WarningBrush");
                    return;
                }

                // Avisa antes quando a permissão de administrador do Windows vai ser pedida.
                bool precisaAdmin = sel.Any(l => l.Escopo == "Admin");
                // Any Admin-scoped row while the process is not elevated shows the waiting text,
                // since the service call may wait on the Windows prompt.
                if (precisaAdmin && !ElevacaoService.EhAdmin())
                    Texto(controle, "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
                else
                    Texto(controle, aplicar ? "Aplicando..." : "Desfazendo...", "TextSecondaryBrush");

                // Applying takes full definitions, while undoing takes only ids, so both lists are
                // built from the same selection.
                var defs = sel.Select(l => l.Def).ToList();
                var ids = sel.Select(l => l.Id).ToList();

                // Task.Run with an async lambda returns the inner task's result, so res is the
                // finished result list either way.
                List<OtimizacaoService.ResultadoAjuste> res = aplicar
                    ? await Task.Run(() => OtimizacaoService.AplicarAsync(defs))
                    : await Task.Run(() => OtimizacaoService.DesfazerAsync(ids));

                // The reload comes first so the list shows the new state; if it throws, the
                // summary is skipped and the catch shows the error instead.
                await recarregar();
                MostrarResultado(res, controle, aplicar);
            }
            catch (Exception ex)
            {
                Texto(controle, "Erro: " + ex.Message, "DangerBrush");
            }
        }

        private void MostrarResultado(List<OtimizacaoService.ResultadoAjuste> res, TextBlock controle, bool aplicar)
        {
            // Brush rule: all failed gives DangerBrush, some failed gives WarningBrush, none
            // failed gives SuccessBrush. Example: 2 ok and 1 failed while applying gives "2
            // ajuste(s) aplicado(s). Falhou: T (erro)." in WarningBrush. An empty result gives "0
            // ajuste(s)" in SuccessBrush.
            var ok = res.Where(r => r.Ok).ToList();
            var falhas = res.Where(r => !r.Ok).ToList();

            string msg = $"{ok.Count} ajuste(s) {(aplicar ? "aplicado(s)" : "desfeito(s)")}.";
            if (falhas.Count > 0)
                msg += " Falhou: " + string.Join("; ", falhas.Select(f => f.Titulo + " (" + f.Erro + ")")) + ".";
            // The restart note appears only when applying and at least one successful result asks
            // for a restart.
            if (aplicar && ok.Any(r => r.Reinicio))
                msg += " Reinicie o PC para os ajustes marcados com REINICIE O PC valerem.";

            Texto(controle, msg, falhas.Count > 0 && ok.Count == 0 ? "DangerBrush" : falhas.Count > 0 ? "WarningBrush" : "SuccessBrush");
        }

        /// <summary>
        /// Lê os ajustes que o backup do Turbo ainda marca como aplicados e desfaz todos
        /// (ajustes e programas encerrados, que são reabertos) de uma vez — independente da
        /// escolha manual da lista. Reusa DesfazerAsync.
        /// </summary>
        private async Task TurboDesfazerTudoAsync(TextBlock controle, bool telaVenda)
        {
            try
            {
                // The backup is read on the calling thread; the history is copied so the later
                // Clear does not empty the list handed to Reabrir.
                var backupAplicados = OtimizacaoService.TurboPendentesNoBackup();
                var historico = _turboHistorico.ToList();
                // With no tweaks and no programs, nothing is asked and the method returns.
                if (backupAplicados.Count == 0 && historico.Count == 0)
                {
                    Texto(controle, "Nada para desfazer: o computador já está como era antes do Turbo.", "SuccessBrush");
                    return;
                }

                var partes = new List<string>();
                if (backupAplicados.Count > 0)
                    partes.Add($"desfazer {backupAplicados.Count} ajuste(s): " + string.Join("", backupAplicados.Select(d => "\r\n  - " + d.Titulo)));
                if (historico.Count > 0)
                    partes.Add($"reabrir {historico.Count} programa(s) encerrado(s)");
                // Each part goes on its own block, joined by "e". Example: 2 tweaks and 3 programs
                // give "Vou desfazer 2 ajuste(s): …" then "e reabrir 3 programa(s) encerrado(s)".
                var aviso = "Voltar o computador ao estado de antes do Turbo?\r\n\r\nVou " + string.Join("\r\n\r\ne ", partes) + "\r\n\r\nTudo volta aos valores originais do seu Windows.";
                // Any answer other than Yes cancels without changes.
                if (MessageBox.Show(aviso, "Desfazer todas as alterações", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

                // Programs are reopened before tweaks are undone. The history is cleared and the
                // reopen button disabled whatever count Reabrir reports.
                if (historico.Count > 0)
                {
                    int reaberto = OtimizacaoService.Reabrir(historico);
                    _turboHistorico.Clear();
                    btnTurboReabrir.IsEnabled = false;
                    Texto(txtTurboLiberarResultado, $"{reaberto} programa(s) reaberto(s).", "SuccessBrush");
                }

                // If there were only programs to reopen, the method ends here without calling
                // DesfazerAsync.
                if (backupAplicados.Count == 0)
                {
                    Texto(controle, "Programas reabertos. Nenhum ajuste do Turbo estava aplicado.", "SuccessBrush");
                    return;
                }

                Texto(controle, ElevacaoService.EhAdmin() ? "Desfazendo..." : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
                var idsBackup = backupAplicados.Select(d => d.Id).ToList();
                var res = await Task.Run(() => OtimizacaoService.DesfazerAsync(idsBackup));

                // The sales screen refreshes its Turbo UI instead of reloading the tweak list.
                if (telaVenda) AtualizarTurboUI();
                else await CarregarTurboListaAsync();

                // Passing false words the result as undone and suppresses the restart note.
                MostrarResultado(res, controle, false);
            }
            catch (Exception ex)
            {
                Texto(controle, "Erro: " + ex.Message, "DangerBrush");
            }
        }

        // ---------- Liberar recursos para jogar ----------

        private async void BtnTurboLiberar_Click(object sender, RoutedEventArgs e)
        {
            var lic = LicencaService.GetLicencaLocal();
            // Same license gate as applying: no active license only refreshes the Turbo UI.
            if (lic == null || !lic.Ativa) { AtualizarTurboUI(); return; }

            // Disabled during analysis and closing to block overlapping runs; the finally
            // re-enables it on every path, including early returns.
            btnTurboLiberar.IsEnabled = false;
            Texto(txtTurboLiberarResultado, "Analisando...", "TextSecondaryBrush");
            try
            {
                var bp = await Task.Run(() => OtimizacaoService.GetCandidatos("Jogos"));
                // Only candidates of the "Jogos" profile flagged to be closed are offered.
                var itens = bp.Itens.Where(i => i.Encerrar).ToList();
                if (itens.Count == 0)
                {
                    Texto(txtTurboLiberarResultado, "Tudo limpo: nada em segundo plano atrapalhando os jogos.", "SuccessBrush");
                    return;
                }
                // The total covers every item while the dialog lists at most 12: with 15 items it
                // shows 12 lines plus "... e mais 3".
                double total = itens.Sum(i => i.MemoriaMB);
                var lista = string.Join("\r\n", itens.Take(12).Select(i => $"  - {i.Descricao} ({OtimizacaoService.FormatMemoria(i.MemoriaMB)})"));
                if (itens.Count > 12) lista += $"\r\n  ... e mais {itens.Count - 12}";
                var aviso = $"Encerrar {itens.Count} programa(s) em segundo plano (~{OtimizacaoService.FormatMemoria(total)})?\r\n\r\n{lista}\r\n\r\nDá para reabrir depois com 'Reabrir encerrados'.";
                // Declining clears the result text and closes nothing.
                if (MessageBox.Show(aviso, "Liberar recursos para jogar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    txtTurboLiberarResultado.Text = "";
                    return;
                }

                var res = await Task.Run(() => OtimizacaoService.Encerrar(itens));
                // Only processes reported in Parou are remembered; the history accumulates across
                // runs until it is reopened or undone.
                _turboHistorico.AddRange(res.Parou);
                btnTurboReabrir.IsEnabled = _turboHistorico.Count > 0;

                var msgFinal = $"Pronto: {res.Encerrado} processo(s) encerrado(s), ~{OtimizacaoService.FormatMemoria(res.Liberado)} liberados. Bom jogo!";
                // Programs that did not close are listed, but the message keeps SuccessBrush.
                if (res.Falharam.Count > 0) msgFinal += " Não fechou: " + string.Join(", ", res.Falharam) + ".";
                Texto(txtTurboLiberarResultado, msgFinal, "SuccessBrush");
            }
            catch (Exception ex)
            {
                Texto(txtTurboLiberarResultado, "Erro: " + ex.Message, "DangerBrush");
            }
            finally { btnTurboLiberar.IsEnabled = true; }
        }

        private void BtnTurboReabrir_Click(object sender, RoutedEventArgs e)
        {
            // Reopens the whole accumulated history, then clears it regardless of how many
            // reopened.
            int n = OtimizacaoService.Reabrir(_turboHistorico);
            _turboHistorico.Clear();
            btnTurboReabrir.IsEnabled = false;
            Texto(txtTurboLiberarResultado, $"{n} programa(s) reaberto(s).", "SuccessBrush");
        }

        // ---------- Processador / Placa de vídeo ----------

        private static ImageSource? IconeDe(string? exe) => UiUtil.Icone(exe ?? "");

        /// <summary>
        /// Atualiza a aba de Placa de vídeo: o tweak de agendamento de GPU, a placa (que já
        /// veio do relatório do hardware em background) e a leitura ao vivo do nvidia-smi.
        /// </summary>
        private void AtualizarGpuAba()
        {
            // Both loaders run fire-and-forget; the static one returns at once after its first
            // success.
            _ = CarregarGpuTweaksAsync();
            _ = CarregarGpuEstaticoAsync();
            // The NVIDIA card is read only when it is visible and no read has happened yet.
            if (!NvGlobal.Lido && cardNvidia.Visibility == Visibility.Visible) _ = NvLerAsync();
            if (OtimizacaoService.TemNvidiaSmi)
            {
                // The tick is run once immediately so values appear without waiting a full
                // interval, and the timer only starts while the GPU tab is active.
                if (_abaTurbo == "Gpu") { GpuTimer_Tick(null, EventArgs.Empty); _gpuTimer.Start(); }
            }
            else
            {
                // Without nvidia-smi there is no live data, so the badge shows a neutral state.
                txtGpuLive.Text = "SEM LEITURA";
                borderGpuLive.Background = Cor("#3A414B");
            }
        }

        /// <summary>
        /// Mostra a placa de vídeo detectada, a partir do relatório do hardware.
        /// </summary>
        private async Task CarregarGpuEstaticoAsync()
        {
            // The flag is set only at the end of a successful detection, so errors or finding no
            // GPU lead to another attempt on the next visit.
            if (_gpuEstaticoOk) return;
            try
            {
                var relatorio = await HardwareService.ObterAsync();
                var gpus = relatorio.Gpus;
                var nv = gpus.FirstOrDefault(g => g.Vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
                // Preference is NVIDIA, then AMD, then whatever comes first; with AMD and Intel
                // listed, AMD is shown.
                var gpu = nv ?? gpus.FirstOrDefault(g => g.Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase)) ?? gpus.FirstOrDefault();
                if (gpu == null)
                {
                    txtGpuNome.Text = "Nenhuma placa de vídeo encontrada";
                    txtGpuDetalhes.Text = "--";
                    return;
                }

                txtGpuNome.Text = gpu.Nome;
                // Vendor, VRAM and driver are joined with "  //  ", and empty VRAM or driver
                // values are left out.
                var detalhes = new List<string> { gpu.Vendor.ToUpperInvariant() };
                if (!string.IsNullOrEmpty(gpu.Vram)) detalhes.Add(gpu.Vram + " VRAM");
                if (!string.IsNullOrEmpty(gpu.DriverVersion)) detalhes.Add("DRIVER " + gpu.DriverVersion);
                txtGpuDetalhes.Text = string.Join("  //  ", detalhes);

                bool isNv = gpu.Vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
                cardNvidia.Visibility = isNv ? Visibility.Visible : Visibility.Collapsed;
                // The NVIDIA card is hidden for other vendors, so the tabs are refreshed to match.
                if (!isNv) AtualizarAbas();

                if (isNv && !NvGlobal.Lido) _ = NvLerAsync();

                if (!OtimizacaoService.TemNvidiaSmi)
                {
                    txtGpuAlertas.Text = "A leitura ao vivo (uso, temperatura, clocks) usa o nvidia-smi, que vem com o driver das placas NVIDIA.";
                    txtGpuAlertas.Visibility = Visibility.Visible;
                }
                _gpuEstaticoOk = true;
            }
            catch (Exception ex)
            {
                txtGpuNome.Text = "Erro ao detectar a placa de vídeo";
                txtGpuDetalhes.Text = ex.Message;
            }
        }

        /// <summary>
        /// Lê o nvidia-smi e atualiza os sliders. Roda num thread de fundo e só mexe na UI
        /// ao terminar, para o app não congelar. O guard de reentrância evita leituras
        /// sobrepostas se uma chamada demorar mais que o intervalo.
        /// </summary>
        private async void GpuTimer_Tick(object? sender, EventArgs e)
        {
            // Reentrancy guard: a tick arriving while a read is still running is dropped.
            if (_gpuLendo) return;
            // The timer stops itself once the user leaves the Turbo section or GPU tab, or the
            // view unloads; AtualizarGpuAba starts it again.
            if (_secao != "Turbo" || _abaTurbo != "Gpu" || pnlTurboAtivo.Visibility != Visibility.Visible || !IsLoaded)
            {
                _gpuTimer.Stop();
                return;
            }
            _gpuLendo = true;
            try
            {
                var s = await Task.Run(OtimizacaoService.LerGpuAoVivo);
                // On a failed read only the badge changes; the finally still releases the guard.
                if (!s.Ok)
                {
                    txtGpuLive.Text = "ERRO NA LEITURA";
                    borderGpuLive.Background = Cor("#D1343B");
                    return;
                }

                txtGpuLive.Text = "AO VIVO";
                borderGpuLive.Background = Cor("#2F9E44");

                txtGpuUso.Text = FormatarValor(s.Uso, "0", "%");
                // A missing usage value shows as 0 on the bar, while the text shows FormatarValor's output.
                pbGpuUso.Value = s.Uso ?? 0;
                txtGpuTemp.Text = FormatarValor(s.Temp, "0", " °C");
                // 85 or above uses DangerBrush, 78 to 84 uses WarningBrush, and a missing
                // temperature counts as 0, which uses the normal brush.
                txtGpuTemp.Foreground = (s.Temp ?? 0) >= 85 ? PincelRecurso("DangerBrush") : (s.Temp ?? 0) >= 78 ? PincelRecurso("WarningBrush") : PincelRecurso("TextPrimaryBrush");
                txtGpuFan.Text = "ventoinha " + FormatarValor(s.Fan, "0", "%");
                txtGpuClock.Text = FormatarValor(s.Clock, "0", " MHz");
                txtGpuClockMax.Text = "máx " + FormatarValor(s.ClockMax, "0", " MHz");
                txtGpuMem.Text = FormatarValor(s.Mem, "0", " MHz");
                txtGpuMemMax.Text = "máx " + FormatarValor(s.MemMax, "0", " MHz");
                txtGpuEnergia.Text = FormatarValor(s.Energia, "0", " W");
                txtGpuEnergiaMax.Text = "limite " + FormatarValor(s.EnergiaMax, "0", " W");
                // Values are divided by 1024 and shown with one decimal: 6144 becomes "6.0 GB",
                // with the separator following the current culture.
                txtGpuVram.Text = s.VramUsada.HasValue ? (s.VramUsada.Value / 1024.0).ToString("0.0") + " GB" : "--";
                txtGpuVramMax.Text = "de " + (s.VramTotal.HasValue ? (s.VramTotal.Value / 1024.0).ToString("0.0") + " GB" : "--");
                txtGpuPstate.Text = string.IsNullOrEmpty(s.Pstate) ? "--" : s.Pstate;
                txtGpuPcie.Text = string.IsNullOrEmpty(s.Pcie) ? "--" : s.Pcie;
                txtGpuPcieMax.Text = "máx " + (string.IsNullOrEmpty(s.PcieMax) ? "--" : s.PcieMax);

                var alertas = new List<string>();
                if ((s.Temp ?? 0) >= 85) alertas.Add("Temperatura alta: confira a ventilação do gabinete e a curva da ventoinha.");
                // The PCIe alert needs at least 60% usage and both link strings present and
                // different, so an idle card with a reduced link does not raise it.
                if ((s.Uso ?? 0) >= 60 && !string.IsNullOrEmpty(s.Pcie) && !string.IsNullOrEmpty(s.PcieMax) && s.Pcie != s.PcieMax)
                    alertas.Add($"Link PCIe abaixo do máximo sob carga ({s.Pcie} de {s.PcieMax}): confira se a placa está no slot principal.");
                txtGpuAlertas.Text = string.Join("  ", alertas);
                txtGpuAlertas.Visibility = alertas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
            finally
            {
                // Released on every path so the next tick can read again.
                _gpuLendo = false;
            }
        }
    }
}
