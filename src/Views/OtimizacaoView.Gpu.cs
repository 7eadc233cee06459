/*
 * Code-behind for the GPU tab: it reads and writes the driver's profile settings and loads the
 * Windows GPU tweak list. NvPainel bundles a target ("global" or a game) with its controls, its
 * busy flag and its rows. NvLerAsync fills a panel's list from OtimizacaoService.NvLer, matching
 * catalog entries to returned settings by index. NvAcaoAsync applies the checked rows or restores
 * the profile, then re-reads the same panel so the list shows what was written. Both the global
 * read and the GPU tweak load set shared flags and then call AtualizarAbas so the tabs reflect
 * their state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views
{
    public partial class OtimizacaoView : UserControl
    {
        /// <summary>O painel do alvo global (driver inteiro), criado na
        /// primeira vez que é pedido.</summary>
        private NvPainel NvGlobal => _nvGlobal ??= new NvPainel
        {
            Alvo = "global",
            Perfil = txtNvPerfil,
            Resultado = txtNvResultado,
            Lista = icNvSettings,
            Botoes = new[] { btnNvAplicar, btnNvRestaurar, btnNvLer, btnNvAlvoGlobal },
        };

        /// <summary>O botão global fica com a aparência selecionada e o
        /// aviso de alvo aparece.</summary>
        private void PintarNvAlvo()
        {
            btnNvAlvoGlobal.Foreground = PincelRecurso("TextPrimaryBrush");
            btnNvAlvoGlobal.BorderBrush = PincelRecurso("AccentBrush");
            txtNvAviso.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The parameterless overload always reads the global panel, building it on first use.
        /// </summary>
        private Task NvLerAsync() => NvLerAsync(NvGlobal);

        /// <summary>Lê o perfil de driver/jogo: as opções do catálogo com a
        /// situação do painel (preenche o painel recebido).</summary>
        private async Task NvLerAsync(NvPainel p)
        {
            // The busy flag blocks a second read or action on the same panel while one is running,
            // and its buttons stay disabled until the finally block.
            if (p.Ocupado) return;
            p.Ocupado = true; foreach (var b in p.Botoes) b.IsEnabled = false;
            Texto(p.Resultado, "Lendo o perfil do driver NVIDIA...", "TextSecondaryBrush");
            try
            {
                var alvo = p.Alvo;
                // With no executables recorded, a fixed default name is passed to the read.
                var exe = p.Exes.FirstOrDefault() ?? "cs2.exe";
                var r = await Task.Run(() => OtimizacaoService.NvLer(alvo, exe));
                // For a game panel, a result that arrives after _nvJogo has been replaced is
                // dropped; the finally block still unlocks the old panel's buttons.
                if (alvo != "global" && p != _nvJogo) return; // trocou o alvo no meio
                p.Lido = true;
                var outras = p.Exes.Count > 1 ? $"  (+{p.Exes.Count - 1} outra(s) versão(ões) do jogo recebem os mesmos ajustes)" : "";
                p.Perfil.Text = "PERFIL: " + r.Perfil + outras;
                var linhas = new List<TweakLinha>();
                for (int i = 0; i < OtimizacaoService.NvCatalogo.Count; i++)
                {
                    var c = OtimizacaoService.NvCatalogo[i];
                    // Settings is indexed with the catalog's position, so NvLer must return one
                    // entry per catalog item in the same order.
                    var s = r.Settings[i];
                    var valor = s.TemValor ? OtimizacaoService.NvRotulo(c, s.Valor) : c.Padrao;
                    var origem = s.NoPerfil ? (alvo == "global" ? "DEFINIDO NO GLOBAL" : "DEFINIDO NO PERFIL DO JOGO") : "PADRÃO DO DRIVER";
                    // A row counts as optimized only when the stored value equals the recommended
                    // one, so the apply button starts with every other row checked.
                    var ok = s.TemValor && s.Valor == c.Recomendado;
                    linhas.Add(new TweakLinha
                    {
                        Id = c.Id.ToString(), NvId = c.Id, NvRecomendado = c.Recomendado,
                        Titulo = c.Nome, Descricao = c.Descricao, Escopo = "Admin",
                        Extra = $"AGORA: {valor}  //  RECOMENDADO: {OtimizacaoService.NvRotulo(c, c.Recomendado)}  //  {origem}",
                        ExtraCor = "#8B929B",
                        Impacto = c.Impacto, ImpactoCor = OtimizacaoService.CorImpacto[c.Impacto],
                        Status = ok ? "OTIMIZADO" : "PADRÃO",
                        StatusCor = ok ? VerdeOk : "#3A414B",
                        Selecionado = !ok,
                        Codigo = ok ? "Aplicado" : "NaoAplicado",
                    });
                }
                p.Linhas = linhas;
                p.Lista.ItemsSource = p.Linhas;
                p.Resultado.Text = "";
                // The failure flag is cleared on success and set in the catch; it is only tracked
                // for the global panel.
                if (p == _nvGlobal) _nvGlobalFalhou = false;
            }
            catch (Exception ex)
            {
                if (p == _nvGlobal) _nvGlobalFalhou = true;
                Texto(p.Resultado, "Não foi possível ler o driver: " + ex.Message, "DangerBrush");
            }
            finally
            {
                p.Ocupado = false; foreach (var b in p.Botoes) b.IsEnabled = true;
                if (p == _nvGlobal) AtualizarAbas(); // status do global nas abas
            }
        }

        /// <summary>Marcados vão para o perfil do driver ou para o do jogo;
        /// restaurar zera o que o SymeBex escreveu.</summary>
        private async Task NvAcaoAsync(NvPainel p, bool aplicar)
        {
            if (p.Ocupado) return;
            // Restore ignores this selection and clears the whole profile for each executable.
            var sel = p.Linhas.Where(l => l.Selecionado).ToList();
            if (aplicar && sel.Count == 0) { Texto(p.Resultado, "Marque pelo menos uma opção.", "WarningBrush"); return; }
            p.Ocupado = true; foreach (var b in p.Botoes) b.IsEnabled = false;
            Texto(p.Resultado, ElevacaoService.EhAdmin() ? "Gravando no driver..." : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
            string? erro = null;
            try
            {
                var configs = OtimizacaoService.NvCatalogo.Where(c => sel.Any(l => l.NvId == c.Id)).ToList();
                // The global target is written once under the default name, while a game target is
                // written once for each of its executables.
                var exes = p.Alvo == "global" ? new List<string> { "cs2.exe" } : p.Exes;
                int restaurados = 0;
                foreach (var exe in exes)
                {
                    var e = aplicar ? await OtimizacaoService.NvAplicarAsync(p.Alvo, configs, exe)
                                    : await OtimizacaoService.NvRestaurarAsync(p.Alvo, exe);
                    // A null result means success; "Nada para restaurar" is skipped during
                    // restore, and any other message stops the loop and is reported.
                    if (e == null) restaurados++;
                    else if (!aplicar && e.StartsWith("Nada para restaurar", StringComparison.Ordinal)) { }
                    else { erro = e; break; }
                }
                // A restore where no executable succeeded and nothing failed is reported with the
                // "Nada para restaurar" warning.
                if (!aplicar && erro == null && restaurados == 0)
                    erro = "Nada para restaurar: o SymeBex não alterou este perfil.";
            }
            catch (Exception ex) { erro = ex.Message; }
            // The panel is unlocked before the re-read, because NvLerAsync returns at once on a
            // busy panel.
            p.Ocupado = false; foreach (var b in p.Botoes) b.IsEnabled = true;
            await NvLerAsync(p);
            // This message replaces whatever the re-read left in the result box, including a read
            // error.
            if (erro == null)
                Texto(p.Resultado, aplicar ? $"{sel.Count} opção(ões) aplicada(s). Vale na próxima vez que o jogo for aberto."
                                           : "Valores originais restaurados.", "SuccessBrush");
            else
                // Restaurar sem nada a mexer é situação esperada, não erro.
                Texto(p.Resultado, erro, erro.StartsWith("Nada para restaurar", StringComparison.Ordinal) ? "WarningBrush" : "DangerBrush");
        }

        // ---------------- GPU (Windows) ----------------

        /// <summary>Lê o estado de cada ajuste de GPU do Windows do catálogo
        /// e preenche a lista.</summary>
        private async Task CarregarGpuTweaksAsync()
        {
            try
            {
                var estados = await StatusAsync(OtimizacaoService.CatalogoGpuWindows());
                // Each catalog entry's status and detail become a row through LinhaDe.
                _gpuLinhas = estados.Select(s => LinhaDe(s.Def, s.Status, s.Detalhe)).ToList();
                icTweaksGpu.ItemsSource = _gpuLinhas;
                // _gpuTweaksOk is only set here and is never reset, so a later failure leaves it
                // true and only changes _erroGpu.
                _gpuTweaksOk = true;
                _erroGpu = null;
            }
            catch (Exception ex)
            {
                _erroGpu = ex.Message;
                Texto(txtTweaksGpuResultado, "Erro ao verificar os ajustes: " + ex.Message, "DangerBrush");
            }
            // Runs after both success and failure so the tabs show the new state or error.
            AtualizarAbas();
        }
    }
}
