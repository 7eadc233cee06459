/*
 * Shows every Windows service as a reusable row in an observable collection, refreshed in place
 * from ServicosService.Snapshot on a worker thread and displayed through a ListCollectionView that
 * filters by state, startup type and search text. Selecting a row fills the detail panel and loads
 * its dependencies in the background. Single actions and batch actions on checked rows go through
 * ElevacaoService.ExecutarAsync, and each action then triggers a fresh read. The view shares a few
 * flags: _buscando serializes reads, _ocupado disables every action while one runs, and
 * _selMarcando and _selLote stop the checkbox events from feeding back into each other.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// "Serviços": todos os serviços do Windows (ServicosService.Snapshot), com busca, filtro por
/// estado e por tipo de inicialização, a explicação de cada um e as ações pelo ElevacaoService:
/// iniciar, parar, reiniciar, mudar e desfazer o tipo de inicialização, um a um ou nos marcados.
/// Os essenciais só podem ser iniciados. A lista é atualizada de 10 em 10 segundos.
/// </summary>
public partial class ServicosView : UserControl
{
    /// <summary>
    /// Rows are matched by Chave on each refresh and reused rather than rebuilt, so a row's Sel
    /// checkbox and the list selection survive the 10 second reload.
    /// </summary>
    readonly ObservableCollection<ServicoLinha> _linhas = new();
    readonly ListCollectionView _view;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// _buscando drops overlapping reads and _ocupado allows one action at a time. _selMarcando
    /// makes the "all" checkbox ignore clicks while its state is being set from code, and _selLote
    /// stops per-row recounts during a mass check.
    /// </summary>
    bool _buscando, _ocupado, _selMarcando, _selLote;
    /// <summary>
    /// Chave of the service last shown in the detail panel. It tells a new selection apart from a
    /// refresh of the same row.
    /// </summary>
    string _selChave = "";

    // Texto, cor do texto e cor do fundo da pílula de nível.
    static readonly Dictionary<string, (string Texto, string Cor, string Fundo)> Niveis = new()
    {
        ["Essencial"] = ("ESSENCIAL", "#FF6B70", "#2B1519"),
        ["Cuidado"] = ("CUIDADO", "#F5C04A", "#2A2210"),
        ["Opcional"] = ("OPCIONAL", "#5FD37A", "#14261A"),
        ["Terceiro"] = ("OUTRO PROGRAMA", "#C4B5FD", "#211A33"),
    };
    // Texto, cor e ordem de cada tipo de inicialização.
    static readonly Dictionary<string, (string Texto, string Cor, int Ordem)> Inicios = new()
    {
        ["Automatico"] = ("Automático", "#4FC3E8", 0),
        ["Atrasado"] = ("Automático (atrasado)", "#4FC3E8", 1),
        ["Manual"] = ("Manual", "#E6E8EB", 2),
        ["Desativado"] = ("Desativado", "#FF8A8E", 3),
        ["Sistema"] = ("Sistema", "#8B929B", 4),
    };

    public ServicosView()
    {
        InitializeComponent();

        // Filtrar runs once per row on every Refresh.
        _view = new ListCollectionView(_linhas) { Filter = Filtrar };
        // Estado e início mudam a cada atualização: o filtro acompanha sem recriar a lista.
        _view.LiveFilteringProperties.Add(nameof(ServicoLinha.Estado));
        _view.LiveFilteringProperties.Add(nameof(ServicoLinha.Inicio));
        // Live filtering re-tests a row when its Estado or Inicio changes, so a service that stops
        // leaves the "Rodando" filter on the next read without a manual Refresh.
        _view.IsLiveFiltering = true;
        // The default order sorts by display name only.
        DefinirOrdem("Nome");
        lbServicos.ItemsSource = _view;

        _timer.Tick += (_, _) =>
        {
            // The timer stops itself when the view is hidden. Only Loaded (once rows exist) or
            // LoadDataAsync start it again.
            if (!IsVisible) { _timer.Stop(); return; }
            // Fire and forget is acceptable here because AtualizarAsync catches its own errors and
            // returns at once if a read is already running.
            _ = AtualizarAsync();
        };
        // The first start comes from LoadDataAsync. Loaded only restarts a view that has already
        // been filled once.
        Loaded += (_, _) => { if (_linhas.Count > 0) _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();

        lbServicos.SelectionChanged += (_, _) => AtualizarDetalhe();
        btnSrvAtualizar.Click += (_, _) => _ = AtualizarAsync();
        cbSrvEstado.SelectionChanged += (_, _) => Refiltrar();
        cbSrvInicio.SelectionChanged += (_, _) => Refiltrar();
        tbSrvBusca.TextChanged += (_, _) =>
        {
            txtSrvBuscaDica.Visibility = string.IsNullOrEmpty(tbSrvBusca.Text) ? Visibility.Visible : Visibility.Collapsed;
            Refiltrar();
        };
        btnSrvOrdNome.Click += (_, _) => DefinirOrdem("Nome");
        btnSrvOrdEstado.Click += (_, _) => DefinirOrdem("Estado");
        btnSrvOrdInicio.Click += (_, _) => DefinirOrdem("Inicio");

        btnSrvIniciar.Click += async (_, _) => await AcaoAsync("Iniciar", null);
        btnSrvParar.Click += async (_, _) => await AcaoAsync("Parar", null);
        btnSrvReiniciar.Click += async (_, _) => await AcaoAsync("Reiniciar", null);
        btnSrvAplicarTipo.Click += async (_, _) =>
        {
            // The Tag of each combo item is the startup key, for example "Manual", and it is
            // passed through as the tipo parameter.
            if ((cbSrvTipo.SelectedItem as ComboBoxItem)?.Tag is string tipo) await AcaoAsync("Inicio", tipo);
        };
        btnSrvDesfazer.Click += async (_, _) =>
        {
            if (lbServicos.SelectedItem is not ServicoLinha l) return;
            // Undo runs without a confirmation prompt, unlike stop and disable.
            await ExecutarAsync("servico-desfazer", new { Nome = l.Nome }, txtSrvDetResultado,
                "Inicialização devolvida ao que era antes do BelvaTia.");
        };

        chkSrvTodos.Click += (_, _) =>
        {
            if (_selMarcando) return;
            // Checks every visible row if any of them is unchecked, and otherwise unchecks them
            // all. With 3 of 5 visible rows checked, marcar is true. Rows hidden by the filter are
            // never touched.
            bool marcar = _view.Cast<ServicoLinha>().Any(x => !x.Sel);
            SelecionarTodos(marcar);
        };
        btnSrvLimparSel.Click += (_, _) => SelecionarTodos(false);
        // Checked and Unchecked bubble up from the row checkboxes inside the list. During
        // SelecionarTodos the recount is skipped, so it runs once at the end instead of once per
        // row.
        lbServicos.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
            new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
        lbServicos.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
            new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
        btnSrvLoteIniciar.Click += async (_, _) => await LoteAsync("Iniciar");
        btnSrvLoteParar.Click += async (_, _) => await LoteAsync("Parar");
        btnSrvLoteReiniciar.Click += async (_, _) => await LoteAsync("Reiniciar");
    }

    /// <summary>
    /// Reads the list first and only then starts the periodic refresh.
    /// </summary>
    public async Task LoadDataAsync()
    {
        await AtualizarAsync();
        _timer.Start();
    }

    void Texto(TextBlock t, string texto, string recurso)
    {
        t.Text = texto;
        // FindResource throws if the brush key is missing from the resources.
        t.Foreground = (Brush)FindResource(recurso);
    }

    /// <summary>
    /// Unknown keys come back unchanged as their own label.
    /// </summary>
    static string InicioTexto(string inicio) => Inicios.TryGetValue(inicio, out var i) ? i.Texto : inicio;

    /// <summary>
    /// Maps the service-manager state string to a label, a color and a sort rank: 0 for running, 1
    /// for transitional or paused, 2 for stopped or anything else. Sorting by Estado therefore puts
    /// running services first.
    /// </summary>
    static (string Texto, string Cor, int Ordem) EstadoVisual(string estado) => estado switch
    {
        "Running" => ("EM EXECUÇÃO", "#5FD37A", 0),
        "Start Pending" => ("INICIANDO", "#F5C04A", 1),
        "Stop Pending" => ("PARANDO", "#F5C04A", 1),
        "Paused" => ("PAUSADO", "#F5C04A", 1),
        "Stopped" => ("PARADO", "#8B929B", 2),
        _ => (estado.ToUpperInvariant(), "#8B929B", 2),
    };

    async Task AtualizarAsync()
    {
        // Uma atualização por vez: a que chega durante outra é descartada.
        if (_buscando) return;
        // The check and the set both happen on the UI thread before the first await, so two ticks
        // cannot both get past the guard.
        _buscando = true;
        try
        {
            // The snapshot runs on the thread pool. The await resumes on the UI thread, which is
            // where _linhas may be modified.
            var lista = await Task.Run(ServicosService.Snapshot);
            AtualizarTabela(lista);
            AtualizarSelInfo();
            AtualizarDetalhe();
        }
        catch (Exception e) { txtSrvRodape.Text = "ERRO AO LER OS SERVIÇOS: " + e.Message; }
        finally { _buscando = false; }
    }

    void AtualizarTabela(List<ServicosService.Servico> lista)
    {
        // As linhas são reaproveitadas pela Chave, então a marcação e a seleção sobrevivem.
        var porChave = _linhas.ToDictionary(x => x.Chave);
        // vistos drops repeated Chave values within one snapshot, where the first one wins, and
        // later marks which existing rows to keep.
        var vistos = new HashSet<string>();
        foreach (var s in lista)
        {
            if (!vistos.Add(s.Chave)) continue;
            bool nova = !porChave.TryGetValue(s.Chave, out var ln);
            ln ??= new ServicoLinha { Chave = s.Chave };
            // An unknown level borrows the look of "Cuidado", but Nivel keeps the raw value, so
            // the Essencial checks are unaffected.
            var (nTexto, nCor, nFundo) = Niveis.TryGetValue(s.Nivel, out var nv) ? nv : Niveis["Cuidado"];
            var (eTexto, eCor, eOrdem) = EstadoVisual(s.Estado);
            // An unknown startup type shows its raw text in gray with rank 4, sorting together
            // with "Sistema".
            var (iTexto, iCor, iOrdem) = Inicios.TryGetValue(s.Inicio, out var ini) ? ini : (s.Inicio, "#8B929B", 4);
            ln.Nome = s.Nome;
            ln.Exibicao = s.Exibicao;
            // Example: Nome "abc" with empty Empresa and Origem "Windows" gives "abc  ·  Windows".
            // A third-party service with no company shows just "abc".
            ln.Linha2 = s.Nome + (s.Empresa != "" ? "  ·  " + s.Empresa : s.Origem == "Windows" ? "  ·  Windows" : "");
            ln.DescricaoWin = s.DescricaoWin;
            ln.Resumo = s.Resumo;
            ln.SeDesativar = s.SeDesativar;
            ln.Nivel = s.Nivel;
            ln.NivelTexto = nTexto; ln.NivelCor = nCor; ln.NivelFundo = nFundo;
            ln.Estado = s.Estado;
            ln.EstadoTexto = eTexto; ln.EstadoCor = eCor; ln.EstadoOrdem = eOrdem;
            ln.Inicio = s.Inicio;
            ln.InicioTexto = iTexto; ln.InicioCor = iCor; ln.InicioOrdem = iOrdem;
            ln.Origem = s.Origem;
            // Categoria is filled from Origem as well.
            ln.Categoria = s.Origem;
            ln.Empresa = s.Empresa;
            ln.Executavel = s.Executavel;
            ln.Comando = s.Comando;
            ln.Conta = s.Conta;
            ln.Pid = s.Pid;
            ln.Compartilhado = s.Compartilhado;
            ln.MemMB = s.MemMB;
            // Existing rows are not added again; only Notificar is called on them.
            if (nova) _linhas.Add(ln); else ln.Notificar();
        }
        // Walks backwards so that RemoveAt does not shift the rows not yet checked.
        for (int i = _linhas.Count - 1; i >= 0; i--)
            if (!vistos.Contains(_linhas[i].Chave)) _linhas.RemoveAt(i);

        txtSrvCarregando.Visibility = Visibility.Collapsed;
        // The four counters come from the whole snapshot and ignore the filter. The footer's "NA
        // LISTA" uses _view.Count, which is counted after filtering.
        txtSrvQtdTotal.Text = lista.Count.ToString();
        txtSrvQtdRodando.Text = lista.Count(s => s.Estado == "Running").ToString();
        txtSrvQtdAuto.Text = lista.Count(s => s.Inicio is "Automatico" or "Atrasado").ToString();
        txtSrvQtdTerceiros.Text = lista.Count(s => s.Origem == "Terceiro").ToString();
        txtSrvRodape.Text = $"{lista.Count} SERVIÇOS LIDOS  //  {_view.Count} NA LISTA  //  ATUALIZADO ÀS {DateTime.Now:HH:mm:ss}"
            + (ElevacaoService.EhAdmin() ? "" : "  //  ALTERAR PEDE PERMISSÃO DE ADMINISTRADOR (UAC)");
    }

    // ---------- filtro e ordem ----------

    static string Escolha(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "Todos";

    bool Filtrar(object o)
    {
        if (o is not ServicoLinha l) return false;
        bool porEstado = Escolha(cbSrvEstado) switch
        {
            "Rodando" => l.Estado == "Running",
            "Parados" => l.Estado == "Stopped",
            _ => true,
        };
        // "Automatico" also accepts delayed start.
        bool porInicio = Escolha(cbSrvInicio) switch
        {
            "Automatico" => l.Inicio is "Automatico" or "Atrasado",
            "Manual" => l.Inicio == "Manual",
            "Desativado" => l.Inicio == "Desativado",
            _ => true,
        };
        if (!porEstado || !porInicio) return false;
        // The search is trimmed, and an empty query keeps every row. Otherwise it is a
        // case-insensitive substring match over name, display name, Windows description and
        // company.
        string q = tbSrvBusca.Text.Trim();
        return q == ""
            || l.Nome.Contains(q, StringComparison.OrdinalIgnoreCase)
            || l.Exibicao.Contains(q, StringComparison.OrdinalIgnoreCase)
            || l.DescricaoWin.Contains(q, StringComparison.OrdinalIgnoreCase)
            || l.Empresa.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    void Refiltrar()
    {
        // After Refresh the selected row may have been filtered out, so the detail panel and the
        // checkbox summary are recomputed.
        _view.Refresh();
        AtualizarSelInfo();
        AtualizarDetalhe();
    }

    void DefinirOrdem(string ordem)
    {
        // DeferRefresh applies all the sort changes in a single re-sort when the block ends.
        using (_view.DeferRefresh())
        {
            _view.SortDescriptions.Clear();
            _view.LiveSortingProperties.Clear();
            // "Nome" maps to no primary key, so that order sorts only by Exibicao, the display
            // name.
            string chave = ordem switch { "Estado" => nameof(ServicoLinha.EstadoOrdem), "Inicio" => nameof(ServicoLinha.InicioOrdem), _ => "" };
            if (chave != "")
            {
                _view.SortDescriptions.Add(new SortDescription(chave, ListSortDirection.Ascending));
                _view.LiveSortingProperties.Add(chave);
            }
            // Exibicao is always the last key, breaking ties within the same state or startup
            // rank.
            _view.SortDescriptions.Add(new SortDescription(nameof(ServicoLinha.Exibicao), ListSortDirection.Ascending));
            _view.LiveSortingProperties.Add(nameof(ServicoLinha.Exibicao));
            _view.IsLiveSorting = true;
        }
        btnSrvOrdNome.Tag = ordem == "Nome" ? "ativo" : "";
        btnSrvOrdEstado.Tag = ordem == "Estado" ? "ativo" : "";
        btnSrvOrdInicio.Tag = ordem == "Inicio" ? "ativo" : "";
    }

    // ---------- detalhe ----------

    void AtualizarDetalhe()
    {
        // Clearing _selChave makes a later reselection of the same service reload its
        // dependencies.
        if (lbServicos.SelectedItem is not ServicoLinha l)
        {
            _selChave = "";
            pnlSrvVazio.Visibility = Visibility.Visible;
            svSrvDetalhe.Visibility = Visibility.Collapsed;
            return;
        }
        pnlSrvVazio.Visibility = Visibility.Collapsed;
        svSrvDetalhe.Visibility = Visibility.Visible;
        // A periodic refresh of the same service keeps the last action's result text and the
        // user's pending startup choice.
        if (l.Chave != _selChave)
        {
            // Outro serviço: o resultado da ação anterior sai e as dependências são lidas de novo.
            _selChave = l.Chave;
            txtSrvDetResultado.Text = "";
            _ = DependenciasAsync(l);
            cbSrvTipo.SelectedItem = null;
            // Preselects the combo item whose Tag equals the current startup type. If none
            // matches, the combo stays empty.
            foreach (ComboBoxItem it in cbSrvTipo.Items)
                if (it.Tag as string == l.Inicio) cbSrvTipo.SelectedItem = it;
        }

        txtSrvDetTitulo.Text = l.Exibicao;
        txtSrvDetNome.Text = l.Nome;
        txtSrvDetNivel.Text = l.NivelTexto;
        txtSrvDetNivel.Foreground = UiUtil.Cor(l.NivelCor);
        bdSrvDetNivel.Background = UiUtil.Cor(l.NivelFundo);
        txtSrvDetEstado.Text = l.EstadoTexto;
        txtSrvDetEstado.Foreground = UiUtil.Cor(l.EstadoCor);
        txtSrvDetInicio.Text = l.InicioTexto;
        txtSrvDetInicio.Foreground = UiUtil.Cor(l.InicioCor);

        // The summary falls back to the Windows description, then to a fixed text.
        txtSrvDetResumo.Text = l.Resumo != "" ? l.Resumo : l.DescricaoWin != "" ? l.DescricaoWin : "O Windows não traz descrição para este serviço.";
        txtSrvDetDescricao.Text = l.DescricaoWin;
        // The Windows description gets its own block only when a summary already took the main
        // text and both exist.
        pnlSrvDetDescricao.Visibility = l.Resumo != "" && l.DescricaoWin != "" ? Visibility.Visible : Visibility.Collapsed;

        bool essencial = l.Nivel == "Essencial";
        txtSrvDetAviso.Text = "Se parar ou desativar: " + l.SeDesativar
            + (essencial ? " Por isso o BelvaTia só permite iniciá-lo." : "");
        txtSrvDetAviso.Foreground = UiUtil.Cor(l.NivelCor);
        bdSrvDetAviso.BorderBrush = UiUtil.Cor(l.NivelCor);
        bdSrvDetAviso.Background = UiUtil.Cor(l.NivelFundo);

        txtSrvDetPrograma.Text = l.Executavel != "" ? l.Executavel : "Sem programa informado";
        txtSrvDetPrograma.ToolTip = l.Comando;
        txtSrvDetEmpresa.Text = l.Empresa != "" ? "Fabricante: " + l.Empresa : l.Origem == "Windows" ? "Fabricante: Microsoft (Windows)" : "Fabricante não informado";
        txtSrvDetConta.Text = l.Conta != "" ? "Roda como: " + l.Conta : "";
        // Example: Compartilhado 3 adds "dividido com mais 2 serviço(s)".
        txtSrvDetProcesso.Text = l.Pid > 0
            ? $"Processo {l.Pid}  ·  {l.MemMB:N1} MB" + (l.Compartilhado > 1 ? $"  ·  dividido com mais {l.Compartilhado - 1} serviço(s)" : "")
            : "Não está rodando";

        // A non-null result means a previous startup type was recorded for this service, which
        // enables undo.
        var orig = ServicosService.InicioOriginal(l.Nome);
        bdSrvDesfazer.Visibility = orig != null ? Visibility.Visible : Visibility.Collapsed;
        if (orig != null)
            txtSrvDesfazer.Text = $"O BelvaTia mudou a inicialização em {orig.Em:dd/MM/yyyy HH:mm}. Antes era: {InicioTexto(orig.Inicio)}.";

        // Os essenciais só podem ser iniciados (ServicosService.Acao recusa o resto).
        bool rodando = l.Estado == "Running";
        btnSrvIniciar.IsEnabled = !_ocupado && !rodando;
        // Stop stays enabled for pending and paused services; only "Stopped" disables it.
        btnSrvParar.IsEnabled = !_ocupado && !essencial && l.Estado != "Stopped";
        btnSrvReiniciar.IsEnabled = !_ocupado && !essencial && rodando;
        cbSrvTipo.IsEnabled = btnSrvAplicarTipo.IsEnabled = !_ocupado && !essencial;
        btnSrvDesfazer.IsEnabled = !_ocupado && !essencial;
    }

    async Task DependenciasAsync(ServicoLinha l)
    {
        txtSrvDetDepende.Text = txtSrvDetNecessario.Text = "...";
        // Dependencies are read on the thread pool because the call can be slow.
        var (de, para) = await Task.Run(() => ServicosService.Dependencias(l.Nome));
        // Discards the answer if the user picked another row meanwhile. Rows are reused across
        // refreshes, so the same service still compares equal.
        if (lbServicos.SelectedItem != l) return;
        txtSrvDetDepende.Text = de.Count > 0 ? string.Join("\n", de) : "Nenhum";
        txtSrvDetNecessario.Text = para.Count > 0 ? string.Join("\n", para) : "Nenhum";
    }

    // ---------- ações ----------

    static bool Confirmar(string titulo, string msg) =>
        MessageBox.Show(msg, titulo, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    async Task AcaoAsync(string operacao, string? tipo)
    {
        if (lbServicos.SelectedItem is not ServicoLinha l) return;
        // Stopping and setting "Desativado" both count as switching off. Any level except
        // "Opcional" then asks for confirmation and shows SeDesativar.
        bool desliga = operacao == "Parar" || (operacao == "Inicio" && tipo == "Desativado");
        if (desliga && l.Nivel != "Opcional"
            && !Confirmar("Serviço", $"{(operacao == "Parar" ? "Parar" : "Desativar")} {l.Exibicao}?\r\n\r\n{l.SeDesativar}")) return;
        string feito = operacao switch
        {
            "Iniciar" => "Serviço iniciado.",
            "Parar" => "Serviço parado.",
            "Reiniciar" => "Serviço reiniciado.",
            _ => $"Inicialização mudada para {InicioTexto(tipo ?? "")}.",
        };
        // The anonymous object is the parameter set handed to ElevacaoService.
        await ExecutarAsync("servico", new { Nome = l.Nome, Operacao = operacao, Tipo = tipo }, txtSrvDetResultado, feito);
    }

    /// <summary>Manda a ação ao ElevacaoService (UAC quando não é administrador) e relê a lista.</summary>
    async Task ExecutarAsync(string acao, object parametros, TextBlock alvo, string feito)
    {
        // A second action while one is running is ignored without any message.
        if (_ocupado) return;
        _ocupado = true;
        // Updates run before the await so every action button is disabled while the call is
        // pending.
        AtualizarDetalhe();
        AtualizarSelInfo();
        Texto(alvo, "Aplicando...", "TextSecondaryBrush");
        try
        {
            var r = await ElevacaoService.ExecutarAsync(acao, parametros);
            if (!r.Ok) Texto(alvo, "Não foi possível: " + r.Erro, "DangerBrush");
            else if (acao == "servico-lote")
            {
                // A null Dados yields an empty list and the text "0 serviço(s)". Only the first
                // failure is described. Example: 5 results with 2 failures gives "3 ok, 2
                // falha(s)." followed by that name and error.
                var res = r.Dados?.ToObject<List<ServicosService.ResultadoAcao>>() ?? new();
                var falhas = res.Where(x => !x.Ok).ToList();
                if (falhas.Count == 0) Texto(alvo, $"{res.Count} serviço(s): {feito}", "SuccessBrush");
                else Texto(alvo, $"{res.Count - falhas.Count} ok, {falhas.Count} falha(s). {falhas[0].Nome}: {falhas[0].Erro}", "WarningBrush");
            }
            else Texto(alvo, feito, "SuccessBrush");
        }
        catch (Exception e) { Texto(alvo, "Erro: " + e.Message, "DangerBrush"); }
        finally
        {
            // _ocupado is cleared before the reread so the buttons come back even if the action
            // failed.
            _ocupado = false;
            AtualizarDetalhe();
            AtualizarSelInfo();
        }
        // The list is reread after every attempt, successful or not, so states and startup types
        // reflect what actually happened.
        await AtualizarAsync();
    }

    // ---------- marcados ----------

    List<ServicoLinha> Marcados() => _linhas.Where(l => l.Sel).ToList();

    void AtualizarSelInfo()
    {
        // Counts checked rows across the whole list, including rows hidden by the filter, while
        // the "all" checkbox below looks only at visible rows.
        var sel = Marcados();
        int essenciais = sel.Count(l => l.Nivel == "Essencial");
        btnSrvLoteIniciar.IsEnabled = !_ocupado && sel.Count > 0;
        // Stop and restart need at least one non-essential row. With 3 rows checked, all
        // essential, only Iniciar is enabled.
        btnSrvLoteParar.IsEnabled = btnSrvLoteReiniciar.IsEnabled = !_ocupado && sel.Count > essenciais;
        btnSrvLimparSel.IsEnabled = sel.Count > 0;
        txtSrvSelInfo.Text = sel.Count == 0 ? ""
            : essenciais > 0 ? $"{sel.Count} marcado(s)  ·  {essenciais} essencial(is): só podem ser iniciados"
            : $"{sel.Count} marcado(s)";

        _selMarcando = true;
        try
        {
            var lista = _view.Cast<ServicoLinha>().ToList();
            int marcados = lista.Count(l => l.Sel);
            // Three states: true when every visible row is checked, false when none are (including
            // an empty view), and null (indeterminate) for a mix.
            chkSrvTodos.IsChecked = lista.Count > 0 && marcados == lista.Count ? true : marcados == 0 ? false : null;
        }
        finally { _selMarcando = false; }
    }

    void SelecionarTodos(bool marcar)
    {
        // Only visible rows change. The flag keeps the bubbling Checked and Unchecked handlers
        // from recounting once per row.
        _selLote = true;
        try { foreach (var l in _view.Cast<ServicoLinha>().ToList()) l.Sel = marcar; }
        finally { _selLote = false; }
        AtualizarSelInfo();
    }

    async Task LoteAsync(string operacao)
    {
        var sel = Marcados();
        // Parar e reiniciar pulam os essenciais, que o ServicosService recusaria.
        var alvos = operacao == "Iniciar" ? sel : sel.Where(l => l.Nivel != "Essencial").ToList();
        // If every checked row is essential and the action is stop or restart, nothing happens and
        // no message is shown.
        if (alvos.Count == 0) return;
        if (operacao != "Iniciar")
        {
            // Lists at most 8 names. With 11 targets the text ends with ", e mais 3".
            string lista = string.Join(", ", alvos.Take(8).Select(l => l.Exibicao));
            if (alvos.Count > 8) lista += $", e mais {alvos.Count - 8}";
            string msg = $"{(operacao == "Parar" ? "Parar" : "Reiniciar")} {alvos.Count} serviço(s)?\r\n\r\n{lista}";
            // Tells the user how many essential rows were left out of the batch.
            if (sel.Count > alvos.Count) msg += $"\r\n\r\n{sel.Count - alvos.Count} essencial(is) serão pulados.";
            if (!Confirmar("Serviços marcados", msg)) return;
        }
        string feito = operacao switch { "Iniciar" => "iniciados.", "Parar" => "parados.", _ => "reiniciados." };
        // The batch result goes to its own text block, not the detail panel.
        await ExecutarAsync("servico-lote", new { Nomes = alvos.Select(l => l.Nome).ToList(), Operacao = operacao }, txtSrvLoteResultado, feito);
    }
}
