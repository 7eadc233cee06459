using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BelvaTia.Models;
using BelvaTia.Services;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Control = System.Windows.Controls.Control;

namespace BelvaTia.Views;

// Jogos
public partial class OtimizacaoView
{
    // ---------------- Detalhe do jogo ----------------

    void AtualizarJogoDetalhe()
    {
        var def = JogosService.Def(_jogoAtual);
        if (def == null) return;
        // j stays null until detection has produced an entry for this game, which is why the
        // status reads as still searching.
        _jogos.TryGetValue(_jogoAtual, out var j);

        txtJogoDetNome.Text = def.Nome;
        if (j == null)
        {
            txtJogoDetStatus.Text = "Procurando o jogo neste PC...";
            txtJogoDetStatus.ToolTip = null;
            bdJogoNaoInstalado.Visibility = Visibility.Collapsed;
            bdJogoDetRodando.Visibility = Visibility.Collapsed;
            icTweaksJogo.ItemsSource = null;
        }
        else
        {
            if (j.Instalado)
            {
                int qtd = j.Exes.Count;
                txtJogoDetStatus.Text = qtd > 1
                    ? $"{qtd} versões encontradas  ·  {j.Pasta}"
                    : "Instalado em " + j.Pasta;
                txtJogoDetStatus.ToolTip = string.Join("\r\n", j.Exes);
                bdJogoNaoInstalado.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtJogoDetStatus.Text = "Não encontrado neste PC";
                txtJogoDetStatus.ToolTip = null;
                bdJogoNaoInstalado.Visibility = Visibility.Visible;
            }
            bdJogoDetRodando.Visibility = JogosService.Rodando(j) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Any id not listed falls back to the imgJogoCod cover.
        var capa = _jogoAtual switch
        {
            "cs2"   => imgJogoCs2,
            "gta5"  => imgJogoGta5,
            "bf"    => imgJogoBf,
            "aion2" => imgJogoAion2,
            _ => imgJogoCod,
        };
        var shot = capa.Source;
        imgJogoDet.Source = shot;
        txtJogoDetFb.Text = shot != null ? "" : def.Curto;

        bool temComandos = def.Opcoes.Length > 0;
        pnlJogoOpcoes.Visibility = temComandos ? Visibility.Visible : Visibility.Collapsed;
        bdJogoSemComandos.Visibility = temComandos ? Visibility.Collapsed : Visibility.Visible;
        txtJogoSemComandos.Text = def.SemComandos;
        txtJogoComoAplicar.Text = def.ComoAplicar;

        bool temArquivo = def.Arquivo.Length > 0;
        // Writing and removing need both a command file in the definition and an installed game,
        // because the file path is built from j.Pasta.
        bool podeGravar = temArquivo && j is { Instalado: true };
        btnJogoGravarArq.Visibility = podeGravar ? Visibility.Visible : Visibility.Collapsed;
        btnJogoRemoverArq.Visibility = podeGravar ? Visibility.Visible : Visibility.Collapsed;
        if (temArquivo)
            btnJogoGravarArq.Content = "GRAVAR EM " + def.Arquivo;

        pnlJogoEvitar.Visibility = def.Evitar.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        txtJogoEvitar.Text = string.Join("\r\n", def.Evitar);

        // Options are rebuilt only when the game changes, so the boxes already ticked survive
        // refreshes of the same game.
        if (_jogoOpcId != _jogoAtual)
        {
            _jogoOpcId = _jogoAtual;
            MontarOpcoes(def);
        }

        pnlJogoCs2.Visibility = _jogoAtual == "cs2" && j is { Instalado: true }
            ? Visibility.Visible : Visibility.Collapsed;
        // The CS2 analysis starts only while _cs2Diag is still null.
        if (pnlJogoCs2.Visibility == Visibility.Visible && _cs2Diag == null)
            _ = AnalisarCs2Async();

        AtualizarJogoNvidia(j);

        icJogoDicas.ItemsSource = def.Dicas;
        // Tweaks are loaded only after detection has produced an entry.
        if (j != null) _ = CarregarJogoAjustesAsync();
    }

    // Card NVIDIA DRS do jogo aberto: aparece com NvAPI.dll, só com o jogo instalado.
    void AtualizarJogoNvidia(JogosService.JogoInfo? j)
    {
        bool podeMostrar = j is { Instalado: true } && OtimizacaoService.TemNvApi;
        cardJogoNvidia.Visibility = podeMostrar ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the panel makes the next visible call rebuild it and read the profile again.
        if (!podeMostrar) { _nvJogo = null; return; }

        // Os .exe do jogo são a chave do perfil DRS: em cada pasta as versões costumam ter o mesmo nome.
        var exes = j!.Exes.Select(e => Path.GetFileName(e) ?? "")
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Se o jogo continua o mesmo e os mesmos executáveis foram encontrados, o que está na tela é válido.
        if (_nvJogo is { JogoId: var id } && id == _jogoAtual && _nvJogo.Exes.SequenceEqual(exes, StringComparer.OrdinalIgnoreCase))
            return;
        _nvJogo = new NvPainel
        {
            Alvo = "jogo", JogoId = _jogoAtual, Exes = exes,
            Perfil = txtJogoNvPerfil, Resultado = txtJogoNvResultado, Lista = icJogoNv,
            Botoes = new[] { btnJogoNvAplicar, btnJogoNvRestaurar, btnJogoNvLer },
        };
        icJogoNv.ItemsSource = null;
        txtJogoNvPerfil.Text = "PERFIL: --";
        NvLerAsync(_nvJogo);
    }

    void MontarOpcoes(JogosService.JogoDef def)
    {
        // Unhooks the old rows so they stop refreshing the command after being replaced.
        foreach (var o in _jogoOpcoes) o.PropertyChanged -= Opcao_Mudou;
        _jogoOpcoes = def.Opcoes.Select(o => new OpcaoJogoLinha
        {
            Flag = o.Flag, Titulo = o.Titulo, Descricao = o.Desc, Aviso = o.Aviso, Selecionado = o.Padrao
        }).ToList();
        foreach (var o in _jogoOpcoes) o.PropertyChanged += Opcao_Mudou;
        icJogoOpcoes.ItemsSource = _jogoOpcoes;
        AtualizarComando();
    }

    void Opcao_Mudou(object? sender, PropertyChangedEventArgs e) => AtualizarComando();

    /// <summary>
    /// Flags keep the order of def.Opcoes, separated by one space. For example, ticked "-a" and
    /// "-b" give "-a -b", and nothing ticked gives an empty string.
    /// </summary>
    string ComandoAtual()
        => string.Join(" ", _jogoOpcoes.Where(o => o.Selecionado).Select(o => o.Flag));

    void AtualizarComando()
    {
        var cmd = ComandoAtual();
        txtJogoComando.Text = cmd.Length > 0 ? cmd : "(nenhuma opção marcada)";
        btnJogoCopiar.IsEnabled = cmd.Length > 0;
        // O arquivo de comandos usa o mesmo texto, então só grava com algo marcado; remover sempre pode.
        btnJogoGravarArq.IsEnabled = cmd.Length > 0;
    }

    void CopiarComando()
    {
        var cmd = ComandoAtual();
        if (cmd.Length == 0) return;
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard.
            System.Windows.Clipboard.SetText(cmd);
            Texto(txtJogoComandoResultado, "Comando copiado. Agora é só colar onde indicado em ONDE COLAR.", "SuccessBrush");
        }
        catch (Exception ex)
        {
            Texto(txtJogoComandoResultado, "Não consegui copiar automaticamente. Selecione o texto e copie com Ctrl+C. (" + ex.Message + ")", "DangerBrush");
        }
    }

