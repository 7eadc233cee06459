/*
 * Shows, applies and records the CS2 optimizations, and opens and closes the per-game optimization
 * page. The launch-line preview and the status badge are rebuilt from the CS2 item list, the
 * current diagnosis (_cs2Diag) and whether a backup exists. Applying runs in fixed stages: video,
 * cfg file, launch options, refresh rate, Windows tweaks and NVIDIA profile. One backup object is
 * shared by all stages and saved after each one, so DESFAZER TUDO can reverse whatever already
 * succeeded. _cs2Ocupado blocks a second apply while one is running. Opening a game page hides the
 * mode rails, pauses the GPU timer and raises Navegou; closing it reverses this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>Otimização: trilhos de modo no topo + conteúdo de Adaptador/Windows/Jogos/Turbo.</summary>
public partial class OtimizacaoView : UserControl
{
    /// <summary>
    /// Builds the preview from the diagnosis's current launch options and every item. The cfg flag
    /// is set only when a cfg item is ticked and a cfg folder was found, which is the same
    /// condition the apply step needs to write the file.
    /// </summary>
    private void AtualizarLinhaCs2()
    {
        var d = _cs2Diag;
        // Does nothing until a diagnosis exists; AbrirJogo clears it when CS2 is reopened.
        if (d == null) return;
        bool comCfg = _cs2Itens.Any(i => i.Tipo == "cfg" && i.Selecionado) && d.PastaCfg != null;
        string linha = Cs2Service.TransformarLaunch(d.LaunchAtual, _cs2Itens, comCfg);
        txtCs2Linha.Text = linha.Length > 0 ? linha : "(nenhuma)";
        // Marked counts selected items that still need a change; correct counts every JaOk item,
        // ticked or not. Example: 5 ticked items, 2 of them JaOk, plus 1 unticked JaOk item gives
        // "3 mudança(s)" and "3 já estava(m) certa(s)".
        int marcadas = _cs2Itens.Count(i => i.Selecionado && !i.JaOk);
        int certas = _cs2Itens.Count(i => i.JaOk);
        txtCs2Resumo.Text = $"{marcadas} mudança(s) marcada(s)" + (certas > 0 ? $"  ·  {certas} já estava(m) certa(s)" : "");
    }

    private void AtualizarStatusCs2()
    {
        // A saved backup counts as "optimized". Undo is allowed only when there is something to
        // undo and no apply is running.
        bool otimizado = Cs2Service.TemBackup;
        txtCs2Status.Text = otimizado ? "OTIMIZADO PELO SYMEBEX" : "NÃO OTIMIZADO";
        bdCs2Status.Background = Cor(otimizado ? "#1F6F3A" : "#22272E");
        btnCs2Desfazer.IsEnabled = otimizado && !_cs2Ocupado;
    }

    private async Task AplicarCs2Async()
    {
        var d = _cs2Diag;
        if (_cs2Ocupado || d == null) return;
        // j stays null when the game has not been detected; the NVIDIA stage checks for this
        // before using it.
        _jogos.TryGetValue("cs2", out var j);
        // Only selected items that are not already correct are applied.
        var sel = _cs2Itens.Where(i => i.Selecionado && !i.JaOk).ToList();
        if (sel.Count == 0)
        {
            Texto(txtCs2Resultado, "Nada marcado para aplicar: o que está com ✓ já estava certo.", "WarningBrush");
            return;
        }
        if (JogosService.Rodando(j))
        {
            Texto(txtCs2Resultado, "Feche o CS2 antes: ele regrava o arquivo de vídeo ao sair e desfaria as mudanças.", "WarningBrush");
            return;
        }
        // The Steam warning appears only when launch-option or cfg items are involved and Steam is
        // running. In that case the launch options are copied to the clipboard instead of written
        // to Steam.
        string aviso = Cs2Service.SteamAberta() && sel.Any(i => i.Tipo.StartsWith("inicio") || i.Tipo == "cfg")
            ? "\r\n\r\nA Steam está aberta, então o SymeBex vai COPIAR as opções de inicialização para você colar. Se preferir que ele grave sozinho, feche a Steam e clique em Aplicar de novo."
            : "";
        if (MessageBox.Show(
                $"Aplicar {sel.Count} mudança(s) no CS2 ({(_cs2Competitivo ? "perfil Competitivo" : "perfil Equilibrado")})?\r\n\r\n"
                + "Tudo fica guardado para você desfazer depois com DESFAZER TUDO." + aviso,
                "Otimização inteligente do CS2", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The busy flag and the disabled buttons are reset in the finally block, even when an
        // unexpected exception occurs.
        _cs2Ocupado = true;
        Cs2Botoes(false);
        var feito = new List<string>();
        var erros = new List<string>();
        // One backup instance collects changes from every stage. Saving it after each stage keeps
        // earlier records if a later stage fails.
        var bk = Cs2Service.LerBackup();
        try
        {
            if (sel.Any(i => i.Tipo == "video"))
            {
                Texto(txtCs2Resultado, "Gravando as opções de vídeo...", "TextSecondaryBrush");
                try
                {
                    // Runs off the UI thread; n is the number of video options changed, and 0 adds
                    // nothing to the summary.
                    int n = await Task.Run(() => Cs2Service.AplicarVideo(d, sel, bk));
                    if (n > 0) feito.Add($"{n} opção(ões) de vídeo");
                }
                catch (Exception ex)
                {
                    erros.Add("vídeo: " + ex.Message);
                }
                // The backup is saved even when the video stage threw.
                Cs2Service.SalvarBackup(bk);
            }

            bool cfgOk = false;
            // The cfg text comes from all items, not just the pending ones; null means no cfg
            // content is wanted.
            string? cfgTexto = Cs2Service.TextoCfg(_cs2Itens);
            string? cfgArq = Cs2Service.CaminhoCfg(d);
            if (cfgTexto != null && cfgArq != null)
            {
                Texto(txtCs2Resultado, "Gravando o symebex_cs2.cfg...", "TextSecondaryBrush");
                try
                {
                    await GravarArquivoJogoAsync(cfgArq, cfgTexto, false);
                    bk.Cfg = cfgArq;
                    cfgOk = true;
                    feito.Add("config de FPS");
                }
                catch (Exception ex)
                {
                    erros.Add("config: " + ex.Message);
                }
                Cs2Service.SalvarBackup(bk);
            }
            else if (cfgTexto != null)
            {
                erros.Add("não achei a pasta cfg do jogo para gravar o limite de FPS");
            }

            // The launch line keeps the cfg reference if the file was written now, or if a
            // previous run recorded it in the backup and cfg content is still wanted.
            bool comCfg = cfgOk || (bk.Cfg != null && cfgTexto != null);
            string launch = Cs2Service.TransformarLaunch(d.LaunchAtual, _cs2Itens, comCfg);
            // Launch options are touched only when the rebuilt line differs from the current one
            // after trimming.
            if (launch != d.LaunchAtual.Trim())
            {
                // Steam's VDF files are written directly only when some were found and Steam is
                // closed; every other case falls back to the clipboard.
                if (d.Vdfs.Count > 0 && !Cs2Service.SteamAberta())
                {
                    try
                    {
                        if (await Task.Run(() => Cs2Service.AplicarLaunch(d, _cs2Itens, comCfg, bk)) > 0)
                            feito.Add("opções de inicialização gravadas na Steam");
                    }
                    catch (Exception ex)
                    {
                        erros.Add("Steam: " + ex.Message);
                    }
                    Cs2Service.SalvarBackup(bk);
                }
                else
                {
                    try
                    {
                        // Any clipboard failure becomes a hint to copy the text shown on screen.
                        Clipboard.SetText(launch);
                        feito.Add("opções de inicialização COPIADAS (cole em Steam > CS2 > Propriedades > Opções de inicialização)");
                    }
                    catch
                    {
                        erros.Add("não consegui copiar as opções de inicialização; copie o texto do quadro verde");
                    }
                }
            }

            // Only the first refresh-rate item is used.
            var hz = sel.FirstOrDefault(i => i.Tipo == "windows-hz");
            if (hz != null)
            {
                int hzAntes = Cs2Service.HzAtual();
                if (Cs2Service.MudarHz(hz.Hz))
                {
                    // ??= keeps the rate from before the very first change. Example: one apply
                    // goes 60→144 and stores 60; a later apply 144→240 still keeps 60, so undo
                    // returns to 60 Hz.
                    bk.HzAnterior ??= hzAntes;
                    feito.Add($"monitor a {hz.Hz} Hz");
                }
                else
                {
                    erros.Add($"o Windows não aceitou {hz.Hz} Hz (verifique o cabo: HDMI antigo pode limitar a 60 Hz)");
                }
                Cs2Service.SalvarBackup(bk);
            }

            var defs = sel.Where(i => i.Tipo == "ajuste" && i.Def != null).Select(i => i.Def!).ToList();
            if (defs.Count > 0)
            {
                // The wait-for-permission text is shown only if some tweak has Admin scope and the
                // process is not elevated.
                Texto(txtCs2Resultado, defs.Any(x => x.Escopo == "Admin") && !ElevacaoService.EhAdmin()
                    ? "Aguardando a permissão de administrador do Windows..."
                    : "Aplicando os ajustes do Windows...", "TextSecondaryBrush");
                var resultados = await Task.Run(() => OtimizacaoService.AplicarAsync(defs));
                foreach (var r in resultados)
                {
                    if (r.Ok)
                    {
                        // The check stops an id from being added twice when the same tweak is
                        // applied again.
                        if (!bk.Ajustes.Contains(r.Id)) bk.Ajustes.Add(r.Id);
                    }
                    else
                    {
                        erros.Add(r.Titulo + ": " + r.Erro);
                    }
                }
                int ok = resultados.Count(r => r.Ok);
                if (ok > 0) feito.Add($"{ok} ajuste(s) do Windows");
                Cs2Service.SalvarBackup(bk);
            }

            if (sel.Any(i => i.Tipo == "nvidia") && j != null)
            {
                Texto(txtCs2Resultado, ElevacaoService.EhAdmin()
                    ? "Gravando no driver NVIDIA..."
                    : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
                // The catalog is filtered down to the configurations that Cs2Service lists for
                // CS2.
                var ids = Cs2Service.NvConfigs().Select(c => c.Id).ToList();
                var configs = OtimizacaoService.NvCatalogo.Where(c => ids.Contains(c.Id)).ToList();
                string? erroNv = null;
                // Executable file names are de-duplicated without regard to case and empty names
                // are skipped. The loop stops at the first driver error.
                foreach (var exe in j.Exes.Select(e => Path.GetFileName(e) ?? "").Where(n => n.Length > 0)
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    erroNv = await OtimizacaoService.NvAplicarAsync("jogo", configs, exe);
                    if (erroNv != null) break;
                }
                if (erroNv == null)
                {
                    // The backup is flagged only when no executable returned an error.
                    bk.Nvidia = true;
                    feito.Add("perfil NVIDIA");
                }
                else
                {
                    erros.Add("NVIDIA: " + erroNv);
                }
                Cs2Service.SalvarBackup(bk);
            }
        }
        catch (Exception ex)
        {
            // Catches failures that the per-stage handlers do not cover, such as in cfg path
            // lookup or backup saving.
            erros.Add(ex.Message);
        }
        finally
        {
            _cs2Ocupado = false;
            Cs2Botoes(true);
        }

        // Brush choice: errors plus some successes gives a warning, errors only gives danger, and
        // no errors gives success.
        string msg = feito.Count > 0 ? "Pronto: " + string.Join(", ", feito) + "." : "Nada foi alterado.";
        if (erros.Count > 0)
            msg += " Atenção: " + string.Join("; ", erros) + ".";
        else if (feito.Count > 0)
            msg += " Abra o CS2 e jogue alguns minutos num mapa offline para os shaders compilarem antes da partida.";
        // The result text is written after the new analysis has finished.
        await AnalisarCs2Async();
        Texto(txtCs2Resultado, msg, erros.Count > 0 ? (feito.Count > 0 ? "WarningBrush" : "DangerBrush") : "SuccessBrush");
        // Reloads are started without waiting for them.
        _ = CarregarJogoAjustesAsync();
        if (_nvJogo != null) _ = NvLerAsync(_nvJogo);
    }

    /// <summary>
    /// Writes or removes a game file off the UI thread. On access denial it sends a "jogo-arquivo"
    /// request to the elevated helper instead. A refused request is raised as
    /// InvalidOperationException, which the caller records as an error; other exceptions pass
    /// through.
    /// </summary>
    private async Task GravarArquivoJogoAsync(string arquivo, string? texto, bool remover)
    {
        try
        {
            await Task.Run(() => JogosService.ArquivoComando(arquivo, texto, remover));
        }
        catch (UnauthorizedAccessException)
        {
            Texto(txtCs2Resultado, "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
            var resposta = await ElevacaoService.ExecutarAsync("jogo-arquivo",
                new { Arquivo = arquivo, Texto = texto ?? "", Remover = remover });
            if (!resposta.Ok)
                throw new InvalidOperationException(resposta.Erro ?? "O Windows não deixou gravar na pasta do jogo.");
        }
    }

    public event System.Action? Navegou;

    /// <summary>
    /// Returns the game id only while the game page is visible, otherwise an empty string.
    /// </summary>
    public string JogoAberto => pgJogo.Visibility == Visibility.Visible ? (_jogoAtual) : "";

    /// <summary>Abre a página de otimização de um jogo pelo id (usado pelas Ações recomendadas).</summary>
    public void AbrirJogoPorId(string id)
    {
        // Unknown ids are ignored.
        if (JogosService.Def(id) != null) AbrirJogo(id);
    }

    private void InicializarJogo()
    {
        // The guard attaches each handler once, however many times a game page is opened.
        if (_jogoIniciado) return;
        _jogoIniciado = true;

        btnJogoVoltar.Click += async (_, _) =>
        {
            // If the main window navigates back to the previous "Otimizacao" page, nothing more
            // happens; otherwise the game page is closed.
            if (Window.GetWindow(this) is MainWindow w && await w.VoltarSeAnteriorForAsync("Otimizacao")) return;
            FecharJogo();
        };
        btnJogoCopiar.Click += (_, _) => CopiarComando();
        btnJogoGravarArq.Click += async (_, _) => await ArquivoComandoAsync(false);
        btnJogoRemoverArq.Click += async (_, _) => await ArquivoComandoAsync(true);
        btnJogoAplicar.Click += (_, _) => AjustesAsync(_jogoLinhas, true, txtJogoResultado, CarregarJogoAjustesAsync);
        btnJogoDesfazer.Click += (_, _) => AjustesAsync(_jogoLinhas, false, txtJogoResultado, CarregarJogoAjustesAsync);
        InicializarCs2();
        btnJogoNvLer.Click += (_, _) => { if (_nvJogo != null) NvLerAsync(_nvJogo); };
        btnJogoNvAplicar.Click += (_, _) => { if (_nvJogo != null) NvAcaoAsync(_nvJogo, true); };
        btnJogoNvRestaurar.Click += (_, _) => { if (_nvJogo != null) NvAcaoAsync(_nvJogo, false); };
    }

    private void AbrirJogo(string id)
    {
        InicializarJogo();
        // All tags are cleared so that only the chosen game's button is marked active.
        foreach (var b in new[] { btnJogoCs2, btnJogoGta5, btnJogoBf, btnJogoCod, btnJogoAion2 })
            b.Tag = null;
        // Any id other than cs2, gta5, bf or aion2 selects the Cod button.
        var botao = id == "cs2" ? btnJogoCs2 : id == "gta5" ? btnJogoGta5 : id == "bf" ? btnJogoBf
            : id == "aion2" ? btnJogoAion2 : btnJogoCod;
        botao.Tag = "ativo";
        _jogoAtual = id;
        _jogoOpcId = "";
        txtJogoResultado.Text = "";
        txtCs2Resultado.Text = "";
        // Dropping the CS2 diagnosis makes the preview and apply steps return early until a new
        // analysis sets it.
        if (id == "cs2") _cs2Diag = null;
        txtJogoComandoResultado.Text = "";
        txtJogoNvResultado.Text = "";
        // The GPU timer is paused while the game page covers the Turbo section.
        _gpuTimer.Stop();
        svOtimModos.Visibility = Visibility.Collapsed;
        pgJogo.Visibility = Visibility.Visible;
        pgJogo.ScrollToTop();
        Navegou?.Invoke();
        AtualizarJogoDetalhe();
        // If the id is not in the detected games yet, the list is refreshed in the background.
        if (!_jogos.ContainsKey(id)) _ = AtualizarJogosAsync(true);
    }

    public void FecharJogo()
    {
        // Returns early when no game page is open, so Navegou is not raised again.
        if (pgJogo.Visibility != Visibility.Visible) return;
        _jogoAtual = "";
        pgJogo.Visibility = Visibility.Collapsed;
        svOtimModos.Visibility = Visibility.Visible;
        foreach (var b in new[] { btnJogoCs2, btnJogoGta5, btnJogoBf, btnJogoCod, btnJogoAion2 })
            b.Tag = null;
        // O timer de GPU só roda enquanto o Turbo está visível.
        if (_secao == "Turbo" && pnlTurboAtivo.Visibility == Visibility.Visible && OtimizacaoService.TemNvidiaSmi)
            _gpuTimer.Start();
        Navegou?.Invoke();
    }

}
