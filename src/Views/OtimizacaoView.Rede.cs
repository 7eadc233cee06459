/*
 * Drives the network tab of the optimization view. Handlers pick a destination from a fixed
 * resolver chip, the gateway, a detected program connection or typed text. RastrearAsync traces
 * the route on a background task and hands it to MostrarRota, which classifies each hop, finds the
 * bottleneck, colors latency and loss, fills the summary and writes findings. Shared fields carry
 * state between handlers: _redeAdaptador holds the current adapter, _redeDestinoNome the label for
 * the chosen target, and _redeOcupada blocks overlapping operations. DNS and tweak buttons
 * delegate to TestarDnsAsync, UsarDnsAsync, RestaurarDnsAsync and AjustesAsync.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// Rede Turbo: rastreio de rota, estabilidade (jitter), DNS e tweaks de rede.
/// </summary>
public partial class OtimizacaoView
{
    /// <summary>
    /// Every line here uses +=, so calling this a second time would attach duplicate handlers and
    /// each click would then run its action twice.
    /// </summary>
    private void InicializarRede()
    {
        btnRedeRastrear.Click += async (_, _) => await RastrearAsync();
        btnRedeEstabilidade.Click += async (_, _) => await EstabilidadeAsync();

        btnRedeDestCloudflare.Click += (_, _) => DefinirDestino("1.1.1.1", "Cloudflare", btnRedeDestCloudflare);
        btnRedeDestGoogle.Click += (_, _) => DefinirDestino("8.8.8.8", "Google", btnRedeDestGoogle);
        btnRedeDestRoteador.Click += (_, _) =>
        {
            // ??= queries the service only when no adapter is stored yet. AtualizarAdaptador
            // replaces the stored value whenever the tab opens or a trace starts.
            _redeAdaptador ??= RedeOtimizacaoService.AdaptadorAtivo();
            if (_redeAdaptador is null)
            {
                Texto(txtRedeStatus, "Nenhum adaptador de rede conectado.", "DangerBrush");
                return;
            }
            DefinirDestino(_redeAdaptador.Gateway, "seu roteador", btnRedeDestRoteador);
        };
        btnRedeDetectar.Click += async (_, _) => await DetectarJogoAsync();
        cbRedeConexoes.SelectionChanged += (_, _) =>
        {
            // This also fires when DetectarJogoAsync sets SelectedIndex to 0, so the first
            // detected connection becomes the destination without a click. The Detect chip is then
            // marked as active.
            if (cbRedeConexoes.SelectedItem is RedeOtimizacaoService.ConexaoJogo conexao)
                DefinirDestino(conexao.Ip, "servidor do " + conexao.Processo, btnRedeDetectar);
        };
        tbRedeDestino.TextChanged += (_, _) =>
        {
            // DefinirDestino sets the text while the box has no keyboard focus, so the chip and
            // its label survive. Only typing replaces the label with the typed text and clears
            // every chip.
            if (!tbRedeDestino.IsKeyboardFocusWithin) return; // alterações vindas do programa, não do usuário
            _redeDestinoNome = tbRedeDestino.Text.Trim();
            MarcarChipDestino(null);
        };

        btnRedeDnsTestar.Click += async (_, _) => await TestarDnsAsync();
        btnRedeDnsMelhor.Click += async (_, _) =>
        {
            // Picks the lowest average among usable rows. If the list is empty or no row is
            // usable, the click does nothing.
            var melhor = _dnsLinhas.Where(d => d.PodeUsar).OrderBy(d => d.Media).FirstOrDefault();
            if (melhor != null) await UsarDnsAsync(melhor);
        };
        btnRedeDnsRestaurar.Click += async (_, _) => await RestaurarDnsAsync();
        btnRedeDnsLimpar.Click += (_, _) =>
        {
            var ok = RedeOtimizacaoService.LimparCacheDns();
            Texto(txtRedeDnsResultado, ok ? "Cache DNS limpo: os próximos endereços serão buscados de novo." : "O Windows não deixou limpar o cache DNS.",
                ok ? "SuccessBrush" : "WarningBrush");
        };

        // AjustesAsync is not awaited here. The bool selects apply (true) or undo (false), and
        // CarregarRedeTweaksAsync is passed along with the result text block.
        btnTweaksRedeAplicar.Click += (_, _) => AjustesAsync(_redeLinhas, true, txtTweaksRedeResultado, CarregarRedeTweaksAsync);
        btnTweaksRedeDesfazer.Click += (_, _) => AjustesAsync(_redeLinhas, false, txtTweaksRedeResultado, CarregarRedeTweaksAsync);
    }

    /// <summary>Abre a aba Turbo na seção certa: a aba Rede se já foi ativada antes, o painel de venda se não.</summary>
    public void AbrirRedeTurbo()
    {
        // When the active Turbo panel is already visible, the Rede tab is selected with iniciar
        // false, so it is only switched to and not reinitialized.
        MostrarSecao("Turbo");
        if (pnlTurboAtivo.Visibility == Visibility.Visible)
            SelecionarAba("Rede", iniciar: false); // já carregado antes: só levar o usuário para lá
        // The scroll is queued at Loaded priority so layout has settled first. It brings the Rede
        // tab button into view when the active panel is shown, and the sales panel otherwise.
        Dispatcher.BeginInvoke(() => (pnlTurboAtivo.Visibility == Visibility.Visible ? btnAbaRede : (FrameworkElement)pnlTurboVenda).BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void AbrirRede()
    {
        // The adapter chip is refreshed on every open, but the tweaks load only on the first open.
        // The flag is set before loading, so a second open during the load does not start another.
        AtualizarAdaptador();
        if (_redeIniciada) return;
        _redeIniciada = true;
        CarregarRedeTweaksAsync();
    }

    /// <summary>Mostra o adaptador que segue para a internet no chip do topo da aba.</summary>
    private void AtualizarAdaptador()
    {
        _redeAdaptador = RedeOtimizacaoService.AdaptadorAtivo();
        if (_redeAdaptador is null)
        {
            txtRedeAdaptador.Text = "SEM CONEXÃO";
            txtRedeAdaptadorIcone.Foreground = Cor(Vermelho);
            return;
        }
        // The type is compared to the exact string "Wi-Fi". Any other type gets the wired icon and
        // cyan color.
        var ehWifi = _redeAdaptador.Tipo == "Wi-Fi";
        txtRedeAdaptadorIcone.Text = ehWifi ? "\uE701" : "\uE839";
        txtRedeAdaptadorIcone.Foreground = Cor(ehWifi ? Amarelo : Ciano);
        // Shows the first DNS server, or "--" when the adapter reports none.
        var dns = _redeAdaptador.Dns.Count > 0 ? _redeAdaptador.Dns[0] : "--";
        txtRedeAdaptador.Text = $"{_redeAdaptador.Tipo.ToUpperInvariant()}  ·  {_redeAdaptador.Nome}  ·  DNS {dns}";
    }

    private void DefinirDestino(string ip, string nome, Button chip)
    {
        tbRedeDestino.Text = ip;
        _redeDestinoNome = nome;
        MarcarChipDestino(chip);
    }

    /// <summary>
    /// A Tag of "ativo" marks the selected chip. ReferenceEquals compares instances, so passing
    /// null clears all four chips.
    /// </summary>
    private void MarcarChipDestino(Button? chip)
    {
        foreach (var b in new[] { btnRedeDestCloudflare, btnRedeDestGoogle, btnRedeDestRoteador, btnRedeDetectar })
            b.Tag = ReferenceEquals(b, chip) ? "ativo" : null;
    }

    /// <summary>
    /// Sets the busy flag that the async handlers check, shows the animation and disables every
    /// destination input. A null status leaves the current status text as it is.
    /// </summary>
    private void RedeOcupada(bool ocupada, string? status = null)
    {
        _redeOcupada = ocupada;
        bdRedeAnim.Visibility = ocupada ? Visibility.Visible : Visibility.Collapsed;
        foreach (var c in new Control[] { btnRedeRastrear, btnRedeEstabilidade, btnRedeDetectar,
            btnRedeDestCloudflare, btnRedeDestGoogle, btnRedeDestRoteador, tbRedeDestino, cbRedeConexoes })
            c.IsEnabled = !ocupada;
        if (status != null) Texto(txtRedeStatus, status, "TextSecondaryBrush");
    }

    /// <summary>
    /// A negative value means no reading and shows gray. Up to 30 ms is green, up to 80 ms yellow,
    /// and anything above is red; for example, 45 ms gives Amarelo.
    /// </summary>
    private static string CorMs(double ms) => ms < 0 ? Cinza : ms <= 30 ? "#5FD37A" : ms <= 80 ? Amarelo : Vermelho;
    /// <summary>
    /// A negative value gives "*" and values under 1 give "&lt;1 ms". Otherwise the value is
    /// rounded: 12.6 gives "13 ms".
    /// </summary>
    private static string Ms(double ms) => ms < 0 ? "*" : (ms < 1 ? "<1 ms" : $"{Math.Round(ms):0} ms");

    // ===================================================================== detectar conexão de jogo

    private async Task DetectarJogoAsync()
    {
        if (_redeOcupada) return;
        RedeOcupada(true, "Procurando conexões dos programas abertos...");
        try
        {
            var conexoes = await Task.Run(RedeOtimizacaoService.ConexoesAtivas);
            // This method has no finally, so the busy state is released here before the result
            // check, and again in the catch.
            RedeOcupada(false);
            if (conexoes.Count == 0)
            {
                cbRedeConexoes.Visibility = Visibility.Collapsed;
                Texto(txtRedeStatus, "Nenhuma conexão de jogo encontrada. Abra o jogo e entre numa partida antes de detectar. Alguns jogos falam com o servidor só por UDP; nesse caso digite o IP do servidor (aparece no console/estatísticas de rede do jogo).",
                    "WarningBrush");
                return;
            }
            cbRedeConexoes.ItemsSource = conexoes;
            cbRedeConexoes.Visibility = Visibility.Visible;
            cbRedeConexoes.SelectedIndex = 0; // seleção dispara DefinirDestino
            Texto(txtRedeStatus, $"{conexoes.Count} conexão(ões) encontrada(s). Escolha a do jogo na lista e clique em RASTREAR ROTA.", "SuccessBrush");
        }
        catch (Exception ex)
        {
            RedeOcupada(false);
            Texto(txtRedeStatus, "Não foi possível detectar: " + ex.Message, "DangerBrush");
        }
    }

    // ===================================================================== rastrear rota

    private async Task RastrearAsync()
    {
        // Returns early when an operation is already running, so repeated clicks cannot start
        // parallel traces.
        if (_redeOcupada) return;
        var destino = tbRedeDestino.Text.Trim();
        if (destino.Length == 0)
        {
            Texto(txtRedeStatus, "Digite o IP ou o endereço do servidor.", "WarningBrush");
            return;
        }
        // Refreshes the adapter first, because the analysis later reads _redeAdaptador.Tipo to
        // word its Wi-Fi advice.
        AtualizarAdaptador();
        RedeOcupada(true, "Rastreando a rota até " + destino + "... (leva de 5 a 20 segundos)");
        // Hides the previous analysis and route before the trace, so stale results are never shown
        // next to a new status.
        bdRedeAnalise.Visibility = Visibility.Collapsed;
        icRedeRota.ItemsSource = null;
        try
        {
            // The trace runs on the thread pool. After the await, execution returns to the UI
            // thread, which MostrarRota needs to touch controls.
            var rota = await Task.Run(() => RedeOtimizacaoService.Rastrear(destino, 30, 3));
            MostrarRota(rota);
            Texto(txtRedeStatus, rota.Chegou
                    ? $"Rota até {_redeDestinoNome} ({rota.Ip}) concluída em {rota.Saltos.Count} salto(s). Use TESTAR ESTABILIDADE para medir o jitter com mais precisão."
                    : $"O destino {rota.Ip} não respondeu ao ping (muitos servidores bloqueiam). A rota mostra até onde foi possível ver.",
                rota.Chegou ? "SuccessBrush" : "WarningBrush");
        }
        catch (Exception ex)
        {
            Texto(txtRedeStatus, "Não foi possível rastrear: " + ex.Message, "DangerBrush");
        }
        finally
        {
            // Releases the busy state on both success and failure.
            RedeOcupada(false);
        }
    }

    /// <summary>Domínio principal (provedor) de um nome de roteador: "rtr.sp.isp.example.net" -> "example.net".</summary>
    private static string Dominio(string host)
    {
        // Empty labels from leading or trailing dots are trimmed off, and a single label returns
        // "". When the last label has 2 characters and the one before it has at most 3, three
        // labels are kept ("a.b.com.br" gives "b.com.br"). Otherwise two are kept ("x.example.net"
        // gives "example.net").
        var partes = host.Trim('.').Split('.');
        if (partes.Length < 2) return "";
        return partes.Length >= 3 && partes[^1].Length == 2 && partes[^2].Length <= 3
            ? string.Join(".", partes[^3..])
            : string.Join(".", partes[^2..]);
    }

    private void MostrarRota(RedeOtimizacaoService.Rota rota)
    {
        var saltos = rota.Saltos;
        // Largest valid average, used to scale the bars. It is never below 1, and it is 1 when no
        // hop has a reading, so there is no division by zero.
        var maxMs = Math.Max(1, saltos.Where(s => s.Media >= 0).Select(s => s.Media).DefaultIfEmpty(1).Max());
        // Último nome de roteador do nosso lado (provedor) — referência para detectar a saída para a internet.
        // The provider starts right after the last hop of our side (private or CGNAT address).
        var localIdx = saltos.FindLastIndex(s => RedeOtimizacaoService.IpPrivado(s.Ip) || RedeOtimizacaoService.IpCgnat(s.Ip));
        // This stays "" when no hop is on our side, or when no named public non-CGNAT hop
        // follows it.
        var dominioProv = "";
        // Skip starts at the local hop itself, but the filter drops private and CGNAT addresses.
        // The result is the first named public hop after our side.
        if (localIdx >= 0)
            dominioProv = saltos.Skip(localIdx)
                .Where(s => s.Nome != "" && s.Ip != "" && !RedeOtimizacaoService.IpPrivado(s.Ip) && !RedeOtimizacaoService.IpCgnat(s.Ip))
                .Select(s => Dominio(s.Nome)).FirstOrDefault() ?? "";

        // Maior aumento de ping entre saltos consecutivos (o gargalo). Ignorado se o ping ao
        // destino melhoraria em relação ao roteador: nesse caso é rota de retorno assimétrica,
        // não uma causa real de alta latência.
        var gargaloIdx = -1;
        // maiorMedia starts at -1 so the first hop with a reading only seeds the running maximum
        // and is never a bottleneck.
        double piorDelta = 0;
        double maiorMedia = -1;
        for (int i = 0; i < saltos.Count; i++)
        {
            var m = saltos[i].Media;
            if (m < 0) continue;
            if (maiorMedia >= 0)
            {
                var delta = m - maiorMedia;
                // Takes the first later hop that has a valid average, or -1 if none. The jump only
                // counts if that hop stays within 15 ms of this one, or there is no later reading.
                // Example: maiorMedia 10, m 60, next 20; 20 < 45, so this hop is not the bottleneck.
                var mediaSeguinte = saltos.Skip(i + 1).Select(s => s.Media).FirstOrDefault(v => v >= 0, -1);
                var piorNoDestino = mediaSeguinte < 0 || mediaSeguinte >= m - 15;
                // Strictly greater keeps the earliest hop when two jumps are equal.
                if (delta > piorDelta && piorNoDestino) { piorDelta = delta; gargaloIdx = i; }
            }
            // maiorMedia keeps the highest average seen so far, so a dip and then a recovery is not
            // counted as a jump. Example: 40, 10, 45 gives a delta of 5, not 35.
            maiorMedia = Math.Max(maiorMedia, m);
        }
        // For example, if the largest qualifying jump is 18 ms, no hop is marked.
        if (piorDelta < 20) gargaloIdx = -1; // pequenas diferenças são jitter, não um gargalo real

        var linhas = new List<RotaLinha>();
        // Once any public hop is classified as internet, every later public hop stays internet,
        // even if its name matches the provider domain.
        var cruzouParaInternet = false; // primeiro roteador público já fora da rede do provedor
        for (int i = 0; i < saltos.Count; i++)
        {
            var s = saltos[i];
            var l = new RotaLinha
            {
                Numero = s.Numero,
                Ip = s.Ip == "" ? "* * *" : s.Ip,
                LinhaVis = i < saltos.Count - 1 ? Visibility.Visible : Visibility.Hidden
            };
            string papel;
            // Checks run in order: no reply, destination, private (hop 0 is the router), CGNAT,
            // then public. A destination with a private address is therefore still labeled
            // DESTINO.
            if (s.Ip == "") { papel = "SEM RESPOSTA"; }
            else if (s.Destino) { papel = "DESTINO"; }
            else if (RedeOtimizacaoService.IpPrivado(s.Ip)) { papel = i == 0 ? "SEU ROTEADOR" : "REDE LOCAL"; }
            else if (RedeOtimizacaoService.IpCgnat(s.Ip)) { papel = "PROVEDOR (CGNAT)"; }
            else
            {
                // If no provider domain was found, public hops up to localIdx + 1 count as the
                // provider. Otherwise a hop counts as the provider if it has no name or its name
                // matches the provider domain.
                var doProvedor = !cruzouParaInternet && (dominioProv == "" ? i <= localIdx + 1
                    : s.Nome == "" || Dominio(s.Nome) == dominioProv);
                // Example: with no provider domain and localIdx 1, a public hop at index 2 is the
                // provider and the hop at index 3 is internet.
                if (!doProvedor) cruzouParaInternet = true;
                papel = doProvedor ? "SEU PROVEDOR" : "INTERNET";
            }
            l.Papel = papel;
            // Only replying hops get a name here. Silent hops get their explanation a few lines
            // below.
            if (s.Ip != "") l.Nome = s.Nome != "" ? s.Nome : "sem nome registrado";

            // papel -> (cor do texto do chip, cor do fundo)
            var (papelCor, papelFundo) = papel switch
            {
                "SEU ROTEADOR" => (Ciano, "#0F2530"),
                "SEU PROVEDOR" => (Amarelo, "#2A2210"),
                "PROVEDOR (CGNAT)" => (Amarelo, "#2A2210"),
                "INTERNET" => ("#A78BFA", "#1F1A33"),
                "DESTINO" => ("#FFFFFF", "#E5484D"),
                "REDE LOCAL" => (Ciano, "#0F2530"),
                _ => ("#8B929B", "#1A1F25")
            };
            l.PapelCor = papelCor;
            l.PapelFundo = papelFundo;

            if (s.Ip == "")
            {
                l.Nome = "Este roteador não responde a ping (normal, não atrapalha o jogo).";
            }

            var ms = s.Media;
            l.MsTexto = Ms(ms);
            l.MsCor = CorMs(ms);
            // Bar width is 150 × ms / maxMs, rounded to one decimal, with a floor of 2 for any
            // reading. With maxMs 100, 40 ms gives 60 and 0.5 ms gives 2. No reading gives 0.
            l.Barra = ms >= 0 ? Math.Max(2, Math.Round(150.0 * ms / maxMs, 1)) : 0;
            l.NoCor = s.Ip == "" ? "#3A414B" : (s.Destino ? "#E5484D" : l.MsCor);
            // NoCor is parsed as a color string for the glow. A silent hop has no glow.
            l.NoCorSombra = s.Ip == ""
                ? System.Windows.Media.Colors.Transparent
                : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(l.NoCor);

            var perda = s.Perda;
            l.PerdaTexto = s.Ip == "" ? "--" : $"{Math.Round(perda):0}%";
            // Loss is flagged red only at the destination, or when every later hop is the
            // destination or keeps at least the loss minus 5 points. Example: 20% here, then 18%
            // and 25% later gives red; a later hop at 10% gives gray.
            var perdaRuim = perda > 0 && (s.Destino || saltos.Skip(i + 1).All(x => x.Destino || x.Perda >= perda - 5));
            l.PerdaCor = s.Ip == "" ? Cinza : (perda <= 0 ? "#5FD37A" : perdaRuim ? Vermelho : "#8B929B");

            // Bottleneck styling is applied first. The destination border set next overrides it
            // when the bottleneck is the destination.
            if (i == gargaloIdx)
            {
                l.GargaloTexto = $"+{Math.Round(piorDelta):0} ms AQUI";
                l.GargaloVis = Visibility.Visible;
                l.Borda = "#66E5484D";
                l.Fundo = "#1A1216";
            }
            if (s.Destino)
                l.Borda = "#80E5484D";
            linhas.Add(l);
        }
        icRedeRota.ItemsSource = linhas;

        // Resumo
        var destino = saltos.LastOrDefault(s => s.Ip != "" && s.Tempos.Count > 0);
        var ultimoComMedia = saltos.LastOrDefault(s => s.Media >= 0);
        txtRedeSaltos.Text = saltos.Count.ToString();
        // Falls back to the last hop with an average, then to -1, which Ms shows as "*".
        var pingFim = destino?.Media ?? ultimoComMedia?.Media ?? -1;
        txtRedePing.Text = Ms(pingFim);
        txtRedePing.Foreground = Cor(CorMs(pingFim));
        if (destino != null && destino.Tempos.Count >= 2)
        {
            // Jitter needs at least two samples. It is green up to 5 ms, yellow up to 15 ms, and
            // red above.
            var jitter = Jitter(destino.Tempos.Select(t => (double)t).ToList());
            txtRedeJitter.Text = Ms(jitter);
            txtRedeJitter.Foreground = Cor(jitter <= 5 ? "#5FD37A" : jitter <= 15 ? Amarelo : Vermelho);
        }
        else
        {
            txtRedeJitter.Text = "--";
            txtRedeJitter.Foreground = Cor("#F2F3F5");
        }
        // -1 marks a missing reading, shown as "--" in neutral color. Any loss above 0 is red.
        var perdaDestino = destino?.Perda ?? -1;
        txtRedePerda.Text = perdaDestino < 0 ? "--" : $"{Math.Round(perdaDestino):0}%";
        txtRedePerda.Foreground = Cor(perdaDestino < 0 ? "#F2F3F5" : (perdaDestino <= 0 ? "#5FD37A" : Vermelho));

        // Análise em linguagem de gamer
        var achados = new List<string>();
        // Router is hop number 1, and only if it replied. Above 8 ms the advice depends on Wi-Fi
        // versus cable; at 8 ms or below, Wi-Fi users still get a stability note.
        var roteador = saltos.FirstOrDefault(s => s.Numero == 1 && s.Ip != "");
        var pelaWifi = _redeAdaptador?.Tipo == "Wi-Fi";
        if (roteador != null && roteador.Media > 8)
            achados.Add(pelaWifi
                ? $"Só até o seu roteador já são {Ms(roteador.Media)} pelo Wi-Fi. Com cabo de rede esse trecho cai para menos de 1 ms e fica estável."
                : $"O trecho até o seu roteador está com {Ms(roteador.Media)} (o normal no cabo é menos de 2 ms). Reinicie o roteador e confira o cabo.");
        else if (roteador != null && pelaWifi)
            achados.Add("Você está no Wi-Fi: o ping até o roteador está bom agora, mas o Wi-Fi oscila. Para jogar, o cabo de rede é sempre mais estável.");

        if (gargaloIdx >= 0)
        {
            // linhas holds exactly one row per hop in the same order, so the hop index also
            // indexes the rows.
            var s = linhas[gargaloIdx];
            var onde = s.Papel switch
            {
                "SEU PROVEDOR" or "PROVEDOR (CGNAT)" => "dentro da rede do seu provedor de internet",
                "INTERNET" => "na passagem entre redes (rota do provedor até o servidor)",
                "DESTINO" => "na chegada ao servidor",
                _ => "na sua rede local"
            };
            achados.Add($"O maior aumento de ping (+{Math.Round(piorDelta):0} ms) acontece no salto {s.Numero} ({s.Ip}), {onde}. É nesse trecho que a latência é ganha.");
            if (s.Papel == "INTERNET")
                achados.Add("Rotas ruins entre redes costumam ser causadas pelo caminho que o provedor escolhe. Escolher um servidor de jogo mais próximo, ou reclamar da rota ao provedor com este relatório, costuma resolver.");
        }
        if (saltos.Any(s => RedeOtimizacaoService.IpCgnat(s.Ip)))
            achados.Add("Seu provedor usa CGNAT (IP compartilhado). Isso pode adicionar um salto e atrapalhar o NAT de alguns jogos; o provedor pode liberar um IP público.");
        if (perdaDestino > 0)
            achados.Add($"Há {Math.Round(perdaDestino):0}% de perda de pacotes no destino. Perda causa teleportes e tiros que não registram. Rode TESTAR ESTABILIDADE para confirmar.");
        if (saltos.Any(s => s.Ip == ""))
            achados.Add("Saltos com * * * são roteadores que não respondem a ping. Isso é normal e não aumenta o seu ping.");

        // A trace that did not reach the target takes precedence over the thresholds. Otherwise
        // 40, 80 and 130 ms split the verdicts; for example, 95 ms gives "Ping alto para jogos
        // competitivos".
        string veredito = !rota.Chegou
            ? "O servidor não respondeu ao ping — veja até onde a rota chegou"
            : pingFim <= 40 ? "Conexão excelente para jogar"
            : pingFim <= 80 ? "Conexão boa"
            : pingFim <= 130 ? "Ping alto para jogos competitivos"
            : "Ping muito alto";
        txtRedeAnaliseTitulo.Text = veredito;
        txtRedeAnalise.Text = achados.Count > 0 ? string.Join("\n\n", achados) : "Nenhum problema encontrado na rota.";
        bdRedeAnalise.Visibility = Visibility.Visible;
    }

    // ===================================================================== estabilidade

    private static double Jitter(List<double> tempos)
    {
        // Mean absolute difference between consecutive samples. For 10, 14, 12 this is (4 + 2) / 2
        // = 3. Fewer than two samples give 0.
        if (tempos.Count < 2) return 0;
        double soma = 0;
        for (int i = 1; i < tempos.Count; i++)
            soma += Math.Abs(tempos[i] - tempos[i - 1]);
        return soma / (tempos.Count - 1);
    }
}
