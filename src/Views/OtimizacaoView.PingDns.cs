/*
 * Runs the network tab of the optimization view. It measures ping stability to a chosen host and
 * draws a live graph, benchmarks DNS servers, and can switch the adapter's DNS or restore it. It
 * also loads the network tweak rows and paints the one-click optimization bar. Ping work returns
 * early while _redeOcupada is set, and DNS actions do the same while _dnsOcupado is set. DNS
 * actions call AtualizarAdaptador before reading _redeAdaptador. MostrarDns builds _dnsLinhas,
 * UsarDnsAsync updates those rows in place, and RestaurarDnsAsync clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

public partial class OtimizacaoView : UserControl
{
    /// <summary>
    /// Resolves the host on a worker thread, then sends 60 pings one at a time and refreshes
    /// average, jitter, loss and the graph after each one. Each iteration is padded to 250 ms, so
    /// 60 fast replies take about 15 s; a ping that waits out its 1000 ms timeout makes its
    /// iteration longer with no padding.
    /// </summary>
    async Task EstabilidadeAsync()
    {
        if (_redeOcupada) return;
        var destino = tbRedeDestino.Text.Trim();
        if (destino.Length == 0) { Texto(txtRedeStatus, "Digite o IP ou o endereço do servidor.", "WarningBrush"); return; }

        RedeOcupada(true, "Medindo a estabilidade até " + destino + " (60 pings em 15 segundos)...");
        bdRedeGrafico.Visibility = Visibility.Visible;
        plRedePing.Points.Clear();
        try
        {
            // Failures such as an unresolvable host end the test with a red message, and the outer
            // finally releases the busy state either way.
            try
            {
                IPAddress ip = await Task.Run(() => RedeOtimizacaoService.Resolver(destino));

                var tempos = new List<double>();
                int perdidos = 0;
                var amostras = new List<double>();
                const int total = 60;
                for (int i = 0; i < total; i++)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    long ms = await Task.Run(() => RedeOtimizacaoService.PingUma(ip, 1000));
                    // A negative time counts as lost. It still goes into amostras so the graph
                    // shows it, but stays out of tempos, so average, jitter, min and max only use
                    // replies.
                    if (ms < 0) perdidos++; else tempos.Add(ms);
                    amostras.Add(ms);
                    DesenharPing(amostras, total);

                    double media = tempos.Count > 0 ? tempos.Average() : -1;
                    double jit = Jitter(tempos);
                    // Loss is over pings sent so far, so 1 lost after 10 shows 10%; the final
                    // figure divides by all 60.
                    double perda = 100.0 * perdidos / (i + 1);
                    txtRedePing.Text = Ms(media);
                    txtRedePing.Foreground = Cor(CorMs(media));
                    txtRedeJitter.Text = tempos.Count >= 2 ? Ms(jit) : "--";
                    // Jitter up to 5 ms is green and up to 15 ms yellow; loss of 0 is green and
                    // below 2% yellow, otherwise red.
                    txtRedeJitter.Foreground = Cor(jit <= 5 ? "#5FD37A" : jit <= 15 ? Amarelo : Vermelho);
                    txtRedePerda.Text = perda.ToString("0.#") + "%";
                    txtRedePerda.Foreground = Cor(perda <= 0 ? "#5FD37A" : perda < 2 ? Amarelo : Vermelho);
                    txtRedeGraficoInfo.Text = tempos.Count > 0 ? "MÍN " + tempos.Min().ToString("0") + " ms  ·  MÁX " + tempos.Max().ToString("0") + " ms  ·  " + (i + 1) + "/" + total : (i + 1) + "/" + total;

                    // Subtracts the time the ping and the UI update took, e.g. 40 ms spent leaves
                    // a 210 ms wait.
                    int resto = 250 - (int)sw.ElapsedMilliseconds;
                    if (resto > 0) await Task.Delay(resto);
                }

                double mediaFinal = tempos.Count > 0 ? tempos.Average() : -1;
                double jitterFinal = Jitter(tempos);
                double perdaFinal = 100.0 * perdidos / total;
                // Checks run in order: no reply at all, loss of 2% or more, jitter above 15,
                // jitter above 5, else stable. For example, 1 lost out of 60 is 1.67% and passes
                // the loss check.
                string veredito = mediaFinal < 0 ? "o destino não respondeu a nenhum ping." :
                    perdaFinal >= 2 ? "há perda de pacotes — no jogo isso vira teleporte e tiro que não registra." :
                    jitterFinal > 15 ? "o ping oscila bastante (jitter alto) — no jogo isso vira travadas e delay irregular." :
                    jitterFinal > 5 ? "conexão razoável, com pequenas oscilações." : "conexão estável, ótima para jogar.";
                // The first three verdicts use the warning brush and the other two use the success
                // brush.
                Texto(txtRedeStatus, "Resultado: média " + Ms(mediaFinal) + ", jitter " + Ms(jitterFinal) + ", perda " + perdaFinal.ToString("0.#") + "% — " + veredito,
                    mediaFinal < 0 || perdaFinal >= 2 || jitterFinal > 15 ? "WarningBrush" : "SuccessBrush");
            }
            catch (Exception ex) { Texto(txtRedeStatus, "Não foi possível testar: " + ex.Message, "DangerBrush"); }
        }
        finally { RedeOcupada(false); }
    }

    /// <summary>
    /// Rebuilds the whole polyline from every sample so far. x spreads the samples over all total
    /// slots, so the line grows from left to right. Nothing is drawn while the canvas has no
    /// measured size.
    /// </summary>
    void DesenharPing(List<double> amostras, int total)
    {
        double w = cvRedePing.ActualWidth, h = cvRedePing.ActualHeight;
        if (w <= 0 || h <= 0) return;
        var validos = amostras.Where(a => a >= 0).ToList();
        // The scale is 1.25 times the highest reply, with a floor of 20 ms, e.g. max 80 gives 100.
        // Lost samples are plotted at the scale value, so they hit the top edge.
        double escala = Math.Max(20, validos.Count > 0 ? validos.Max() * 1.25 : 20);
        var pts = new System.Windows.Media.PointCollection();
        for (int i = 0; i < amostras.Count; i++)
        {
            double x = total <= 1 ? 0 : i * w / (total - 1);
            double v = amostras[i] < 0 ? escala : amostras[i];
            // WPF y grows downward, so values are inverted and kept 2 px inside each edge: 50 ms
            // on scale 100 with h=100 gives 100 - 48 - 2 = 50.
            double y = h - Math.Min(1.0, v / escala) * (h - 4) - 2;
            pts.Add(new System.Windows.Point(x, y));
        }
        plRedePing.Points = pts;
    }

    /// <summary>
    /// Copies the adapter into a local before Task.Run so the worker uses that snapshot. The
    /// finally re-enables only the test button; MostrarDns decides whether the "use fastest" button
    /// comes back, and after an error it stays disabled.
    /// </summary>
    async Task TestarDnsAsync()
    {
        if (_dnsOcupado) return;
        _dnsOcupado = true;
        btnRedeDnsTestar.IsEnabled = false; btnRedeDnsMelhor.IsEnabled = false;
        Texto(txtRedeDnsResultado, "Testando os servidores DNS (10 consultas em cada)...", "TextSecondaryBrush");
        try
        {
            AtualizarAdaptador();
            var adp = _redeAdaptador;
            var res = await Task.Run(() => RedeOtimizacaoService.TestarDns(adp));
            MostrarDns(res);
        }
        catch (Exception ex) { Texto(txtRedeDnsResultado, "Erro no teste: " + ex.Message, "DangerBrush"); }
        finally { _dnsOcupado = false; btnRedeDnsTestar.IsEnabled = true; }
    }

    /// <summary>
    /// Sorts results by average with failures (negative Media) last. The first one that answered is
    /// the fastest. The largest average sets the 150 px bar scale.
    /// </summary>
    void MostrarDns(List<RedeOtimizacaoService.DnsResultado> res)
    {
        var atuais = _redeAdaptador?.Dns ?? new List<string>();
        // DefaultIfEmpty avoids Max on an empty set, and the floor of 1 avoids dividing by zero.
        double max = Math.Max(1, res.Where(r => r.Media >= 0).Select(r => r.Media).DefaultIfEmpty(1).Max());
        var ordem = res.OrderBy(r => r.Media < 0 ? double.MaxValue : r.Media).ToList();
        var melhor = ordem.FirstOrDefault(r => r.Media >= 0);
        _dnsLinhas = ordem.Select(r =>
        {
            // Only the adapter's first DNS address is compared, against each result's primary.
            bool emUso = atuais.Count > 0 && atuais[0] == r.Primario;
            // Bars have a 2 px minimum, e.g. average 10 with max 40 gives 37.5. A row can only be
            // applied if it answered, is not in use and is not the "atual" entry.
            var lin = new DnsLinha
            {
                Id = r.Id, Nome = r.Nome, Servidores = r.Servidores, Primario = r.Primario, Secundario = r.Secundario, Media = r.Media,
                MsTexto = r.Media < 0 ? "FALHOU" : Ms(r.Media),
                MsCor = r.Media < 0 ? Vermelho : r.Media <= 25 ? "#5FD37A" : r.Media <= 60 ? Amarelo : Vermelho,
                Barra = r.Media >= 0 ? Math.Max(2, Math.Round(150 * r.Media / max, 1)) : 0,
                EmUsoVis = emUso ? Visibility.Visible : Visibility.Collapsed,
                PodeUsar = r.Media >= 0 && !emUso && r.Id != "atual"
            };
            // Reference comparison works because melhor comes from the same ordem list. Other rows
            // that answered but had failures get a yellow count badge.
            if (r == melhor)
            {
                lin.SeloTexto = "MAIS RÁPIDO"; lin.SeloCor = "#5FD37A"; lin.SeloFundo = VerdeFundo; lin.SeloVis = Visibility.Visible;
                lin.Borda = "#665FD37A";
            }
            else if (r.Falhas > 0 && r.Media >= 0) { lin.SeloTexto = r.Falhas + " FALHA(S)"; lin.SeloCor = Amarelo; lin.SeloFundo = "#2A2210"; lin.SeloVis = Visibility.Visible; }
            return lin;
        }).ToList();
        icRedeDns.ItemsSource = _dnsLinhas;

        var atualRes = ordem.FirstOrDefault(r => atuais.Count > 0 && r.Primario == atuais[0]);
        // Enabled only when the fastest row can be applied, so it stays off if the fastest is
        // already in use.
        btnRedeDnsMelhor.IsEnabled = melhor != null && _dnsLinhas.Any(d => d.PodeUsar && d.Id == melhor.Id);
        if (melhor == null) { Texto(txtRedeDnsResultado, "Nenhum DNS respondeu. Verifique a conexão.", "DangerBrush"); return; }
        if (atualRes != null && atualRes.Id == melhor.Id)
        {
            Texto(txtRedeDnsResultado, "O DNS que você já usa (" + melhor.Nome + ") é o mais rápido na sua conexão. Nada a mudar.", "SuccessBrush");
            return;
        }
        if (atualRes != null && atualRes.Media >= 0)
        {
            // The gain is the current average minus the best, e.g. 38 - 12 gives "26 ms".
            double ganho = (atualRes.Media - melhor.Media);
            Texto(txtRedeDnsResultado, melhor.Nome + " respondeu " + Math.Round(ganho).ToString("0") + " ms mais rápido que o seu DNS atual. Clique em USAR O MAIS RÁPIDO para trocar.", "SuccessBrush");
        }
        else Texto(txtRedeDnsResultado, melhor.Nome + " foi o mais rápido (" + Ms(melhor.Media) + ").", "SuccessBrush");
    }

    /// <summary>
    /// Async void event handler. The row comes from the clicked element's Tag and is ignored if
    /// missing.
    /// </summary>
    async void BtnRedeDnsUsar_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is DnsLinha d) await UsarDnsAsync(d);
    }

    /// <summary>
    /// Asks for confirmation before setting the busy flag, then refreshes the adapter after the
    /// change so later reads see the new servers.
    /// </summary>
    async Task UsarDnsAsync(DnsLinha d)
    {
        if (_dnsOcupado) return;
        AtualizarAdaptador();
        var adp = _redeAdaptador;
        if (adp == null) { Texto(txtRedeDnsResultado, "Nenhum adaptador de rede conectado.", "DangerBrush"); return; }
        var conf = MessageBox.Show("Trocar o DNS de \"" + adp.Nome + "\" para " + d.Nome + " (" + d.Primario + " / " + d.Secundario + ")?\r\n\r\nO DNS original fica guardado: dá para voltar a qualquer momento em VOLTAR AO DNS ORIGINAL.",
            "Trocar DNS", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (conf != MessageBoxResult.Yes) return;

        _dnsOcupado = true;
        // Without admin rights, the service call waits on the Windows elevation prompt, so the
        // message says so.
        Texto(txtRedeDnsResultado, ElevacaoService.EhAdmin() ? "Trocando o DNS..." : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
        try
        {
            string erro = await RedeOtimizacaoService.UsarDnsAsync(adp, d.Primario, d.Secundario);
            AtualizarAdaptador();
            if (erro == null)
            {
                // The list bound to ItemsSource is not replaced, so each row is updated and told
                // to notify the view.
                foreach (var x in _dnsLinhas)
                {
                    bool emUso = x.Primario == d.Primario;
                    x.EmUsoVis = emUso ? Visibility.Visible : Visibility.Collapsed;
                    x.PodeUsar = x.Media >= 0 && !emUso && x.Id != "atual";
                    x.Notificar();
                }
                btnRedeDnsMelhor.IsEnabled = false;
                Texto(txtRedeDnsResultado, "Pronto: agora o seu PC usa o DNS " + d.Nome + ". O cache DNS também foi limpo.", "SuccessBrush");
            }
            else Texto(txtRedeDnsResultado, "Não foi possível trocar: " + erro, "DangerBrush");
        }
        catch (Exception ex) { Texto(txtRedeDnsResultado, "Erro: " + ex.Message, "DangerBrush"); }
        finally { _dnsOcupado = false; }
    }

    /// <summary>
    /// A missing backup or an automatic one is described as router-provided DNS; otherwise the
    /// saved servers are listed.
    /// </summary>
    async Task RestaurarDnsAsync()
    {
        if (_dnsOcupado) return;
        var bkp = RedeOtimizacaoService.LerDnsBackup();
        string alvo = bkp == null || bkp.Automatico ? "automático (do roteador)" : string.Join(" / ", bkp.Servidores);
        var conf = MessageBox.Show("Voltar o DNS para o " + (bkp == null ? "automático (do roteador)" : "original: " + alvo) + "?",
            "Voltar ao DNS original", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (conf != MessageBoxResult.Yes) return;

        _dnsOcupado = true;
        Texto(txtRedeDnsResultado, ElevacaoService.EhAdmin() ? "Restaurando o DNS..." : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
        try
        {
            AtualizarAdaptador();
            string erro = await RedeOtimizacaoService.RestaurarDnsAsync(_redeAdaptador);
            AtualizarAdaptador();
            if (erro == null)
            {
                Texto(txtRedeDnsResultado, "DNS restaurado: " + alvo + ".", "SuccessBrush");
                // Clears the results, because their in-use markers no longer match the adapter.
                icRedeDns.ItemsSource = null;
                _dnsLinhas = new List<DnsLinha>();
                btnRedeDnsMelhor.IsEnabled = false;
            }
            else Texto(txtRedeDnsResultado, "Não foi possível restaurar: " + erro, "DangerBrush");
        }
        catch (Exception ex) { Texto(txtRedeDnsResultado, "Erro: " + ex.Message, "DangerBrush"); }
        finally { _dnsOcupado = false; }
    }

    /// <summary>
    /// Builds the catalog on a worker thread, queries each tweak's status and turns the results
    /// into rows. Only success marks the tweaks as loaded and clears the error. AtualizarAbas runs
    /// in both cases.
    /// </summary>
    async Task CarregarRedeTweaksAsync()
    {
        try
        {
            var status = await StatusAsync(await Task.Run(() => RedeOtimizacaoService.CatalogoRede()));
            _redeLinhas = status.Select(s => LinhaDe(s.Def, s.Status, s.Detalhe)).ToList();
            icTweaksRede.ItemsSource = _redeLinhas;
            _redeTweaksOk = true; _erroRede = null;
        }
        catch (Exception ex)
        {
            _erroRede = ex.Message;
            Texto(txtTweaksRedeResultado, "Erro ao verificar os ajustes: " + ex.Message, "DangerBrush");
        }
        AtualizarAbas();
    }

    void InicializarUmClique()
    {
        btnOtimUmClique.Click += async (_, _) => await OtimizarUmCliqueAsync();
    }

    /// <summary>
    /// Joins the applicable system, GPU and network tweaks with the pending game ones, keeping the
    /// first definition for each Id.
    /// </summary>
    List<AjusteDef> DefsPendentesUmClique() =>
        AjustesAplicaveis(_turboLinhas).Concat(AjustesAplicaveis(_gpuLinhas)).Concat(AjustesAplicaveis(_redeLinhas)).Concat(_jogosPendentes)
            .GroupBy(d => d.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// Counts as pending only when the NVIDIA card is shown, its settings were read, and a required
    /// line is still "NaoAplicado".
    /// </summary>
    bool NvidiaPendenteUmClique() =>
        cardNvidia.Visibility == Visibility.Visible && NvGlobal.Lido && Necessarias(NvGlobal.Linhas).Any(l => l.Codigo == "NaoAplicado");

    bool DriversPendentesUmClique()
    {
        var e = Estado("Drivers");
        return !e.Carregando && !e.NaoVerificado && e.PodeResolver > 0 && _drivers != null;
    }

    /// <summary>
    /// Totals the tab states. "Tudo" needs no tab loading, nothing pending and no tab error. For
    /// example, 18 of 24 done gives a 75% bar.
    /// </summary>
    void PintarUmClique()
    {
        var estados = AbasUmClique.Select(Estado).ToList();
        bool carregando = estados.Any(e => e.Carregando);
        int feitos = estados.Sum(e => e.Feitos), total = estados.Sum(e => e.Total);
        int pendentes = estados.Sum(e => e.Faltam.Count);
        bool tudo = !carregando && pendentes == 0 && estados.All(e => e.Erro == null);
        bool drv = DriversPendentesUmClique();

        pbUmClique.Value = total > 0 ? 100.0 * feitos / total : 0;
        pbUmClique.Foreground = Cor(tudo ? VerdeOk : feitos > 0 ? Amarelo : "#E5484D");
        bdUmCliqueFaixa.Background = Cor(tudo ? VerdeOk : "#E5484D");
        // Text priority is running, then checking, then done, then counts. The count text lists
        // the tabs with pending items, with "OTIMIZAR " stripped from their titles.
        txtUmCliqueStatus.Text = _umCliqueRodando ? "Otimizando o PC... não feche o SymeBex."
            : carregando ? "Verificando o que já está otimizado neste PC..."
            : tudo ? "Sistema, GPU, Rede e Jogos 100% otimizados." + (drv ? " Há drivers para atualizar na aba DRIVERS." : "")
            : feitos + " de " + total + " otimizações aplicadas · faltam " + pendentes + " em " +
              string.Join(", ", AbasUmClique.Zip(estados).Where(z => z.Second.Faltam.Count > 0)
                  .Select(z => AbaPorId(z.First).Titulo.Replace("OTIMIZAR ", ""))) + ".";
        txtUmCliqueStatus.Foreground = Cor(tudo ? "#5FD37A" : "#8B929B");
        btnOtimUmClique.Content = _umCliqueRodando ? "OTIMIZANDO..."
            : tudo ? "✓ PC OTIMIZADO"
            : carregando ? "VERIFICANDO..." : "⚡ OTIMIZAR TUDO COM UM CLIQUE (" + pendentes + ")";
        btnOtimUmClique.Background = Cor(tudo ? VerdeOk : "#E5484D");
        // Disabled while running, while a full optimization runs, while checking, or when
        // everything is done.
        btnOtimUmClique.IsEnabled = !_umCliqueRodando && !_otimizandoTudo && !carregando && !tudo;
    }
}