    async Task ArquivoComandoAsync(bool remover)
    {
        try
        {
            var def = JogosService.Def(_jogoAtual);
            _jogos.TryGetValue(_jogoAtual, out var j);
            // Checked again here because the game list or the selection may have changed since the
            // buttons were shown.
            if (def == null || def.Arquivo.Length == 0 || j == null || !j.Instalado) return;
            if (JogosService.Rodando(j))
            {
                Texto(txtJogoComandoResultado, "Feche o jogo antes de mexer no arquivo de comandos.", "WarningBrush");
                return;
            }
            var cmd = ComandoAtual();
            // Removing works with an empty command, but writing needs at least one flag.
            if (!remover && cmd.Length == 0) return;

            string arq = Path.Combine(j.Pasta, def.Arquivo);
            string resultado;
            // Runs off the UI thread. Only an access-denied error falls through to the elevated
            // process.
            try { resultado = await Task.Run(() => JogosService.ArquivoComando(arq, cmd, remover)); }
            catch (UnauthorizedAccessException)
            {
                // A pasta do jogo pode estar dentro de Program Files: pede aprovação num processo elevado.
                Texto(txtJogoComandoResultado, "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
                var r = await ElevacaoService.ExecutarAsync("jogo-arquivo", new { Arquivo = arq, Texto = cmd, Remover = remover });
                // An elevation failure is turned into an exception so the outer catch reports it
                // the same way.
                if (!r.Ok) throw new InvalidOperationException(r.Erro ?? "O Windows não deixou gravar na pasta do jogo.");
                resultado = r.Dados?.ToString() ?? arq;
            }
            if (remover)
            {
                // Any result other than these two is treated as nothing to remove.
                Texto(txtJogoComandoResultado, resultado switch
                {
                    "restaurado" => "Arquivo original restaurado.",
                    "removido" => "Arquivo de comandos removido.",
                    _ => "Não havia arquivo de comandos para remover.",
                }, "SuccessBrush");
            }
            else
                Texto(txtJogoComandoResultado, "Gravado em " + resultado + ". O arquivo original (se existia) ficou guardado para restaurar.", "SuccessBrush");
        }
        catch (Exception ex)
        {
            Texto(txtJogoComandoResultado, "Erro: " + ex.Message, "DangerBrush");
        }
    }

    async Task CarregarJogoAjustesAsync()
    {
        // The id is captured before the awaits so a game switch can be detected afterwards.
        var jogoId = _jogoAtual;
        var def = JogosService.Def(jogoId);
        if (def == null) return;
        _jogos.TryGetValue(jogoId, out var j);
        try
        {
            var defs = await Task.Run(() => JogosService.Ajustes(def, j));
            List<TweakLinha> linhas;
            if (j is { Instalado: true })
            {
                var status = await StatusAsync(defs);
                linhas = status.Select(s => LinhaDe(s.Def, s.Status, s.Detalhe)).ToList();
            }
            else
            {
                linhas = defs.Select(d =>
                {
                    var r = LinhaDe(d, "Indisponivel", "Jogo não encontrado neste PC.");
                    // Rows of a game that isn't installed are unticked and lose their Def, so they
                    // can't be applied.
                    r.Selecionado = false;
                    r.Def = null;
                    return r;
                }).ToList();
            }
            if (jogoId != _jogoAtual) return; // O usuário trocou de jogo enquanto o status era consultado.
            _jogoLinhas = linhas;
            icTweaksJogo.ItemsSource = _jogoLinhas;
            btnJogoAplicar.IsEnabled = btnJogoDesfazer.IsEnabled = j is { Instalado: true };
            if (j is { Instalado: true }) _ = CalcularJogosAsync();
        }
        catch (Exception ex)
        {
            Texto(txtJogoResultado, "Erro ao verificar os ajustes: " + ex.Message, "DangerBrush");
        }
    }

    // ---------------- Recolher cartões ----------------
    // Cada cartão da Otimização ganha uma setinha para fechar e abrir; a escolha fica na memória.

    // Lê as marcas salvas e recolhe os cartões que estavam fechados.
    void InicializarRecolher()
    {
        // Se o arquivo não existir ou estiver quebrado, todos os cartões começam abertos.
        try
        {
            // A missing file keeps the current set. Null JSON becomes an empty set.
            if (File.Exists(ArqRecolhidos))
                _recolhidos = JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(ArqRecolhidos)) ?? new HashSet<string>();
        }
        catch { _recolhidos = new HashSet<string>(); }
        // Cada aba ganha numeração própria.
        foreach (var (chave, painel) in new (string, Panel)[]
            { ("sis", pnlAbaSistema), ("gpu", pnlOtimGpu), ("rede", pnlOtimRede), ("jogos", pnlAbaJogos) })
        {
            // Keys are the tab prefix plus the card's position, for example "gpu2" for the third
            // card in the GPU tab. Reordering cards in the XAML moves the saved state to a
            // different card.
            int n = 0;
            foreach (var cartao in CartoesDe(painel))
                PrepararCartao(cartao, $"{chave}{n++}");
        }
    }

