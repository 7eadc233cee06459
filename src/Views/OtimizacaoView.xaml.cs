/*
 * Drives the optimization screen's tab cards, the summary panel of the open tab and the CS2
 * section. CalcularJogosAsync resolves per-game adjustments off the UI thread, counts them into an
 * AbaEstado kept in _estJogos, and then AtualizarAbas repaints every card plus the panel of the
 * tab named by _abaTurbo. OtimizarTudoAsync applies what the open tab still lacks, guarded by the
 * _otimizandoTudo and _umCliqueRodando flags, and repaints before and after. For CS2,
 * AnalisarCs2Async stores the diagnosis in _cs2Diag, which MontarPlanoCs2Async needs before a plan
 * can be built. Profile switches rebuild that plan, and sequence or profile checks throw away
 * results that are already stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views
{
    public partial class OtimizacaoView : UserControl
    {
        // ===============================================================
        // ABA JOGOS (detectar + ajustes por jogo)
        // ===============================================================
        private async Task CalcularJogosAsync()
        {
            // MinValue means the game scan never ran, so the method returns without touching
            // _estJogos and the tab keeps whatever state it had.
            if (_jogosUltima == DateTime.MinValue) return; // ainda nao varreu os jogos

            // Each call takes a new sequence number and compares it after every await. Example:
            // call A takes 3, then call B takes 4 while A is still waiting, so A sees 3 != 4 and
            // returns, and its older results never overwrite B's.
            int seq = ++_jogosCalcSeq;
            // Snapshotting into a list before Task.Run keeps the background work from enumerating
            // the shared dictionary.
            var instalados = _jogos.Values.Where(j => j.Instalado).ToList();

            var est = new AbaEstado();
            try
            {
                if (instalados.Count > 0)
                {
                    // Runs on the thread pool; a game whose Def is null contributes no adjustments
                    // instead of failing.
                    var resolvidos = await Task.Run(() =>
                        instalados.SelectMany(j =>
                        {
                            var d = JogosService.Def(j.Id);
                            return d == null ? new List<AjusteDef>() : JogosService.Ajustes(d, j);
                        }).ToList());
                    if (seq != _jogosCalcSeq) return;

                    // The current state of every resolved adjustment is read before anything is
                    // counted, and the staleness check is repeated after this await.
                    var statuses = await StatusAsync(resolvidos);
                    if (seq != _jogosCalcSeq) return;

                    var linhas = statuses.Select(s => LinhaDe(s.Def, s.Status, s.Detalhe)).ToList();
                    // Contar fills Total, Feitos and the other counters that PintarAba and
                    // PintarResumo read.
                    Contar(linhas, est);
                    // Only necessary lines still "NaoAplicado" become pending; the "Jogos" case of
                    // OtimizarTudoAsync applies this list as one batch.
                    _jogosPendentes = Necessarias(linhas).Where(l => l.Codigo == "NaoAplicado").Select(l => l.Def).ToList();
                }
                else
                {
                    // With no installed games the estado stays default, and Total 0 makes
                    // PintarAba show "SEM JOGOS".
                    _jogosPendentes = new List<AjusteDef>();
                }
            }
            catch (Exception ex)
            {
                // Errors from a superseded call are dropped too, so only the latest call can
                // report Erro.
                if (seq != _jogosCalcSeq) return;
                est = new AbaEstado { Erro = ex.Message };
            }

            // Assigned on success, on an empty result and on error alike, so the cards always
            // reflect this latest call.
            _estJogos = est;
            AtualizarAbas();
        }

        // ===============================================================
        // ABAS: status + aplicacao em massa
        // ===============================================================
        private void AtualizarAbas()
        {
            // With no cards built yet there is nothing to paint, and the summary panel is left as
            // it is.
            if (_abas.Count == 0) return; // ainda nao varreu as abas
            // Every card is painted from its own tab's state before the one-click area and the
            // summary panel are refreshed.
            foreach (var a in _abas) PintarAba(a, Estado(a.Id));
            PintarUmClique();

            // painel da aba aberta
            if (_abaTurbo.Length == 0)
            {
                // An empty _abaTurbo means no tab is open, so the summary panel is hidden.
                bdAbaResumo.Visibility = Visibility.Collapsed;
                return;
            }
            // The panel follows the open tab, so it is repainted on every refresh, not only when
            // the tab changes.
            bdAbaResumo.Visibility = Visibility.Visible;
            PintarResumo(AbaPorId(_abaTurbo), Estado(_abaTurbo));
        }

        // Brilho colorido de um card (efeito de sombra externa, com cor propria).
        private static DropShadowEffect Brilho(string hex, double opacidade) => new DropShadowEffect
        {
            Color = (Color)ColorConverter.ConvertFromString(hex),
            BlurRadius = 16,
            ShadowDepth = 0,
            Opacity = opacidade
        };

        // Pinta um card da lista de abas no estilo do Symebex Control:
        //   otimizado -> verde brilhante, chip verde, circulo com ✓
        //   aberto    -> vermelho brilhante, chip vermelho ("PENDENTE")
        //   recolhido -> discreto (borda cinza, chip cinza/ciano)
        private void PintarAba(AbaUi a, AbaEstado e)
        {
            // A card counts as open only when its Id equals _abaTurbo, so at most one card is
            // painted as open.
            bool aberta = _abaTurbo == a.Id;
            bool ok = e.Completo;
            // "No games" applies only to the Jogos tab, and only after a check finished without
            // error and found zero adjustments.
            bool semJogos = a.Id == "Jogos" && !e.Carregando && e.Erro == null && e.Total == 0;

            // cor da "marca" do card (borda + brilho + destaques)
            string marca = ok ? VerdeOk : aberta ? "#E5484D" : "#2A313A";

            // ---------- Cartao (Button) ----------
            a.Botao.BorderBrush = Cor(marca);
            // The open border is 1 thicker and the padding 1 smaller on each side, so the content
            // does not move: 2+13 = 1+14 = 15.
            a.Botao.BorderThickness = new Thickness(aberta ? 2 : 1);
            a.Botao.Padding = aberta ? new Thickness(13, 11, 13, 11) : new Thickness(14, 12, 14, 12);
            // Optimized cards get a green fill, and all others use the panel brush from the
            // resources.
            a.Botao.Background = ok ? Cor(VerdeCartao) : PincelRecurso("HudPanelBrush");

            // halo colorido por tras do cartao (fica invisivel no modo recolhido)
            if (a.Botao.Template?.FindName("glow", a.Botao) is Border gl)
            {
                // The template's "glow" border appears only for open or optimized cards, and it is
                // skipped if the template has no such element.
                gl.Visibility = aberta || ok ? Visibility.Visible : Visibility.Collapsed;
                gl.BorderBrush = Cor(marca);
                // Open cards get the stronger halo (0.6), and optimized but closed cards get the
                // weaker one (0.3).
                gl.Effect = Brilho(marca, aberta ? 0.6 : 0.3);
            }

            // ---------- Bolinha com o icone ----------
            a.IconeTexto.Text = ok ? "\uE73E" : a.Glifo;
            // The icon shows a check glyph when complete and the tab's own glyph otherwise,
            // colored green, red when open, or gray.
            a.IconeTexto.Foreground = Cor(ok ? "#5FD37A" : aberta ? "#E5484D" : "#8B929B");
            a.Icone.Background = Cor(ok ? VerdeFundo : "#1A1F26");
            a.Icone.BorderBrush = Cor(ok ? "#2E5E3A" : aberta ? "#3A2226" : "#2A313A");

            // ---------- Status -> chip e subtitulo ----------
            string chip, chipCor, chipFundo;
            // The progress chips are used only for a finished, error-free check with results.
            // Otherwise the order is: not verified, then loading, then error, then no games.
            if (!e.NaoVerificado && !e.Carregando && e.Erro == null && !semJogos)
            {
                if (!ok)
                {
                    // Any applied item turns PENDENTE into PARCIAL.
                    if (e.Feitos > 0) { chip = "PARCIAL"; chipCor = Amarelo; chipFundo = "#2A2210"; }
                    else { chip = "PENDENTE"; chipCor = Vermelho; chipFundo = "#2B1519"; }
                }
                else
                {
                    chip = "✓ OTIMIZADO"; chipCor = "#5FD37A"; chipFundo = VerdeFundo;
                }
            }
            else if (e.NaoVerificado) { chip = "VERIFICAR"; chipCor = Ciano; chipFundo = "#10232B"; }
            else if (e.Carregando) { chip = "VERIFICANDO"; chipCor = Ciano; chipFundo = "#10232B"; }
            else if (e.Erro != null) { chip = "ERRO"; chipCor = Vermelho; chipFundo = "#2B1519"; }
            else { chip = "SEM JOGOS"; chipCor = "#8B929B"; chipFundo = "#1A1F25"; }

            // Chip text, color and background are always assigned together, so every branch above
            // sets all three.
            a.ChipTexto.Text = chip;
            a.ChipTexto.Foreground = Cor(chipCor);
            a.Chip.Background = Cor(chipFundo);

            // barra de progresso (verde quando otimizado)
            a.Barra.Value = e.Total > 0 ? 100.0 * e.Feitos / e.Total : 0;
            // The bar fills Feitos out of Total as a percentage (3 of 4 gives 75) and is yellow
            // once anything is done, red at zero and green when complete.
            a.Barra.Foreground = Cor(ok ? VerdeOk : e.Feitos > 0 ? Amarelo : "#E5484D");

            // subtitulo
            a.Sub.Text = !e.NaoVerificado && !e.Carregando && e.Erro == null && !semJogos
                ? (ok ? (e.Reiniciar ? "OTIMIZADO  ·  REINICIE O PC" : "TUDO OTIMIZADO")
                      : a.Id == "Drivers" ? $"{e.Feitos} DE {e.Total} EM DIA" : $"{e.Feitos} DE {e.Total} OTIMIZAÇÕES")
                : e.NaoVerificado ? "CLIQUE PARA VERIFICAR" : e.Carregando ? "VERIFICANDO..."
                : e.Erro != null ? "NÃO FOI POSSÍVEL VERIFICAR" : "NENHUM JOGO INSTALADO";
            // The subtitle is green only when the tab is complete. The Drivers tab counts
            // components "EM DIA", while the others count optimizations.
            a.Sub.Foreground = Cor(ok ? "#5FD37A" : "#8B929B");

            // setinha (vermelha quando o conteudo esta aberto)
            a.Seta.Text = aberta ? "\uE70E" : "\uE70D";
            // The arrow glyph flips with the open state. The tooltip built next reuses the
            // subtitle just set, so the subtitle must be assigned first.
            a.Seta.Foreground = Cor(aberta ? "#E5484D" : ok ? "#5FD37A" : "#6B737D");

            // tooltip para o modo recolhido: "Otimizações: tudo otimizado · clique…"
            a.Botao.ToolTip = $"{a.Titulo}: {a.Sub.Text.ToLowerInvariant()}  ·  {(aberta ? "clique para recolher" : "clique para abrir")}";
        }

        // Painel da aba aberta: status por extenso + um botao para aplicar
        // de uma vez tudo o que falta na aba escolhida. Quando a aba esta
        // otimizada, mostra tudo verde e o botao fica desabilitado.
        private void PintarResumo(AbaUi a, AbaEstado e)
        {
            bool ok = e.Completo;
            // Uses the same "no games" rule as PintarAba, so the card and the panel agree.
            bool semJogos = a.Id == "Jogos" && !e.Carregando && e.Erro == null && e.Total == 0;

            // faixa esquerda e titulo: vermelho enquanto falta algo, verde quando otimizado
            bdAbaResumoFaixa.Background = Cor(ok ? VerdeOk : "#E5484D");
            txtAbaResumoTitulo.Text = a.Titulo;
            txtAbaResumoTitulo.Foreground = Cor(ok ? "#5FD37A" : "#E5484D");
            txtAbaResumoDescricao.Text = a.Descricao;

            string status;
            // The status text follows the same priority as the chips: not verified, loading,
            // error, no games, complete, then the partial count.
            if (e.NaoVerificado)
                status = "Abra esta aba para procurar o driver mais recente de cada componente.";
            else if (e.Carregando)
                status = a.Id == "Drivers"
                    ? "Procurando drivers mais novos no Windows Update e nos fabricantes (pode levar até 2 minutos)..."
                    : "Verificando o que já está otimizado neste PC...";
            else if (e.Erro != null)
                status = "Não foi possível verificar: " + e.Erro;
            else if (semJogos)
                status = "Nenhum dos jogos suportados (CS2, GTA V, Battlefield, Call of Duty) foi encontrado. Se instalou algum, clique em PROCURAR JOGOS.";
            else if (ok)
                status = "Tudo o que é recomendado nesta aba já está aplicado neste PC."
                         + (e.Reiniciar ? " Reinicie o computador para alguns ajustes passarem a valer." : "");
            else
            {
                // At most four missing items are named. With six missing, the first four are
                // listed followed by " e mais 2".
                string lista = string.Join("; ", e.Faltam.Take(4));
                if (e.Faltam.Count > 4) lista += $" e mais {e.Faltam.Count - 4}";
                // For Drivers, when PodeResolver is below the missing count, some items cannot be
                // fixed by this button, and the extra sentence points to the list instead.
                status = a.Id == "Drivers"
                    ? $"{e.Feitos} de {e.Total} componentes com o driver em dia. Falta: {lista}."
                      + (e.PodeResolver < e.Faltam.Count
                          ? " Versões novas do site do fabricante e dispositivos com problema são resolvidos pela lista abaixo."
                          : "")
                    : $"{e.Feitos} de {e.Total} otimizações recomendadas aplicadas. Falta: {lista}.";
            }
            txtAbaResumoStatus.Text = status;
            // The status text is red only on error, green when complete and gray otherwise.
            txtAbaResumoStatus.Foreground = Cor(ok ? "#5FD37A" : e.Erro != null ? Vermelho : "#8B929B");

            // botao: vermelho (ou verde quando otimizado); texto conta o que da pra resolver aqui
            btnAbaOtimizarTudo.Content = ok ? "✓ TUDO OTIMIZADO"
                                       : _otimizandoTudo ? "OTIMIZANDO..."
                                       : e.PodeResolver > 0 ? $"OTIMIZAR TUDO ({e.PodeResolver})"
                                       : "OTIMIZAR TUDO";
            // Enabled only when something can be resolved here and no check, bulk run or one-click
            // run is in progress.
            btnAbaOtimizarTudo.IsEnabled = !ok && !_otimizandoTudo && !_umCliqueRodando
                                           && !e.Carregando && !e.NaoVerificado && e.PodeResolver > 0;
            // The button is always repainted, so it turns green again as soon as the tab becomes
            // complete.
            btnAbaOtimizarTudo.Background = Cor(ok ? VerdeOk : "#E5484D");
        }

        // Marca as linhas de uma aba que precisam ser aplicadas.
        private static void MarcarFaltantes(IEnumerable<TweakLinha> linhas)
        {
            // Necessarias is computed once into a set, and every line's Selecionado is
            // overwritten, so lines that are already applied or not needed end up unticked.
            var nec = new HashSet<TweakLinha>(Necessarias(linhas));
            foreach (var l in linhas ?? Enumerable.Empty<TweakLinha>())
                l.Selecionado = nec.Contains(l) && l.Codigo == "NaoAplicado";
        }

        private void MostrarResultadoResumo(string texto, string cor)
        {
            // The result line is made visible before the text is set. OtimizarTudoAsync hides it
            // again in its finally block if the text is empty.
            txtAbaResumoResultado.Visibility = Visibility.Visible;
            Texto(txtAbaResumoResultado, texto, cor);
        }

        // Aplica tudo o que falta na aba aberta (so o que NAO esta otimizado).
        private async Task OtimizarTudoAsync()
        {
            // Shares the guard with the one-click run, so two bulk applications never overlap.
            if (_otimizandoTudo || _umCliqueRodando) return;
            var lic = LicencaService.GetLicencaLocal();
            // Without an active local license nothing is applied; only the turbo UI is refreshed.
            if (lic == null || !lic.Ativa) { AtualizarTurboUI(); return; }
            if (_abaTurbo.Length == 0) return;

            var a = AbaPorId(_abaTurbo);
            var est = Estado(a.Id);
            // Repeats the checks that disable the button, in case the method is reached while the
            // tab cannot resolve anything.
            if (est.Carregando || est.NaoVerificado || est.PodeResolver == 0) return;

            // Drivers: delega pro instalador de drivers (Windows Update + sites dos fabricantes)
            if (a.Id == "Drivers" && _drivers != null)
            {
                // The flag is set before repainting so the button shows "OTIMIZANDO..." and stays
                // disabled during the driver install.
                _otimizandoTudo = true;
                AtualizarAbas();
                try { await _drivers.InstalarTodosAsync(); }
                catch (Exception ex) { MostrarResultadoResumo("Erro: " + ex.Message, "DangerBrush"); }
                finally { _otimizandoTudo = false; AtualizarAbas(); }
                // The driver path returns here, skipping the confirmation dialog and the per-tab
                // switch below.
                return;
            }
            // The dialog lists at most twelve items. With fifteen missing it shows twelve and then
            // "... e mais 3".
            var lista = string.Join("\r\n", est.Faltam.Take(12).Select(f => "  - " + f));
            if (est.Faltam.Count > 12) lista += $"\r\n  ... e mais {est.Faltam.Count - 12}";

            // Anything but Yes leaves the flag unset and changes nothing.
            if (MessageBox.Show(
                    $"Aplicar {est.Faltam.Count} otimização(ões) recomendada(s) de {a.Titulo}?\r\n\r\n{lista}\r\n\r\n"
                    + "Tudo tem backup e pode ser desfeito depois. Ajustes de administrador pedem permissão do Windows.",
                    a.Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _otimizandoTudo = true;
            AtualizarAbas();
            // The wording depends on whether the process already runs as administrator, because
            // otherwise Windows will prompt first.
            MostrarResultadoResumo(
                ElevacaoService.EhAdmin() ? "Aplicando..." : "Aplicando... (aguardando a permissão de administrador do Windows)",
                "TextSecondaryBrush");
            try
            {
                switch (a.Id)
                {
                    case "Sistema":
                        // Ticks exactly the missing lines, then AjustesAsync applies the selection
                        // and reloads the list through the callback.
                        MarcarFaltantes(_turboLinhas);
                        await AjustesAsync(_turboLinhas, true, txtAbaResumoResultado, CarregarTurboListaAsync);
                        break;

                    case "Gpu":
                    {
                        // Windows e, junto, o perfil global da NVIDIA:
                        // um clique aplica tudo que falta nos dois.
                        var partes = new List<string>();
                        string cor = "SuccessBrush";

                        // The Windows part runs only when some necessary GPU line is still not
                        // applied.
                        if (_gpuLinhas.Any(l => l.Codigo == "NaoAplicado" && Necessarias(_gpuLinhas).Contains(l)))
                        {
                            MarcarFaltantes(_gpuLinhas);
                            await AjustesAsync(_gpuLinhas, true, txtAbaResumoResultado, CarregarGpuTweaksAsync);
                            partes.Add("Windows: " + txtAbaResumoResultado.Text);
                            // The result color is compared with the SuccessBrush resource. Any
                            // other brush downgrades the combined message to a warning.
                            if (txtAbaResumoResultado.Foreground != PincelRecurso("SuccessBrush")) cor = "WarningBrush";
                        }
                        // The NVIDIA profile is included only when its card is visible, its
                        // settings were read and something is still unapplied.
                        if (cardNvidia.Visibility == Visibility.Visible && NvGlobal.Lido
                            && NvGlobal.Linhas.Any(l => l.Codigo == "NaoAplicado"))
                        {
                            MarcarFaltantes(NvGlobal.Linhas);
                            await NvAcaoAsync(NvGlobal, true);
                            partes.Add("NVIDIA: " + txtNvResultado.Text);
                            if (txtNvResultado.Foreground != PincelRecurso("SuccessBrush")) cor = "WarningBrush";
                        }
                        // Both partial results are shown in one line, in the worst color either
                        // part produced.
                        MostrarResultadoResumo(string.Join("  ", partes), cor);
                        break;
                    }

                    case "Rede":
                        MarcarFaltantes(_redeLinhas);
                        await AjustesAsync(_redeLinhas, true, txtAbaResumoResultado, CarregarRedeTweaksAsync);
                        break;

                    case "Jogos":
                        // A copy is taken because CalcularJogosAsync, awaited below, replaces
                        // _jogosPendentes.
                        var defs = _jogosPendentes.ToList(); // agrupa todos os jogos num so pedido de admin
                        if (defs.Count > 0)
                        {
                            var res = await Task.Run(() => OtimizacaoService.AplicarAsync(defs));
                            // Recounting before the result is shown lets the Jogos card reflect
                            // what was just applied, and the open game's adjustments are then
                            // reloaded.
                            await CalcularJogosAsync();
                            if (_jogoAtual.Length > 0) await CarregarJogoAjustesAsync();
                            MostrarResultado(res, txtAbaResumoResultado, true);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                MostrarResultadoResumo("Erro: " + ex.Message, "DangerBrush");
            }
            finally
            {
                _otimizandoTudo = false;
                // The result line stays hidden when no branch wrote anything, for example Jogos
                // with no pending adjustments.
                txtAbaResumoResultado.Visibility = string.IsNullOrEmpty(txtAbaResumoResultado.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
                AtualizarAbas();
            }
        }

        // ===========================================================
        // CS2 — otimizacao especifica do jogo (foco em FPS)
        // Fluxo: Analisar PC (diagnostico: GPU/CPU/RAM/tela/arquivos)
        // -> Recomendar (perfil + plano) -> Otimizar CS2 (com backup).
        // ===========================================================
        private void InicializarCs2()
        {
            // Wiring runs once; a second call would attach every click handler again and run each
            // action twice.
            if (_cs2Iniciado) return;
            _cs2Iniciado = true;

            // The lambdas discard the Task returned by each async method, so each click simply
            // starts its operation.
            btnCs2Analisar.Click += (_, _) => AnalisarCs2Async();
            btnCs2Competitivo.Click += (_, _) => TrocarPerfilCs2Async(true);
            btnCs2Equilibrado.Click += (_, _) => TrocarPerfilCs2Async(false);
            btnCs2Aplicar.Click += (_, _) => AplicarCs2Async();
            btnCs2Desfazer.Click += (_, _) => DesfazerCs2Async();
        }

        // Habilita/desabilita os botoes de acao do CS2.
        private void Cs2Botoes(bool ativo)
        {
            foreach (var b in new[] { btnCs2Aplicar, btnCs2Analisar, btnCs2Competitivo, btnCs2Equilibrado })
                b.IsEnabled = ativo;
            // Undo also requires an existing backup, so it can stay disabled even when the other
            // buttons are enabled.
            btnCs2Desfazer.IsEnabled = ativo && Cs2Service.TemBackup;
        }

        // Analisa o PC (roda em background: a analise e lenta).
        private async Task AnalisarCs2Async()
        {
            // _cs2Ocupado blocks a second analysis and, through TrocarPerfilCs2Async, profile
            // switches while one is running.
            if (_cs2Ocupado) return;
            // Analysis needs the "cs2" entry to exist and be installed; otherwise the click does
            // nothing.
            _jogos.TryGetValue("cs2", out var j);
            if (j == null || !j.Instalado) return;

            _cs2Ocupado = true;
            Cs2Botoes(false);
            txtCs2Analisando.Text = "Analisando placa de vídeo, processador, memória, monitor e os arquivos do CS2...";
            txtCs2Analisando.Visibility = Visibility.Visible;
            try
            {
                // The analysis runs on the thread pool, and its result is stored before the plan
                // is built because MontarPlanoCs2Async reads _cs2Diag.
                var d = await Task.Run(() => Cs2Service.Analisar(j));
                _cs2Diag = d;
                MostrarDiagCs2(d);
                await MontarPlanoCs2Async(); // recomenda na hora a partir do hardware

                // The status text is hidden and the results panel shown only after the plan is
                // built.
                txtCs2Analisando.Visibility = Visibility.Collapsed;
                pnlCs2Analise.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On failure the message replaces the progress text, and the analysis panel stays
                // as it was.
                Texto(txtCs2Analisando, "Não foi possível analisar o PC: " + ex.Message, "DangerBrush");
            }
            finally
            {
                // Always re-enabled and refreshed, whether the analysis succeeded or failed.
                _cs2Ocupado = false;
                Cs2Botoes(true);
                AtualizarStatusCs2();
            }
        }

        private void MostrarDiagCs2(Cs2Service.Diag d)
        {
            // An empty name shows a fallback, and the tooltip keeps the full reported name.
            txtCs2Gpu.Text = d.Gpu.Length > 0 ? d.Gpu : "Não identificada";
            txtCs2Gpu.ToolTip = d.Gpu;
            // Only non-empty parts are joined. With VramGB 0 and driver "x", the line reads just
            // "driver x".
            txtCs2GpuSub.Text = string.Join("  ·  ", new[]
            {
                d.VramGB > 0 ? $"{d.VramGB:0.#} GB de VRAM" : "",
                d.Driver.Length > 0 ? "driver " + d.Driver : ""
            }.Where(x => x.Length > 0));
            Nivel(bdCs2GpuNivel, txtCs2GpuNivel, d.GpuNivel);

            txtCs2Cpu.Text = d.Cpu.Length > 0 ? d.Cpu : "Não identificado";
            txtCs2Cpu.ToolTip = d.Cpu;
            txtCs2CpuSub.Text = $"{d.Nucleos} núcleos  ·  {d.Threads} threads";
            Nivel(bdCs2CpuNivel, txtCs2CpuNivel, d.CpuNivel);

            // Trim drops the trailing space when RamTipo is empty.
            txtCs2Ram.Text = d.RamGB > 0 ? $"{d.RamGB:0} GB {d.RamTipo}".Trim() : "--";
            txtCs2RamSub.Text = string.Join("  ·  ", new[]
            {
                d.Pentes > 0 ? (d.Pentes == 1 ? "1 pente (canal único)" : $"{d.Pentes} pentes") : "",
                d.RamMHz > 0 ? $"{d.RamMHz} MT/s" : ""
            }.Where(x => x.Length > 0));

            txtCs2Tela.Text = d.TelaHz > 0 ? $"{d.TelaHz} Hz" : "--";
            var telaPartes = new List<string>();
            if (d.TelaLarg > 0) telaPartes.Add($"{d.TelaLarg}×{d.TelaAlt}");
            if (d.TelaHzMax > 0) telaPartes.Add($"aceita até {d.TelaHzMax} Hz");
            // The in-game resolution is added only when one was found, with its refresh rate only
            // when that is known as well.
            if (d.JogoLarg > 0) telaPartes.Add($"no jogo: {d.JogoLarg}×{d.JogoAlt}"
                                              + (d.JogoHz > 0 ? $" a {d.JogoHz} Hz" : ""));
            txtCs2TelaSub.Text = string.Join("  ·  ", telaPartes);

            // The findings list is bound directly as the items source.
            icCs2Achados.ItemsSource = d.Achados;
        }

        // Pinta uma "caixinha" de nivel do hardware.
        private static void Nivel(Border bd, TextBlock t, int n)
        {
            // Label and background come from Cs2Service for the level number.
            t.Text = "NÍVEL " + Cs2Service.NomeNivel(n);
            bd.Background = Cor(Cs2Service.CorNivel(n));
            // no nivel 2 o texto fica escuro pra ler melhor
            t.Foreground = Cor(n == 2 ? "#1A1300" : "#FFFFFF");
        }

        // Troca competitivo <-> equilibrado e reconta o plano.
        private async Task TrocarPerfilCs2Async(bool competitivo)
        {
            // Ignored while an analysis runs or when the chosen profile is already active.
            if (_cs2Ocupado || _cs2Competitivo == competitivo) return;
            // The field is set before building so that MontarPlanoCs2Async reads the new profile.
            _cs2Competitivo = competitivo;
            await MontarPlanoCs2Async();
        }

        // Monta o plano a partir do diagnostico e do perfil escolhido.
        private async Task MontarPlanoCs2Async()
        {
            var d = _cs2Diag;
            // No plan can exist before an analysis has stored a diagnosis.
            if (d == null) return;
            // The profile is captured so the background build and the check below refer to the
            // same value.
            bool comp = _cs2Competitivo;

            var novo = await Task.Run(() => Cs2Service.Plano(d, comp));
            // The profile changed while this plan was being built: the newer plan replaces it.
            if (comp != _cs2Competitivo) return;

            // desliga os antigos para nao acumular handlers
            foreach (var it in _cs2Itens) it.PropertyChanged -= Cs2Item_Mudou;
            // Old items are unsubscribed first; otherwise each rebuild would leave them calling
            // Cs2Item_Mudou.
            _cs2Itens = novo;
            foreach (var it in _cs2Itens) it.PropertyChanged += Cs2Item_Mudou;
            icCs2Plano.ItemsSource = _cs2Itens;

            // Exactly one of the two profile buttons is highlighted.
            PintarBotaoPerfil(btnCs2Competitivo, comp);
            PintarBotaoPerfil(btnCs2Equilibrado, !comp);
            txtCs2Perfil.Text = comp
                ? "Competitivo: o máximo de FPS e o menor atraso, mantendo tudo que ajuda a ver os inimigos (sombras dos jogadores, contraste e nitidez)."
                : "Equilibrado: imagem mais bonita onde a sua placa tem folga, sem abrir mão do FPS estável. Bom para quem joga casual ou grava vídeos.";

            // Recounts the selection for the new plan.
            AtualizarLinhaCs2();
        }

        private void PintarBotaoPerfil(Button b, bool ativo)
        {
            if (ativo)
            {
                b.Background = Cor("#2A2140");
                b.BorderBrush = Cor("#A78BFA");
                b.Foreground = Cor("#E4DAFF");
            }
            else
            {
                // Clearing the local values lets the style's colors apply again instead of fixing
                // the defaults in code.
                b.ClearValue(Button.BackgroundProperty);
                b.ClearValue(Button.BorderBrushProperty);
                b.ClearValue(Button.ForegroundProperty);
            }
        }

        // Marcar/desmarcar um item muda o contador.
        private void Cs2Item_Mudou(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on a plan item triggers a recount, not only ticking and
            // unticking.
            AtualizarLinhaCs2();
        }
    }
}
