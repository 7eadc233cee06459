/*
 * Shows the machine's drives in a list kept sorted by letter, and fills a detail pane for the
 * selected drive with its usage ring, health, type and a note on the right kind of maintenance.
 * Analysis and optimisation run through ElevacaoService, and optimisation also needs an active PRO
 * licence. A second panel lists the programs ProgramasDoDiscoService finds on the selected drive
 * and lets each removable one be uninstalled; a successful removal reloads both lists. The two
 * listing calls run on Task.Run, and their results are applied on the UI thread after the await.
 * The flags _carregando, _ocupado and _progCarregando keep refreshes, disk actions and program
 * loads from overlapping, and every selection change flows through AtualizarDetalhe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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

public partial class ArmazenamentoView : UserControl
{
    /// <summary>
    /// True while an analysis or optimisation is running. AcaoAsync refuses to start a second one
    /// while it is set, and DefinirOcupado uses it to disable the action buttons.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Guards AtualizarAsync against re-entry. A refresh requested while one is running is dropped,
    /// not queued, unlike the program list, which remembers a pending letter.
    /// </summary>
    private bool _carregando;
    /// <summary>
    /// Re-reads the local licence on every access, so buttons and banners follow a licence change
    /// the next time they are evaluated.
    /// </summary>
    private static bool EhPro => LicencaService.GetLicencaLocal() is { Ativa: true };

    public ArmazenamentoView()
    {
        InitializeComponent();

        // Lista sempre em ordem de letra — assim o disco selecionado não "pula"
        var ordenacao = CollectionViewSource.GetDefaultView(_discos);
        // The ListBox is bound to the sorted view rather than to _discos itself, so rows added at
        // the end of the collection still appear in letter order.
        ordenacao.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(DiscoLinha.Letra), System.ComponentModel.ListSortDirection.Ascending));
        lbDiscos.ItemsSource = ordenacao;

        // Every handler discards the returned Task, so these run fire-and-forget; each method
        // catches its own errors for the parts that report them.
        btnArmazenamentoAtualizar.Click += (_, _) => _ = AtualizarAsync(forcar: true);
        lbDiscos.SelectionChanged += (_, _) => AtualizarDetalhe();
        btnDiscoAnalisar.Click += (_, _) => _ = AcaoAsync(otimizar: false);
        btnDiscoOtimizar.Click += (_, _) => _ = AcaoAsync(otimizar: true);

        btnDiscoProAssinar.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is MainWindow m) m.Navegar("Conta");
        };

        // Remover programa que mora neste disco — o programa fica na lista ao lado
        lbProgDisco.ItemsSource = _progDisco;
        // If no disk is selected, _discoSel is empty and CarregarProgramasAsync just clears the
        // panel.
        btnProgDiscoAtualizar.Click += (_, _) => _ = CarregarProgramasAsync(_discoSel, forcar: true);
    }

    /// <summary>
    /// Non-forced refresh, the same path used after an optimisation finishes.
    /// </summary>
    public Task LoadDataAsync() => AtualizarAsync();

    /// <summary>
    /// FindResource throws when the key is missing, so every corRecurso passed to Resultado must
    /// exist as a resource.
    /// </summary>
    private Brush PincelRecurso(string chave) => (Brush)FindResource(chave);
    private static Brush Cor(string hex) => UiUtil.Cor(hex);

    /// <summary>
    /// Null when nothing is selected or the list is empty.
    /// </summary>
    private DiscoLinha? Selecionado => lbDiscos.SelectedItem as DiscoLinha;

    private void Resultado(string texto, string corRecurso)
    {
        txtDiscoDetResultado.Text = texto;
        txtDiscoDetResultado.Foreground = PincelRecurso(corRecurso);
    }

    // Verde → amarelo → vermelho conforme o disco enche
    private static string CorUso(int pct)
    {
        if (pct >= 90) return "#FF6B70";
        if (pct >= 75) return "#F5C04A";
        return "#5FD37A";
    }

    // ----- Lista de discos ---------------------------------------------
    private readonly ObservableCollection<DiscoLinha> _discos = new();
    /// <summary>
    /// Letter whose detail is currently shown, or "" when none. AtualizarDetalhe compares against
    /// it to detect a change of disk.
    /// </summary>
    private string _discoSel = "";

    /// <summary>
    /// Rebuilds the list in place: an existing row with the same Letra is updated rather than
    /// replaced, so the ListBox keeps its selection across refreshes.
    /// </summary>
    private async Task AtualizarAsync(bool forcar = false)
    {
        if (_carregando) return;
        _carregando = true;
        try
        {
            // forcar is passed straight through to ArmazenamentoService.Listar. Only the button
            // refresh and the post-uninstall refresh pass true.
            var discos = await Task.Run(() => ArmazenamentoService.Listar(forcar));
            var letras = new HashSet<string>();
            double totalLivre = 0, totalTamanho = 0;

            foreach (var d in discos)
            {
                letras.Add(d.Letra);
                // Letra is the matching key between refreshes; a drive whose letter changes is
                // treated as a removal plus a new row.
                var linha = _discos.FirstOrDefault(x => x.Letra == d.Letra);
                var novo = linha is null;
                linha ??= new DiscoLinha { Letra = d.Letra };

                var pct = d.PercentUsado;
                var cor = CorUso(pct);
                bool ssd = d.Tipo == "SSD";

                linha.LetraSo = d.LetraSo;
                linha.Rotulo = d.Rotulo;
                linha.Tipo = d.Tipo;
                linha.TipoCor = ssd ? "#7DD3F0" : d.Tipo == "HD" ? "#C4B5FD" : "#8B929B";
                linha.Glifo = "\uEDA2";              // HardDrive
                linha.Cor = cor;
                linha.PctNum = pct;
                linha.PctTexto = pct + "%";
                linha.LinhaInfo = d.Sistema + "  ·  " + ArmazenamentoService.FormatarBytes(d.TotalBytes)
                                + (string.IsNullOrEmpty(d.Modelo) ? "" : "  ·  " + d.Modelo);
                linha.LivreTexto = ArmazenamentoService.FormatarBytes(d.LivreBytes) + " livres";
                linha.UsadoTexto = ArmazenamentoService.FormatarBytes(d.UsadoBytes);
                linha.Titulo = "Disco " + d.Letra + "  " + d.Rotulo;
                linha.Modelo = string.IsNullOrEmpty(d.Modelo) ? "Modelo não informado" : d.Modelo;
                linha.Sistema = d.Sistema;
                linha.Saude = d.Saude == "Healthy" ? "Saudável" : (string.IsNullOrEmpty(d.Saude) ? "—" : d.Saude);
                linha.SaudeCor = d.Saude == "Healthy" ? "#5FD37A" : "#F5C04A";
                // The bar is 138 units wide at 100%, so for example pct 50 gives 69.0 and pct 83
                // gives 114.5.
                linha.BarraLargura = Math.Round(138 * pct / 100.0, 1);
                linha.Otimizavel = d.Otimizavel;
                linha.EhSsd = ssd;

                if (ssd)
                {
                    linha.Nota = "Este é um SSD. Em SSD NÃO se desfragmenta — isso só gasta a vida útil da memória sem acelerar nada. O que ajuda é o TRIM, que avisa ao disco quais blocos estão livres e mantém a velocidade de gravação. O botão abaixo faz o TRIM.";
                    linha.OtimTit = " OTIMIZAR (TRIM)";
                    linha.OtimBotao = "OTIMIZAR (TRIM)";
                }
                else if (d.Tipo == "HD")
                {
                    linha.Nota = "Este é um disco mecânico (HD). Com o uso, os arquivos vão ficando picados e espalhados pelo disco (fragmentados), e ler cada um exige mais movimento da agulha, deixando tudo mais lento. Desfragmentar junta os pedaços de cada arquivo, deixando a abertura de programas e arquivos mais rápida. Vale fazer de tempos em tempos.";
                    linha.OtimTit = " DESFRAGMENTAR";
                    linha.OtimBotao = "DESFRAGMENTAR";
                }
                else
                {
                    linha.Nota = "Ao otimizar, o Windows aplica a operação certa para o tipo do disco: desfragmenta se for HD (junta os arquivos picados) ou faz TRIM se for SSD (mantém a velocidade de gravação).";
                    linha.OtimTit = " DESFRAGMENTAR / OTIMIZAR";
                    linha.OtimBotao = "OTIMIZAR";
                }

                // Called once after every field is set, before a new row enters the collection.
                linha.Notificar();
                if (novo)
                {
                    _discos.Add(linha);
                }

                totalLivre += d.LivreBytes;
                totalTamanho += d.TotalBytes;
            }

            // Tira do quadro os discos que foram removidos (ex.: pendrive retirado)
            for (int i = _discos.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift the indices still to be checked.
                if (!letras.Contains(_discos[i].Letra)) _discos.RemoveAt(i);
            }

            txtDiscoRodape.Text = $"{discos.Count} DISCO(S)  //  {ArmazenamentoService.FormatarBytes(totalLivre)} LIVRES DE {ArmazenamentoService.FormatarBytes(totalTamanho)}  //  {DateTime.Now:HH:mm:ss}";

            // Items reflects the sorted view, so index 0 is the lowest drive letter. The first
            // load, or the loss of the selected drive, therefore falls back to it.
            if (lbDiscos.SelectedItem is null && lbDiscos.Items.Count > 0) lbDiscos.SelectedIndex = 0;
            // Runs even when the selection did not change, so the detail pane picks up the row's
            // new values.
            AtualizarDetalhe();
        }
        catch (Exception ex)
        {
            // On failure the list keeps whatever rows it had; only the footer reports the error.
            txtDiscoRodape.Text = "Erro ao ler os discos: " + ex.Message;
        }
        finally { _carregando = false; }
    }

    /// <summary>
    /// Analisar needs an optimisable, idle disk; Otimizar also needs PRO. AtualizarProBanner then
    /// shows or hides the upsell and may disable Otimizar again.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {
        _ocupado = ocupado;
        var pode = Selecionado?.Otimizavel ?? false;
        btnDiscoAnalisar.IsEnabled = pode && !ocupado;
        btnDiscoOtimizar.IsEnabled = pode && !ocupado && EhPro;
        AtualizarProBanner();
    }

    private void AtualizarProBanner()
    {
        if ((Selecionado?.Otimizavel ?? false) && !EhPro)
        {
            bdDiscoPro.Visibility = Visibility.Visible;
            btnDiscoOtimizar.IsEnabled = false;
            // ?? binds tighter than ?:, so a missing selection counts as not SSD and reads
            // "desfragmentação".
            var tipo = Selecionado?.EhSsd ?? false ? "TRIM" : "desfragmentação";
            txtDiscoProMsg.Text = "A " + tipo + " é um recurso exclusivo para assinantes PRO. Analise gratuitamente e veja se o seu disco precisa de otimização.";
        }
        else
        {
            bdDiscoPro.Visibility = Visibility.Collapsed;
        }
    }

    // Preenche a área da direita com os dados do disco selecionado
    private void AtualizarDetalhe()
    {
        // An empty selection hides the detail pane, resets _discoSel and clears the program list,
        // so a later click on any disk counts as a change.
        var l = Selecionado;
        if (l is null)
        {
            pnlDiscoVazio.Visibility = Visibility.Visible;
            svDiscoDetalhe.Visibility = Visibility.Collapsed;
            _discoSel = "";
            LimparProgramas("Selecione um disco acima");
            return;
        }

        // Mudou de disco: a análise antiga deixa de valer e a lista de programas
        // volta a ler o disco novo
        if (l.Letra != _discoSel)
        {
            _discoSel = l.Letra;
            txtDiscoDetResultado.Text = "";
            bdDiscoFrag.Visibility = Visibility.Collapsed;
            // Fire-and-forget; CarregarProgramasAsync queues the letter itself if a load is
            // already in progress.
            _ = CarregarProgramasAsync(l.Letra);
        }
        pnlDiscoVazio.Visibility = Visibility.Collapsed;
        svDiscoDetalhe.Visibility = Visibility.Visible;

        var pct = l.PctNum;
        txtDiscoDetPct.Text = pct + "%";
        elDiscoAnel.Stroke = Cor(l.Cor);
        // An unparsable colour string is ignored, leaving the glow at its previous colour while
        // the stroke above still changes.
        try { fxDiscoAnel.Color = (Color)ColorConverter.ConvertFromString(l.Cor); } catch { }
        // WPF dash lengths are measured in multiples of StrokeThickness, along the stroke's centre
        // line: the 46 px ring with a 4 px stroke is (46 − 4) / 4 = 10.5 strokes across. At 50% the dash
        // is 16.493. The 1000 gap keeps the pattern from repeating around the ring. The -90°
        // rotation in the XAML starts the ring at the top.
        double circ = Math.PI * 10.5;
        // At 100% the dash is about 32.987, a full ring; at 0% it is 0 and nothing is drawn.
        elDiscoAnel.StrokeDashArray = new DoubleCollection { Math.Round(circ * pct / 100.0, 3), 1000 };

        txtDiscoDetTitulo.Text = l.Titulo;
        txtDiscoDetModelo.Text = l.Modelo;
        txtDiscoDetUsado.Text = l.UsadoTexto;
        txtDiscoDetLivre.Text = l.LivreTexto.Replace(" livres", "");
        txtDiscoDetTipo.Text = l.Tipo + "  ·  " + l.Sistema;
        txtDiscoDetSaude.Text = l.Saude;
        txtDiscoDetSaude.Foreground = Cor(l.SaudeCor);

        runDiscoOtimTit.Text = l.OtimTit;
        btnDiscoOtimizar.Content = l.OtimBotao;
        txtDiscoDetNota.Text = l.Nota;

        // Re-applies button and banner state for the newly shown disk, keeping the current busy
        // flag.
        DefinirOcupado(_ocupado);

        // Runs after DefinirOcupado so that removable disks end with both buttons off whatever the
        // licence says.
        if (!l.Otimizavel)
        {
            btnDiscoAnalisar.IsEnabled = false;
            btnDiscoOtimizar.IsEnabled = false;
            txtDiscoDetAdmin.Text = "Este disco (removível/USB) não é desfragmentado.";
        }
        else
        {
            txtDiscoDetAdmin.Text = ElevacaoService.EhAdmin()
                ? "Analise antes para ver se vale a pena otimizar."
                : "Analisar e otimizar pedem permissão de administrador (UAC).";
        }
    }

    // ----- Analisar / otimizar -----------------------------------------
    private async Task AcaoAsync(bool otimizar)
    {
        var l = Selecionado;
        // Checked again here because the buttons are only one gate; a busy or non-optimisable disk
        // never reaches the elevated call.
        if (l is null || !l.Otimizavel || _ocupado) return;
        // LetraSo, not Letra, is what the elevated commands receive.
        var letra = l.LetraSo;

        // Non-PRO users are sent to the account page instead of being shown an error.
        if (otimizar && !EhPro)
        {
            if (Window.GetWindow(this) is MainWindow m) m.Navegar("Conta");
            return;
        }

        if (otimizar)
        {
            var tipo = l.EhSsd ? "TRIM" : "desfragmentação";
            var conf = MessageBox.Show(
                $"Iniciar a {tipo} do disco {l.Letra}?\r\n\r\n" +
                "Pode levar de alguns minutos a mais de uma hora em discos grandes ou muito cheios. " +
                "Você pode continuar usando o computador, mas ele fica um pouco mais lento durante o processo.",
                "Otimizar disco", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only optimisation asks for confirmation; analysis starts straight away.
            if (conf != MessageBoxResult.Yes) return;
        }

        DefinirOcupado(true);
        // A fresh GUID per run gives each optimisation its own progress file in the temp folder,
        // which is deleted in the finally below.
        var arqProgresso = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "zt_disco_" + Guid.NewGuid().ToString("N") + ".txt");
        DispatcherTimer? timer = null;
        if (otimizar)
        {
            pnlDiscoBotoes.Visibility = Visibility.Collapsed;
            pnlDiscoProgresso.Visibility = Visibility.Visible;
            pbDiscoProg.Value = 0;
            txtDiscoProgPct.Text = "0%";
            txtDiscoProgFase.Text = "Iniciando...";
            txtDiscoDetResultado.Text = "";

            // Polls the progress file every 500 ms on the UI thread. Ticks where LerProgresso
            // returns null leave the last shown values in place.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) =>
            {
                var estado = ArmazenamentoService.LerProgresso(arqProgresso);
                if (estado is null) return;
                var (pct, fase) = estado.Value;
                // The bar is clamped to 0–100, but the percent label shows the raw value.
                pbDiscoProg.Value = Math.Max(0, Math.Min(100, pct));
                txtDiscoProgPct.Text = pct + "%";
                if (fase.Length > 0)
                {
                    txtDiscoProgFase.Text = fase + "...";
                }
            };
            timer.Start();
        }
        else
        {
            Resultado("Analisando o disco...", "TextSecondaryBrush");
        }

        ElevacaoService.Resposta r;
        try
        {
            r = otimizar
                ? await ElevacaoService.ExecutarAsync("disco-otimizar", new { Letra = letra, ProgressoArquivo = arqProgresso })
                : await ElevacaoService.ExecutarAsync("disco-analise", new { Letra = letra });
        }
        catch (Exception ex)
        {
            // Turning an exception into a failed Resposta means the busy state and panels below
            // are restored on every path.
            r = new ElevacaoService.Resposta { Ok = false, Erro = ex.Message };
        }
        finally
        {
            timer?.Stop();
            try { System.IO.File.Delete(arqProgresso); } catch { }
        }
        // Optimisation results are not dropped when the selection changes, unlike analysis, so a
        // finished run always reports.
        DefinirOcupado(false);
        pnlDiscoProgresso.Visibility = Visibility.Collapsed;
        pnlDiscoBotoes.Visibility = Visibility.Visible;

        // Another disk was selected during the analysis: its result would land in that disk's
        // detail pane, so it is dropped.
        if (!otimizar && Selecionado?.Letra != l.Letra) return;

        if (!r.Ok)
        {
            Resultado("Não foi possível: " + r.Erro, "DangerBrush");
            return;
        }

        if (!otimizar)
        {
            // Dados is converted to the analysis shape; a missing payload or Ok == false ends with
            // the warning message instead of the fragmentation box.
            var analise = r.Dados?.ToObject<ArmazenamentoService.ResultadoAnalise>();
            if (analise is null || !analise.Ok) { Resultado(analise?.Erro ?? "Não foi possível analisar.", "WarningBrush"); return; }

            bdDiscoFrag.Visibility = Visibility.Visible;
            bool precisa = false;
            if (analise.Ssd)
            {
                txtDiscoFrag.Text = "SSD"; txtDiscoFrag.Foreground = Cor("#7DD3F0");
                txtDiscoFragDica.Text = "SSD não fragmenta como HD. Use OTIMIZAR (TRIM) para manter a velocidade.";
                precisa = true;
            }
            else if (analise.Percent >= 0)
            {
                txtDiscoFrag.Text = analise.Percent + "%";
                // The colour switches at 10%, while the hint text and the upsell follow Recomenda;
                // for example 12% with Recomenda true gives the warning colour and the "vale
                // desfragmentar" hint.
                txtDiscoFrag.Foreground = Cor(analise.Percent >= 10 ? "#F5C04A" : "#5FD37A");
                txtDiscoFragDica.Text = analise.Recomenda ? "Acima de 10%: vale desfragmentar para ganhar velocidade." : "Baixa: não precisa desfragmentar agora.";
                precisa = analise.Recomenda;
            }
            else
            {
                txtDiscoFrag.Text = "—"; txtDiscoFrag.Foreground = Cor("#E6E8EB");
                txtDiscoFragDica.Text = "Não foi possível medir a fragmentação.";
            }
            Resultado("Análise concluída.", "SuccessBrush");
            // Free: análise OK e disco precisa de manutenção → puxa para o PRO
            if (precisa && !EhPro)
            {
                var tipo = Selecionado?.EhSsd ?? false ? "TRIM" : "desfragmentação";
                txtDiscoProMsg.Text = "Este disco precisa de " + tipo + "! Assine o plano PRO para otimizar seus discos e manter o PC rápido.";
            }
        }
        else
        {
            var otimizacao = r.Dados?.ToObject<ArmazenamentoService.ResultadoOtimizacao>();
            if (otimizacao is null || !otimizacao.Ok) { Resultado("Não foi possível: " + (otimizacao?.Erro ?? "erro desconhecido."), "DangerBrush"); return; }
            Resultado(otimizacao.Mensagem, "SuccessBrush");
            // Non-forced refresh so the drive's free space and bar reflect the optimisation.
            await AtualizarAsync();
        }
    }

    /* ========= Programa que mora neste disco ==========================
     * Lista ao lado do detalhe o que está instalado no disco selecionado e
     * permite desinstalar cada programa que não esteja protegido.
     */
    private readonly ObservableCollection<ProgramasDoDiscoService.ItemDisco> _progDisco = new();
    /// <summary>
    /// Letter whose programs are currently listed, or "" after clearing or while a load is under
    /// way.
    /// </summary>
    private string _progLetra = "";
    /// <summary>
    /// True while a program load runs; further requests are parked in _progPendente instead of
    /// starting a parallel load.
    /// </summary>
    private bool _progCarregando;
    /// <summary>
    /// Single slot for the latest request made during a load; a newer click overwrites an older
    /// one, so only the last letter is loaded afterwards.
    /// </summary>
    private string _progPendente = "";

    private void LimparProgramas(string recado)
    {
        _progDisco.Clear();
        _progLetra = "";
        runProgDiscoTit.Text = " PROGRAMAS NESTE DISCO";
        txtProgDiscoInfo.Text = "Clique em um disco para ver o que está instalado nele.";
        txtProgDiscoVazio.Text = recado;
        pnlProgDiscoVazio.Visibility = Visibility.Visible;
    }

    private async Task CarregarProgramasAsync(string letra, bool forcar = false)
    {
        // An empty letter means no disk is selected, so the panel is reset instead of queried.
        if (letra.Length == 0) { LimparProgramas("Selecione um disco acima"); return; }
        // Skips reloading the disk already shown unless forcar is set, which the refresh button,
        // the pending reload and uninstalls use.
        if (!forcar && _progLetra == letra) return;

        if (_progCarregando)
        {
            // Clicou em outro disco enquanto lia — refaz ao terminar, sem carregar
            // a lista duas vezes em paralelo
            _progPendente = letra;
            return;
        }
        _progCarregando = true;
        try
        {
            // lê os programas fora da tela, e descarta o resultado se o
            // usuário já tiver mudado de disco enquanto isso
            runProgDiscoTit.Text = " PROGRAMAS EM " + letra;
            txtProgDiscoInfo.Text = "Lendo os programas instalados...";
            _progDisco.Clear();
            // The panel no longer lists the previous disk, so going back to it reads it again.
            _progLetra = "";
            txtProgDiscoVazio.Text = "Lendo os programas instalados...";
            pnlProgDiscoVazio.Visibility = Visibility.Visible;

            var r = await Task.Run(() => ProgramasDoDiscoService.Listar(letra));
            // Returning here still runs the finally, so a queued letter is loaded next. For
            // example, a click on D: while C: loads parks "D:", the C: result is dropped here, and
            // the finally loads D:.
            if (Selecionado?.Letra != letra) return;

            foreach (var it in r.Itens) _progDisco.Add(it);
            _progLetra = letra;

            var protegidos = r.Itens.Count(i => i.Protegido);
            // TotalMB is shown in GB with one decimal, e.g. 2560 MB becomes "2.5 GB"; a total of 0
            // hides that part.
            var gb = r.TotalMB / 1024.0;
            var info = $"{r.Itens.Count} programa(s)" + (r.TotalMB > 0 ? $"  ·  {gb:0.0} GB ocupados" : "");
            if (protegidos > 0) info += $"  ·  {protegidos} protegido(s) contra remoção";
            if (r.SemPasta > 0) info += $"  ·  {r.SemPasta} sem pasta registrada (veja na aba Programas)";
            txtProgDiscoInfo.Text = info;

            pnlProgDiscoVazio.Visibility = r.Itens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Set even when the panel is collapsed, so the text is already correct if the list
            // later empties.
            txtProgDiscoVazio.Text = "Nenhum programa instalado em " + letra + ".";
        }
        catch (Exception ex)
        {
            txtProgDiscoInfo.Text = "Não consegui ler os programas: " + ex.Message;
            pnlProgDiscoVazio.Visibility = Visibility.Visible;
            txtProgDiscoVazio.Text = "Erro ao ler os programas deste disco.";
        }
        finally
        {
            _progCarregando = false;
            if (_progPendente.Length > 0)
            {
                var prox = _progPendente;
                _progPendente = "";
                // Forced, because _progLetra may already equal the queued letter. Awaiting it
                // chains loads one after another instead of in parallel.
                await CarregarProgramasAsync(prox, forcar: true);
            }
        }
    }

    /// <summary>
    /// The clicked button's DataContext must be a program row; any other sender is ignored.
    /// </summary>
    private async void BtnProgDiscoRemover_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProgramasDoDiscoService.ItemDisco it } btn) return;

        // Protected programs only get an explanation built from their protection type and reason;
        // no uninstall is attempted.
        if (!it.PodeRemover)
        {
            MessageBox.Show($"\"{it.Nome}\" está protegido ({it.TipoProtecao}).\r\n\r\n{it.Motivo}",
                "Programa protegido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Silent uninstallers get a warning that they cannot be interrupted; others are told a
        // window will open.
        var detalhe = it.Silencioso
            ? "Este programa remove a si mesmo sem abrir janela nenhuma. Pode levar alguns minutos e não dá para cancelar no meio."
            : "Vai abrir o desinstalador oficial do programa — o mesmo que o Windows usa. É só seguir as etapas na janela dele.";
        if (MessageBox.Show(
                $"Desinstalar \"{it.Nome}\"?\r\n\r\n" +
                (it.Local.Length > 0 ? $"Pasta: {it.Local}\r\n\r\n" : "") +
                detalhe,
                "Desinstalar programa", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Disabling the button keeps a second click from starting another uninstall of the same
        // program while this one runs.
        btn.IsEnabled = false;
        try
        {
            // The second argument is true for every Escopo other than "Usuario".
            await ProgramasService.DesinstalarAsync(
                it.Comando, it.Escopo != "Usuario", 1800);
            // Both reloads are forced: the program panel to drop the removed entry, the disk list
            // to show the freed space.
            await CarregarProgramasAsync(_discoSel, forcar: true);
            await AtualizarAsync(forcar: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível desinstalar: " + ex.Message,
                "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enabled even after a failure so the user can try again.
            btn.IsEnabled = true;
        }
    }
}