    // Cartões da aba: os filhos diretos com o estilo "HudCard". Cartões dentro de um
    // StackPanel direto também entram.
    static IEnumerable<Border> CartoesDe(Panel painel)
    {
        // Cards are matched by reference to this exact style. A Border with a style based on it,
        // or with a different style, is not a card. If the resource is missing, nothing is
        // yielded.
        var estilo = Application.Current.TryFindResource("HudCard") as Style;
        foreach (var filho in painel.Children.OfType<FrameworkElement>())
        {
            if (filho is Border b && estilo != null && ReferenceEquals(b.Style, estilo))
                yield return b;
            else if (filho is StackPanel sp)
                foreach (var interno in CartoesDe(sp))
                    yield return interno;
        }
    }

    // Grava a lista de cartões fechados. Falha de disco não derruba a tela — o recolher vale para a sessão.
    void SalvarRecolhidos()
    {
        try
        {
            // Saves the whole set on every toggle. Errors are swallowed, so the choice still holds
            // for the current session.
            Directory.CreateDirectory(Path.GetDirectoryName(ArqRecolhidos)!);
            File.WriteAllText(ArqRecolhidos, JsonConvert.SerializeObject(_recolhidos));
        }
        catch { }
    }

    // Botão da setinha (abrir/fechar do cartão): hover vermelho, com a seta branca.
    // A seta fica guardada em out para o Click trocar o chevron sem procurar na árvore.
    static Button CriarBotaoSeta(out TextBlock seta, string dica)
    {
        seta = new TextBlock         // navegação — chevrons monocromáticos (para baixo = aberto, para cima = fechado)
        {
            Text = "\uE70E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Template do botão: borda arredondada com a seta no centro.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        bd.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(18, 22, 27)));
        bd.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(42, 49, 58)));
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var gatilho = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        gatilho.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(229, 72, 77)), "bd"));
        gatilho.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(43, 21, 25)), "bd"));
        gatilho.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        template.Triggers.Add(gatilho);

        return new Button
        {
            Template = template, Content = seta, Width = 26, Height = 26,
            Foreground = new SolidColorBrush(Color.FromRgb(154, 161, 170)),
            Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, ToolTip = dica, VerticalAlignment = VerticalAlignment.Top,
        };
    }

    // Põe o conteúdo do cartão numa grade com o botão de recolher no canto superior direito.
    void PrepararCartao(Border cartao, string chave)
    {
        // Border.Child is a UIElement, so this only returns for an empty card, which then gets no
        // button.
        if (cartao.Child is not UIElement conteudo) return;

        // Tira o conteúdo do cartão antes de colocá-lo na grade.
        cartao.Child = null;
        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(conteudo, 0);
        // The content can be added here only because it was detached from the card above. An
        // element can't have two parents.
        grade.Children.Add(conteudo);
        var btn = CriarBotaoSeta(out var seta, "Recolher / expandir");
        // A card with no top padding holds its own header band, so the button gets an inset margin
        // instead of sitting flush.
        bool cabecalhoUnico = cartao.Padding.Top < 1; // cartão sem padding: conteúdo encostado no topo
        btn.Margin = cabecalhoUnico ? new Thickness(6, 14, 14, 0) : new Thickness(10, 0, 0, 0); // quadrado no canto superior direito
        Grid.SetColumn(btn, 1);
        grade.Children.Add(btn);
        cartao.Child = grade;
        cartao.ClipToBounds = true; // o conteúdo some enquanto a altura encolhe

        // Liga o botão ao cartão e recupera o estado salvo da última vez que o app foi fechado.
        var c = new CartaoRecolhivel { Chave = chave, Cartao = cartao, Seta = seta };
        _cartoes.Add(c);
        btn.Click += (_, _) => AlternarCartao(c, !c.Recolhido, true);

        // Restores the saved state without animation. The real height is applied later by the
        // handlers attached below, once the card is laid out.
        if (_recolhidos.Contains(chave))
        {
            c.Recolhido = true;
            seta.Text = "\uE70D"; // para cima: "fechado"
            // Começa fechado já depois do primeiro layout deste cartão.
            cartao.IsVisibleChanged += CartaoVisivel_MudouUmaVez;
            cartao.Loaded += CartaoCarregado_UmaVez;
        }
    }

    // Recolhe ou abre um cartão com ou sem animação, guardando a escolha para a próxima abertura do app.
    void AlternarCartao(CartaoRecolhivel c, bool recolher, bool animar)
    {
        var cartao = c.Cartao;
        c.Recolhido = recolher;
        c.Seta.Text = recolher ? "\uE70D" : "\uE70E"; // para cima: fechado · para baixo: aberto
        if (recolher) _recolhidos.Add(c.Chave); else _recolhidos.Remove(c.Chave);
        SalvarRecolhidos();

        // Altura atual: com ela exata mesmo no meio de uma animação anterior.
        double de = cartao.ActualHeight;
        // Removes any running height animation so the local Height set below takes effect. The
        // start height is read above this on purpose, because ActualHeight still holds the
        // animated value at that moment.
        cartao.BeginAnimation(FrameworkElement.HeightProperty, null);

        double alvo;
        if (recolher)
        {
            // Fecha: fica só a faixa superior com o título e some o resto.
            alvo = AlturaCabecalho(cartao);
        }
        else
        {
            // Abre de novo: sem altura travada, ele volta no tamanho de sempre.
            cartao.Height = double.NaN;
            // DesiredSize includes the margins, so the width offered adds them and the result
            // below subtracts them. Math.Max keeps the width at least 1 before the card has been
            // laid out.
            cartao.Measure(new Size(Math.Max(1, cartao.ActualWidth + cartao.Margin.Left + cartao.Margin.Right), double.PositiveInfinity));
            alvo = cartao.DesiredSize.Height - cartao.Margin.Top - cartao.Margin.Bottom;
        }

        // Goes straight to the end state when animation is off, or when either height is zero or
        // less, such as a card that hasn't been laid out yet.
        if (!animar || de <= 0 || alvo <= 0)
        {
            cartao.Height = recolher ? alvo : double.NaN;
            return;
        }

        var anim = new DoubleAnimation(de, alvo, TimeSpan.FromMilliseconds(200))
        {
            // Trava a altura no valor de destino, sem depender do preenchimento da animação.
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        anim.Completed += (_, _) =>
        {
            // A newer click wins, so a finished animation from the opposite direction must not
            // overwrite its height.
            if (c.Recolhido != recolher) return; // virou para o outro lado no meio da animação
            cartao.Height = recolher ? alvo : double.NaN;
        };
        // Set the final height as the local value before starting, because FillBehavior.Stop drops
        // the animated value when it ends. Without this the card would jump back to its old height
        // for a frame.
        cartao.Height = recolher ? alvo : double.NaN;
        cartao.BeginAnimation(FrameworkElement.HeightProperty, anim);
    }

    // Altura do topo do cartão até o fim do cabeçalho (título), em px lógicos. O título é o
    // primeiro texto visível de fonte 15 ou maior (senão, o primeiro texto). Elementos pequenos
    // que começam acima da base do título e terminam até 60 px abaixo dela aumentam o cabeçalho.
    // Sem título identificável, 60. Ceiling garante que não corta por fração.
    static double AlturaCabecalho(Border cartao)
    {
        // Forces layout so the ActualHeight and TranslatePoint values read below are current, even
        // right after the card was rebuilt.
        cartao.UpdateLayout();
        var textos = Descendentes(cartao).OfType<TextBlock>().Where(t => t.IsVisible).ToList();
        var titulo = textos.FirstOrDefault(t => t.FontSize >= 15) // o título: primeiro texto de fonte 15 ou maior
                     ?? textos.FirstOrDefault();                  // senão, o primeiro texto
        // Keeps at least 16 px below the header, plus the bottom border. For example, title bottom
        // 40, an icon from 10 to 52, Padding.Bottom 12 and border 1 give Ceiling(52 + 16 + 1) =
        // 69.
        double topoInterno = Math.Max(cartao.Padding.Bottom, 16) + cartao.BorderThickness.Bottom;
        if (titulo == null) return 60;
        double fundo;
        // TranslatePoint throws when the title has no common visual ancestor with the card. In
        // that case the fallback height of 60 is used.
        try { fundo = titulo.TranslatePoint(new Point(0, titulo.ActualHeight), cartao).Y; }
        catch { return 60; }
        double fim = fundo;
        foreach (var el in Descendentes(cartao).OfType<FrameworkElement>())
        {
            if (!el.IsVisible || el.ActualHeight <= 0 || el.ActualHeight > 120) continue; // ignora elementos ocultos, vazios ou altos demais
            bool inflate = el is TextBlock || el is Image || el is Canvas || el is Button || el is System.Windows.Shapes.Shape || el is Border;
            if (!inflate) continue;
            try
            {
                double top = el.TranslatePoint(new Point(0, 0), cartao).Y;
                double bot = top + el.ActualHeight;
                // Anything that starts at or below the title's bottom, with 4 px of tolerance,
                // belongs to the body and never grows the header.
                if (top >= fundo - 4) continue;
                if (bot <= fim) continue;
                if (bot > fundo + 60) continue;
                fim = bot;
            }
            catch { }
        }
        return Math.Ceiling(fim + topoInterno);
    }

    // Os elementos por dentro de um elemento visual (busca em profundidade).
    static IEnumerable<DependencyObject> Descendentes(DependencyObject raiz)
    {
        // Depth-first, in pre-order. The root itself is never yielded.
        int n = VisualTreeHelper.GetChildrenCount(raiz);
        for (int i = 0; i < n; i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);
            yield return filho;
            foreach (var d in Descendentes(filho)) yield return d;
        }
    }
}
