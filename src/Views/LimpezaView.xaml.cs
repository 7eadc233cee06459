/*
 * Drives the cleaning page: it measures junk categories through LimpezaService, shows them in two
 * sorted columns split into basic and deep rows, lets the user tick them, deletes the ticked ones
 * and reports freed space per row and overall. Two side panels list heavy background processes
 * through OtimizacaoService, which can be stopped and reopened, and startup entries through
 * StartupService, which can be switched on or off. The string field _estado is shared state for
 * the cleaning flow: EscanearAsync refuses to start while it is Escaneando or Limpando, and
 * AtualizarResumo leaves the header alone in those states. The PRO licence is read fresh on each
 * check and gates deep categories and startup changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using System.ComponentModel;
using BelvaTia.Models;
using BelvaTia.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Resources;

namespace BelvaTia.Views;

// Página "Limpeza" do BelvaTia.
public partial class LimpezaView : UserControl
{
    /// <summary>
    /// Culture used by N0, so counts get pt-BR digit grouping; for example, 12345 shows as 12.345.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Category ids that go in the deep column even when the scan marks them neither Admin nor
    /// Cuidado; see CategoriaProfunda.
    /// </summary>
    private static readonly HashSet<string> IdsProfunda = new()
    {
        "temp_windows", "windows_update", "otimizacao_entrega",
        "relatorios", "dumps", "logs", "shaders", "lixeira",
    };

    /// <summary>
    /// Backing rows for the two columns. AdicionarLinha matches rows by Id and is the only place
    /// that adds them, so an id appears at most once per collection.
    /// </summary>
    private readonly ObservableCollection<LimpezaLinha> _basicas = new();
    private readonly ObservableCollection<LimpezaLinha> _profundas = new();
    /// <summary>
    /// Sorted views over the collections, largest Bytes first. They do not re-sort when a row's
    /// Bytes changes, which is why EscanearAsync and Concluir call Refresh after updating sizes.
    /// </summary>
    private readonly ListCollectionView _viewBasica;
    private readonly ListCollectionView _viewProfunda;
    private string _estado = "Novo"; // Novo | Escaneando | Pronto | Concluido | Limpando
    /// <summary>
    /// Free bytes on the system disk, captured just before a cleaning run and used by Concluir for
    /// the before/after text.
    /// </summary>
    private double _discoAntes;

    /// <summary>
    /// _bp holds the rows of the latest process analysis and is replaced on each analysis.
    /// _bpHistorico accumulates what each stop run ended until BpReabrir hands it back and clears
    /// it. _bpOcupado keeps analysis and stopping from overlapping.
    /// </summary>
    private List<BpLinha> _bp = new();
    private readonly List<BpHistoricoItem> _bpHistorico = new();
    private bool _bpOcupado;
    /// <summary>
    /// _inicio holds the startup rows of the latest analysis. _inicioOcupado blocks a second
    /// analysis and, when set, makes InicioAlternarAsync ignore Ligado changes the class makes
    /// itself.
    /// </summary>
    private List<InicioLinha> _inicio = new();
    private bool _inicioOcupado;

    public LimpezaView()
    {
        InitializeComponent();

        // Both columns sort by Bytes in descending order, so the biggest categories come first.
        _viewBasica = new ListCollectionView(_basicas);
        _viewBasica.SortDescriptions.Add(new SortDescription(nameof(LimpezaLinha.Bytes), ListSortDirection.Descending));
        icLimpCats.ItemsSource = _viewBasica;
        _viewProfunda = new ListCollectionView(_profundas);
        _viewProfunda.SortDescriptions.Add(new SortDescription(nameof(LimpezaLinha.Bytes), ListSortDirection.Descending));
        icLimpProfunda.ItemsSource = _viewProfunda;

        btnLimpLimpar.Click += async (_, _) => await LimparAsync();
        // Resetting _estado to Novo lets a new scan rebuild the header. DefinirOcupado disables
        // this button while a scan or cleaning runs.
        btnLimpEscanear.Click += async (_, _) => { _estado = "Novo"; await EscanearAsync(); };
        btnLimpMarcarRec.Click += (_, _) => Marcar("Rec");
        btnLimpMarcarTudo.Click += (_, _) => Marcar("Tudo");
        btnLimpMarcarNada.Click += (_, _) => Marcar("Nada");
        // Both subscribe buttons navigate only when the control sits inside MainWindow; anywhere
        // else the click does nothing.
        btnLimpProAssinar.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is MainWindow w) w.Navegar("Conta");
        };
        // Marcar/desmarcar uma categoria recalcula o resumo, menos durante o escaneio/limpeza.
        icLimpCats.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AoClicarCategoria));
        icLimpProfunda.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AoClicarCategoria));

        // Clearing the previous result text before analysing keeps an old stop or reopen message
        // from sitting next to a new list.
        btnBpAnalisar.Click += async (_, _) => { txtBpResultado.Text = ""; await BpAnalisarAsync(); };
        btnBpEncerrar.Click += async (_, _) => await BpEncerrarAsync();
        btnBpReabrir.Click += (_, _) => BpReabrir();
        btnInicioAnalisar.Click += async (_, _) => { txtInicioResultado.Text = ""; await InicioAnalisarAsync(); };
        btnInicioProAssinar.Click += (_, _) => { if (Window.GetWindow(this) is MainWindow w) w.Navegar("Conta"); };
    }

    /// <summary>
    /// Entry point when the page is shown. It refreshes the disk and licence display every time,
    /// but scans automatically only while nothing has been scanned yet, that is, state Novo with
    /// both columns empty. A scan that failed before adding any row leaves that condition true, so
    /// the next load tries again.
    /// </summary>
    public async Task LoadDataAsync()
    {
        AtualizarDisco();
        AtualizarProEstado();
        if (_estado == "Novo" && _basicas.Count == 0 && _profundas.Count == 0)
            await EscanearAsync();
    }

    /// <summary>
    /// Reads the local licence on every access; no value is cached here, so each check sees the
    /// current licence.
    /// </summary>
    private static bool EhPro { get { var l = LicencaService.GetLicencaLocal(); return l != null && l.Ativa; } }
    /// <summary>
    /// A category is deep when it needs administrator rights, is flagged Cuidado or is listed in
    /// IdsProfunda. The two overloads apply the same test to scan results and to catalogue entries.
    /// </summary>
    private static bool CategoriaProfunda(LimpezaService.ScanResultado r) => r.Admin || r.Nivel == "Cuidado" || IdsProfunda.Contains(r.Id);
    private static bool CategoriaProfunda(LimpezaService.Categoria c) => c.Admin || c.Nivel == "Cuidado" || IdsProfunda.Contains(c.Id);
    private static Brush Pincel(string hex) => UiUtil.Cor(hex);
    private static string Bytes(double b) => OtimizacaoService.FormatBytes(b);
    private static string N0(double v) => v.ToString("N0", PtBr);
    /// <summary>
    /// Basic rows followed by deep rows, evaluated lazily each time it is enumerated.
    /// </summary>
    private IEnumerable<LimpezaLinha> TodasLinhas => _basicas.Concat(_profundas);

    /// <summary>
    /// Shows the free and total space of the system disk and puts the used share on the progress
    /// bar. For example, 250 GB total with 75 GB free gives (1 - 75/250) * 100 = 70.0. A zero Total
    /// leaves the display untouched to avoid dividing by zero, but the value is still returned to
    /// callers.
    /// </summary>
    private LimpezaService.Disco AtualizarDisco()
    {
        var d = LimpezaService.DiscoSistema();
        if (d.Total > 0)
        {
            txtLimpDisco.Text = Bytes(d.Livre) + " livres de " + Bytes(d.Total);
            pbLimpDisco.Value = Math.Round((1 - d.Livre / d.Total) * 100, 1);
        }
        return d;
    }

    /// <summary>
    /// Applies the licence to both panels. It hides the PRO notices when licensed, enables deep
    /// rows only with PRO and unticks them without it, and lets a startup row be toggled only with
    /// PRO when the row is not protected.
    /// </summary>
    private void AtualizarProEstado()
    {
        bool pro = EhPro;
        bdLimpProAviso.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        bdLimpProBadge.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        foreach (var l in _profundas)
        {
            l.ProHabilitado = pro;
            if (!pro) l.Selecionado = false; // ProHabilitado vira IsEnabled=false no checkbox
        }
        bdInicioProAviso.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (_inicio.Count > 0)
        {
            foreach (var l in _inicio) l.ProHabilitado = pro && !l.Protegido;
            // Refresh regenerates the startup item containers so they show the new ProHabilitado
            // values.
            icInicio.Items.Refresh();
        }
    }

    // ---------------------------------------------------------------- processos

    private async Task BpAnalisarAsync()
    {
        // Returns at once while another analysis or a stop is running. The flag is released in
        // finally, even when the analysis fails.
        if (_bpOcupado) return;
        _bpOcupado = true;
        btnBpAnalisar.IsEnabled = false;
        txtBpResumo.Text = "Analisando...";
        txtBpResumo.Foreground = Pincel("#9AA1AA");
        try
        {
            // The process scan runs on the thread pool with the Escritorio profile. The await
            // resumes on the UI thread, so the controls below can be set directly.
            var analise = await Task.Run(() => OtimizacaoService.GetCandidatos("Escritorio"));
            _bp = analise.Itens;
            dgBpProc.ItemsSource = _bp;
            dgBpProc.Visibility = _bp.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stopping is offered only when the new list has rows.
            btnBpEncerrar.IsEnabled = _bp.Count > 0;
            runBpCount.Text = _bp.Count > 0 ? $"({_bp.Count})" : "";
            // MemoriaMB is summed across the listed processes and formatted by OtimizacaoService
            // for the summary.
            double total = _bp.Sum(i => i.MemoriaMB);
            txtBpResumo.Text = _bp.Count > 0
                ? $"{_bp.Count} programa(s) em segundo plano usando {OtimizacaoService.FormatMemoria(total)}. {analise.Protegidos} processos protegidos."
                : "Nada pesado rodando escondido no momento.";
            txtBpResumo.Foreground = Pincel(_bp.Count > 0 ? "#F2F3F5" : "#9AA1AA");
        }
        catch (Exception ex)
        {
            txtBpResumo.Text = "Não consegui analisar: " + ex.Message;
            txtBpResumo.Foreground = Pincel("#E5484D");
        }
        finally
        {
            _bpOcupado = false;
            btnBpAnalisar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stops the ticked processes after a confirmation and first saves the user's choices for the
    /// Escritorio profile. Nothing happens while a process job is running or when no row is ticked.
    /// </summary>
    private async Task BpEncerrarAsync()
    {
        if (_bpOcupado) return;
        var marcados = _bp.Where(b => b.Encerrar).ToList();
        if (marcados.Count == 0) return;
        double total = marcados.Sum(b => b.MemoriaMB);
        if (MessageBox.Show(
                $"Encerrar {marcados.Count} programa(s) e liberar cerca de {OtimizacaoService.FormatMemoria(total)}?\r\n\r\n" +
                "Nada é desinstalado: dá para reabrir tudo com um clique logo depois.",
                "Liberar memória", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _bpOcupado = true;
        btnBpEncerrar.IsEnabled = false;
        try
        {
            // Lembrar as escolhas: marcado = encerrar, desmarcado = manter da próxima vez.
            var nomesNaLista = _bp.Select(b => b.Nome).ToList();
            // The new keep list is every saved name not shown now, plus every shown name left
            // unticked, compared ignoring case. For example, saved {A, B} with B shown ticked and
            // C shown unticked gives {A, C}: B is dropped because the user chose to stop it.
            var manterNovo = _bp.Where(b => !b.Encerrar).Select(b => b.Nome);
            var existentes = OtimizacaoService.GetManter("Escritorio").Where(n => !nomesNaLista.Contains(n, StringComparer.OrdinalIgnoreCase));
            OtimizacaoService.SetManter("Escritorio", existentes.Concat(manterNovo));

            // Only the ticked rows are sent. Parou is appended to the history so several runs can
            // be reopened together.
            var r = await Task.Run(() => OtimizacaoService.Encerrar(marcados));
            _bpHistorico.AddRange(r.Parou);
            btnBpReabrir.IsEnabled = _bpHistorico.Count > 0;
            string txt = $"{r.Encerrado} programa(s) encerrado(s), ~{OtimizacaoService.FormatMemoria(r.Liberado)} liberados.";
            // Names that could not be closed are listed, and the message then takes a different
            // colour from the full-success case.
            if (r.Falharam.Count > 0) txt += " Não fechou: " + string.Join(", ", r.Falharam) + ".";
            txtBpResultado.Text = txt;
            txtBpResultado.Foreground = Pincel(r.Falharam.Count > 0 ? "#F5C04A" : "#5FD37A");
        }
        catch (Exception ex)
        {
            txtBpResultado.Text = "Erro: " + ex.Message;
            txtBpResultado.Foreground = Pincel("#E5484D");
        }
        finally
        {
            // The flag must be cleared before BpAnalisarAsync runs, because that method returns at
            // once while it is set. The re-analysis refreshes the list and re-enables the stop
            // button from the new count.
            _bpOcupado = false;
            await BpAnalisarAsync();
            AtualizarDisco();
        }
    }

    /// <summary>
    /// Hands every process stopped since the last reopen back to OtimizacaoService and shows the
    /// count it reports. The history is cleared whatever that count is, so a second click has
    /// nothing to reopen.
    /// </summary>
    private void BpReabrir()
    {
        int n = OtimizacaoService.Reabrir(_bpHistorico);
        _bpHistorico.Clear();
        btnBpReabrir.IsEnabled = false;
        txtBpResultado.Text = $"{n} programa(s) reaberto(s).";
        txtBpResultado.Foreground = Pincel("#5FD37A");
    }

    // --------------------------------------------------------------- startup

    private static bool InicioProtegido(StartupItem it)
    {
        // Name, publisher and path are joined and lower-cased; a null part adds nothing, because
        // string concatenation treats null as empty. Any listed term found as a plain substring
        // marks the entry protected, so a term also matches inside a longer word.
        // InicioAlternarAsync then never lets such an entry be switched off.
        string blob = (it.Nome + " " + it.Editor + " " + it.Caminho).ToLowerInvariant();
        foreach (var t in new[] { "defender", "antivir", "avast", "avg", "kaspersky", "bitdefender", "norton",
            "mcafee", "eset", "malwarebytes", "security", "firewall", "realtek", "nvidia", "amd", "intel",
            "synaptics", "elan", "audio", "driver", "windows", "microsoft onedrive", "belvatia", "symebex" })
            if (blob.Contains(t)) return true;
        return false;
    }

    /// <summary>
    /// Lists the startup entries and builds one row per entry. Without PRO the list still loads,
    /// with toggles disabled. The notice is set before the read, so it is correct even when the
    /// read fails.
    /// </summary>
    private async Task InicioAnalisarAsync()
    {
        if (_inicioOcupado) return;
        _inicioOcupado = true;
        btnInicioAnalisar.IsEnabled = false;
        bool pro = EhPro;
        bdInicioProAviso.Visibility = pro ? Visibility.Collapsed : Visibility.Visible; // avisa que ligar/desligar é PRO, sem travar a lista
        try
        {
            // Reading the startup entries runs on the thread pool; the rows are built on the UI
            // thread after the await.
            var itens = await Task.Run(() => StartupService.GetStartupItems());
            var linhas = new List<InicioLinha>();

            // Ligados primeiro, depois por nome.
            foreach (var it in itens.OrderByDescending(i => i.Habilitado).ThenBy(i => i.Nome))
            {
                bool protegido = InicioProtegido(it);
                // Ligado is set in the initializer, before the handler below is attached, so
                // building the row never triggers a toggle.
                var l = new InicioLinha
                {
                    Nome = it.Nome,
                    Publicador = string.IsNullOrWhiteSpace(it.Editor) ? "Publicador não informado" : it.Editor,
                    Caminho = it.Caminho,
                    Origem = it.Local,
                    Protegido = protegido,
                    ProHabilitado = pro && !protegido,
                    Ligado = it.Habilitado,
                    EstadoTexto = it.Habilitado ? "ABRE COM O WINDOWS" : "DESLIGADO",
                    EstadoCor = it.Habilitado ? "#F5C04A" : "#5FD37A",
                };
                // Cabeado uma vez, sem reanexar a cada marcação.
                // This handler fires on every change of Ligado, including the resets this class
                // makes itself. Those resets set _inicioOcupado first, so InicioAlternarAsync
                // returns at once instead of recursing or touching the system again.
                l.PropertyChanged += async (s, e) =>
                {
                    if (e.PropertyName != nameof(InicioLinha.Ligado)) return;
                    var linha = (InicioLinha)s!;
                    // The closure keeps the matching StartupItem. Its Habilitado is the value a
                    // refused or failed change goes back to.
                    await InicioAlternarAsync(linha, it);
                };
                linhas.Add(l);
            }

            // The row list is replaced whole, so the previous rows leave the view.
            _inicio = linhas;
            icInicio.ItemsSource = _inicio;
            // The count shown is of enabled entries, not of all rows.
            int ligados = linhas.Count(l => l.Ligado);
            runInicioCount.Text = $"({ligados})";
            txtInicioStatus.Text = pro
                ? $"{ligados} programa(s) abrem junto com o Windows, de {linhas.Count} na lista."
                : $"{ligados} programa(s) abrem junto com o Windows e atrasam o boot. Desligar é um recurso PRO.";
            txtInicioStatus.Foreground = Pincel("#F2F3F5");
        }
        catch (Exception ex)
        {
            txtInicioStatus.Text = "Não consegui ler a inicialização: " + ex.Message;
            txtInicioStatus.Foreground = Pincel("#E5484D");
        }
        finally
        {
            _inicioOcupado = false;
            btnInicioAnalisar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies one switch made in the list to the system. It runs from a row's PropertyChanged
    /// handler after Ligado has already changed, so linha.Ligado is the requested state and
    /// item.Habilitado is the state the system had.
    /// </summary>
    private async Task InicioAlternarAsync(InicioLinha linha, StartupItem item)
    {
        if (_inicioOcupado) return;

        // Sem PRO não mexe no sistema: devolve o estado e abre a página de assinatura.
        if (!EhPro)
        {
            _inicioOcupado = true;
            linha.Ligado = item.Habilitado;
            _inicioOcupado = false;
            if (Window.GetWindow(this) is MainWindow w) w.Navegar("Conta");
            return;
        }

        if (linha.Protegido && !linha.Ligado)
        {
            // Voltar a ligar o que foi desligado sem querer não faz mal; desligar o driver ou o antivírus faz.
            _inicioOcupado = true; linha.Ligado = true; _inicioOcupado = false;
            txtInicioResultado.Text = linha.Nome + " é parte da proteção ou do hardware do PC: o SymeBex não desliga.";
            txtInicioResultado.Foreground = Pincel("#F5C04A");
            return;
        }

        // The requested state is captured before the await, so the worker applies exactly what was
        // clicked.
        bool ligar = linha.Ligado;
        try
        {
            await Task.Run(() => StartupService.SetStartupEnabled(item, ligar));
            // Updating item.Habilitado after success makes the new state the value that later
            // reverts go back to.
            item.Habilitado = ligar;
            linha.EstadoTexto = ligar ? "ABRE COM O WINDOWS" : "DESLIGADO";
            linha.EstadoCor = ligar ? "#F5C04A" : "#5FD37A";
            // The header count is recomputed from all rows rather than adjusted by one.
            runInicioCount.Text = $"({_inicio.Count(l => l.Ligado)})";
            txtInicioResultado.Text = ligar
                ? linha.Nome + " volta a abrir junto com o Windows."
                : linha.Nome + " não abre mais sozinho. O programa continua instalado.";
            txtInicioResultado.Foreground = Pincel("#5FD37A");
        }
        catch (Exception ex)
        {
            // Falhou (antivírus travou, chave bloqueada): devolve o estado sem reanexar o evento.
            _inicioOcupado = true;
            // item.Habilitado is not updated on failure, so it still holds the last state the
            // system accepted.
            linha.Ligado = item.Habilitado;
            _inicioOcupado = false;
            txtInicioResultado.Text = "Não consegui alterar " + linha.Nome + ": " + ex.Message;
            txtInicioResultado.Foreground = Pincel("#E5484D");
        }
    }

    // --------------------------------------------------------------- escaneamento

    private void DefinirOcupado(bool ocupado)
    {
        // While busy, shows the animation and locks the scan button, both columns and the tick
        // shortcuts. Leaving busy unlocks them but leaves the clean button as it is, so
        // AtualizarResumo or Concluir decides whether cleaning is offered.
        bdLimpAnim.Visibility = ocupado ? Visibility.Visible : Visibility.Collapsed;
        btnLimpEscanear.IsEnabled = !ocupado;
        icLimpCats.IsEnabled = !ocupado;
        icLimpProfunda.IsEnabled = !ocupado;
        btnLimpMarcarRec.IsEnabled = !ocupado;
        btnLimpMarcarTudo.IsEnabled = !ocupado;
        btnLimpMarcarNada.IsEnabled = !ocupado;
        if (ocupado) btnLimpLimpar.IsEnabled = false;
    }

    /// <summary>
    /// Rebuilds the header from the ticked rows: their total Bytes and file count, the clean
    /// button, the administrator note and the shortcut highlights. It also moves _estado to Pronto,
    /// so a tick made after a scan or a cleaning returns the page to the ready state.
    /// </summary>
    private void AtualizarResumo()
    {
        if (_estado == "Escaneando" || _estado == "Limpando") return; // não atropela o hero durante o scan/limpeza
        var sel = TodasLinhas.Where(l => l.Selecionado).ToList();
        double total = sel.Sum(l => l.Bytes);
        int arqs = sel.Sum(l => l.Arquivos);

        _estado = "Pronto";
        txtLimpIcone.Text = "\uE74D"; // lixeira Segoe MDL2 Assets
        txtLimpIcone.Foreground = Pincel("#FF6B70");
        txtLimpHeroRotulo.Text = "PODE SER LIBERADO AGORA";
        txtLimpHeroRotulo.Foreground = Pincel("#8B929B");
        txtLimpHeroValor.Text = Bytes(total);
        txtLimpHeroValor.Foreground = Pincel("#F2F3F5");
        txtLimpHeroSub.Text = sel.Count > 0
            ? $"Em {sel.Count} categoria(s) marcada(s), {N0(arqs)} arquivo(s). Arquivos em uso são pulados, nunca forçados."
            : "Marque as categorias que deseja limpar.";
        btnLimpLimpar.IsEnabled = sel.Count > 0;

        // The administrator note appears only when ticked admin rows exist and the process is not
        // already elevated.
        int admCount = sel.Count(l => l.Admin);
        txtLimpAdmin.Text = admCount > 0 && !ElevacaoService.EhAdmin()
            ? $"{admCount} categoria(s) pedem permissão de administrador"
            : "";

        // Atalhos só acendem quando o resultado deles é o que está na tela.
        bool noPadrao = !TodasLinhas.Any(l => l.Selecionado != l.Padrao && l.ProHabilitado);
        // Rec lights up when every enabled row matches its default. Tudo and Nada light up only
        // away from the defaults, when all enabled rows or none are ticked. For example, if every
        // enabled row defaults to ticked, ticking everything lights Rec, not Tudo.
        btnLimpMarcarRec.Tag = noPadrao ? "ativo" : "";
        btnLimpMarcarTudo.Tag = !noPadrao && sel.Count == TodasLinhas.Count(l => l.ProHabilitado) ? "ativo" : "";
        btnLimpMarcarNada.Tag = !noPadrao && sel.Count == 0 ? "ativo" : "";
    }

    /// <summary>
    /// Creates or updates the row for one scan result in the given column, matching by Id. A new
    /// row starts ticked only when the category is a default and, for deep rows, only with PRO; an
    /// existing row keeps its tick.
    /// </summary>
    private void AdicionarLinha(LimpezaService.ScanResultado c, bool profunda)
    {
        var col = profunda ? _profundas : _basicas;
        var l = col.FirstOrDefault(x => x.Id == c.Id);
        bool nova = l == null;
        bool pro = EhPro;
        if (l == null) l = new LimpezaLinha { Id = c.Id, Selecionado = (!profunda || pro) && c.Padrao };

        double tamanhoAtual = c.Bytes;
        l.Nome = c.Nome;
        l.Descricao = c.Descricao;
        l.Nivel = c.Nivel;
        l.Profunda = profunda;
        l.ProHabilitado = !profunda || pro; // PRO só bloqueia as profundas; as normais continuam livres
        // Glifo is read as a hexadecimal code point and turned into a single character; a value
        // that does not parse leaves the glyph empty.
        try { l.Glifo = ((char)Convert.ToInt32(c.Glifo, 16)).ToString(); } catch { l.Glifo = ""; }
        l.GlifoCor = profunda ? "#C084FC" : c.Nivel == "Cuidado" ? "#F5C04A" : "#FF6B70";
        l.Admin = c.Admin;
        l.Padrao = c.Padrao;
        l.Acessivel = c.Acessivel;
        l.AdminVis = c.Admin ? Visibility.Visible : Visibility.Collapsed;
        l.CuidadoVis = c.Nivel == "Cuidado" ? Visibility.Visible : Visibility.Collapsed;
        l.Bytes = tamanhoAtual;
        l.Arquivos = c.Arquivos;

        // Escala das barras: maior categoria da coluna
        double maxBytes = 1;
        // The maximum starts at 1 to avoid dividing by zero. The bars of other rows are not
        // rescaled here; RecalcularBarras does that once the scan ends.
        foreach (var x in col) if (x.Bytes > maxBytes) maxBytes = x.Bytes;
        if (tamanhoAtual > maxBytes) maxBytes = tamanhoAtual; // a atual pode ganhar de todas
        // For example, a column holding a 200 MB row plus a new 400 MB row gives the new row 136,
        // and a 100 MB row scaled against 400 MB gets 136 * 100 / 400 = 34.
        l.Barra = Math.Round(136 * tamanhoAtual / maxBytes, 1);

        // A zero size shows as unknown when the folder could not be read, and as empty when it
        // could. Sizes of 1 GiB or more get a highlight colour.
        if (tamanhoAtual <= 0 && !c.Acessivel)
        {
            l.TamanhoTexto = "?"; l.TamanhoCor = "#8B929B"; l.ArquivosTexto = "medir pede administrador";
        }
        else if (tamanhoAtual <= 0)
        {
            l.TamanhoTexto = "vazio"; l.TamanhoCor = "#5A616B"; l.ArquivosTexto = "nada para limpar";
        }
        else
        {
            l.TamanhoTexto = Bytes(tamanhoAtual);
            l.TamanhoCor = tamanhoAtual >= 1024 * 1024 * 1024 ? "#FF6B70" : "#F2F3F5";
            l.ArquivosTexto = N0(c.Arquivos) + " arquivo(s)";
        }
        // Any result label left by an earlier cleaning is hidden when the row is measured again.
        l.ResultadoTexto = ""; l.ResultadoVis = Visibility.Collapsed;
        l.ResultadoCor = "#5FD37A"; l.ResultadoFundo = "#14261A";

        // A new row raises the collection's change event; an existing row only announces its
        // changed properties through Notificar.
        if (nova) col.Add(l); else l.Notificar();
    }

    /// <summary>
    /// Rescales every bar in one column against its largest row once all sizes are final, with the
    /// same 136 maximum and floor of 1 as AdicionarLinha.
    /// </summary>
    private void RecalcularBarras(ObservableCollection<LimpezaLinha> col)
    {
        double maxBytes = 1;
        foreach (var l in col) if (l.Bytes > maxBytes) maxBytes = l.Bytes;
        foreach (var l in col) l.Barra = Math.Round(136 * l.Bytes / maxBytes, 1);
    }


    /// <summary>
    /// Measures every category without deleting anything. It fills the columns live as results
    /// arrive, then rebuilds them from the final list, and refuses to start while a scan or
    /// cleaning is running.
    /// </summary>
    private async Task EscanearAsync()
    {
        if (_estado == "Escaneando" || _estado == "Limpando") return;
        _estado = "Escaneando";
        DefinirOcupado(true);
        txtLimpIcone.Text = "\uE74D";
        txtLimpHeroRotulo.Text = "ESCANEANDO O COMPUTADOR...";
        txtLimpHeroRotulo.Foreground = Pincel("#8B929B");
        txtLimpHeroValor.Text = "--";
        txtLimpHeroValor.Foreground = Pincel("#F2F3F5");
        txtLimpHeroSub.Text = "Medindo temporários, caches, restos de atualizações e relatórios de erro. Nada é apagado nesta etapa.";
        AtualizarDisco();

        List<LimpezaService.ScanResultado>? cats = null;
        string? erro = null;
        // The catalogue size is used only for the "n de total" progress text.
        int total = LimpezaService.Categorias().Count;
        int medidas = 0;
        // The scan gets a 180-second token. When the call still returns after the token has fired,
        // its result is used and a note about partial measuring is appended to the header.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(180));
        try
        {
            cats = await Task.Run(() => LimpezaService.Escanear(r =>
            {
                // Progresso vai acumulando na tela categoria a categoria.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The callback runs on a worker thread and is posted to the UI thread. Entries
                    // that arrive after the scan has left Escaneando are dropped, so they cannot
                    // add rows after the final rebuild.
                    if (_estado != "Escaneando") return;
                    bool profunda = CategoriaProfunda(r);
                    AdicionarLinha(r, profunda);
                    medidas++;
                    runLimpBasicaCount.Text = $"{_basicas.Count} CATEGORIAS";
                    runLimpProfundaCount.Text = $"{_profundas.Count} CATEGORIAS";
                    // The header total is the running sum of every row measured so far.
                    txtLimpHeroValor.Text = Bytes(TodasLinhas.Sum(x => x.Bytes));
                    txtLimpHeroSub.Text = $"Medido: {r.Nome} ({medidas} de {total}). Nada é apagado nesta etapa.";
                }));
            }, cts.Token));
            if (cts.IsCancellationRequested) erro = "Parte das pastas era grande demais e foi medida só em parte.";
        }
        catch (Exception ex) { erro = ex.Message; }

        // The state must leave Escaneando before AtualizarResumo runs below, or that call would
        // skip the header.
        _estado = "Novo";
        DefinirOcupado(false);

        // On failure, rows added live stay in place, the clean button stays disabled from
        // DefinirOcupado(true), and the header shows the error.
        if (cats == null)
        {
            txtLimpHeroRotulo.Text = "NÃO FOI POSSÍVEL ESCANEAR";
            txtLimpHeroSub.Text = erro ?? "";
            return;
        }

        // Substitui qualquer linha antiga pelo resultado final (ordem da lista, não da medição).
        // The user's ticks are carried over to the new rows; AtualizarProEstado below still
        // unticks deep rows without PRO.
        var marcadas = new Dictionary<string, bool>();
        // Ticks are saved by Id before clearing. New rows get a default tick from AdicionarLinha,
        // which the saved value then overwrites, so only ids that were absent before keep the
        // default.
        foreach (var l in TodasLinhas) marcadas[l.Id] = l.Selecionado;
        _basicas.Clear();
        _profundas.Clear();
        foreach (var c in cats)
        {
            bool profunda = CategoriaProfunda(c);
            AdicionarLinha(c, profunda);
        }
        foreach (var l in TodasLinhas) if (marcadas.TryGetValue(l.Id, out var m)) l.Selecionado = m;
        // The live bars were scaled against partial maxima, so both columns are rescaled and
        // re-sorted now that the sizes are final.
        RecalcularBarras(_basicas);
        RecalcularBarras(_profundas);
        _viewBasica.Refresh();
        _viewProfunda.Refresh();
        runLimpBasicaCount.Text = $"{_basicas.Count} CATEGORIAS";
        runLimpProfundaCount.Text = $"{_profundas.Count} CATEGORIAS";

        // AtualizarProEstado must come before AtualizarResumo, so that deep rows it unticks are
        // left out of the total.
        AtualizarProEstado();
        AtualizarResumo();
        // The note is appended after AtualizarResumo because that call rewrites the header
        // sub-text.
        if (erro != null) txtLimpHeroSub.Text += "  " + erro;
    }

    // ------------------------------------------------------------------ limpeza

    private async Task LimparAsync()
    {
        // Deletes the ticked categories after one confirmation that lists each with its measured
        // size and the estimated total. Non-admin ids are cleaned in this process and admin ids
        // through ElevacaoService; both parts start at once and are awaited together.
        var sel = TodasLinhas.Where(l => l.Selecionado).ToList();
        if (sel.Count == 0) return;
        double total = sel.Sum(l => l.Bytes);
        string msg = "Apagar permanentemente:\r\n\r\n" + string.Join("\r\n", sel.Select(l => $"  - {l.Nome}  ({l.TamanhoTexto})"))
            + "\r\n\r\nTotal estimado: " + Bytes(total);
        if (sel.Any(l => l.Id == "lixeira"))
            msg += "\r\n\r\nATENÇÃO: os arquivos da Lixeira não poderão ser recuperados.";

        // Despejos de memória (MEMORY.DMP) são a única pista da causa dos reinícios/travamentos.
        // Buscar a data no disco demora, então a pergunta acontece só agora (ver LimpezaService.DespejoMaisRecente).
        if (sel.Any(l => l.Id == "dumps"))
        {
            // The date lookup runs off the UI thread, before the dialog is shown.
            var maisRecente = await Task.Run(() => LimpezaService.DespejoMaisRecente());
            // The age is given in whole days, truncated and never negative; for example, a dump
            // from 3.7 days ago reads 3 dia(s). When no date comes back, a general warning is
            // shown instead.
            msg += maisRecente is DateTime d
                ? $"\r\n\r\nATENÇÃO: o despejo de memória mais recente é de {d:dd/MM/yyyy HH:mm} ({(int)Math.Max(0, (DateTime.Now - d).TotalDays)} dia(s) atrás) e não tem como ser recuperado." +
                  " Se o PC travou ou reiniciou sozinho nos últimos dias, deixe essa categoria de fora: é a única pista da causa."
                : "\r\n\r\nATENÇÃO: os despejos de memória não poderão ser recuperados.";
        }

        // Rows are split by Admin: one list goes to the elevated call, the rest to the in-process
        // call.
        var admIds = sel.Where(l => l.Admin).Select(l => l.Id).ToList();
        if (admIds.Count > 0 && !ElevacaoService.EhAdmin())
            msg += "\r\n\r\nO Windows vai pedir permissão de administrador para parte da limpeza.";
        if (MessageBox.Show(msg, "Confirmar limpeza", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var usuIds = sel.Where(l => !l.Admin).Select(l => l.Id).ToList();
        // Free space is read just before deleting, so Concluir can show the before and after.
        _discoAntes = LimpezaService.DiscoSistema().Livre;
        _estado = "Limpando";
        DefinirOcupado(true);
        txtLimpHeroRotulo.Text = "LIMPANDO...";
        txtLimpHeroSub.Text = "Apagando arquivo por arquivo e contando o espaço liberado. Pode levar alguns minutos em pastas grandes.";
        // Result labels of the rows about to be cleaned are hidden while the run is in progress.
        foreach (var l in sel) { l.ResultadoVis = Visibility.Collapsed; l.Notificar(); }

        var tarefas = new List<Task<List<LimpezaService.LimpezaResultado>>>();
        if (usuIds.Count > 0)
            tarefas.Add(Task.Run(() => { try { return LimpezaService.Limpar(usuIds); } catch (Exception ex) { return Falha(usuIds, ex.Message); } }));
        if (admIds.Count > 0)
            tarefas.Add(Task.Run(async () =>
            {
                // The elevated call gets the admin ids. A successful reply with no data gives an
                // empty list, so those rows get no result label; a failure becomes one failed
                // result per id.
                var r = await ElevacaoService.ExecutarAsync("limpeza-profunda", new { Ids = admIds });
                if (r.Ok)
                    return r.Dados?.ToObject<List<LimpezaService.LimpezaResultado>>() ?? new List<LimpezaService.LimpezaResultado>();
                return Falha(admIds, r.Erro ?? "Erro desconhecido.");
            }));

        var resultados = new List<LimpezaService.LimpezaResultado>();
        // Task.WhenAll waits for both parts, and their lists are merged in task order.
        foreach (var part in await Task.WhenAll(tarefas))
            resultados.AddRange(part);

        Concluir(resultados);
    }

    /// <summary>
    /// Builds one result per id that carries only the error, so Concluir marks each of those rows
    /// as not cleaned.
    /// </summary>
    private static List<LimpezaService.LimpezaResultado> Falha(IEnumerable<string> ids, string erro) =>
        ids.Select(i => new LimpezaService.LimpezaResultado { Id = i, Erro = erro }).ToList();

    /// <summary>
    /// Applies the results to the rows and to the header. Totals add every result, including failed
    /// ones; a result whose Id has no row still counts but changes no row.
    /// </summary>
    private void Concluir(List<LimpezaService.LimpezaResultado> resultados)
    {
        _estado = "Concluido";
        DefinirOcupado(false);

        double liberado = 0;
        int arqs = 0, emUso = 0, falhas = 0;
        foreach (var r in resultados)
        {
            var l = TodasLinhas.FirstOrDefault(x => x.Id == r.Id);
            double bytes = r.Bytes;
            int pulados = r.Pulados;
            liberado += bytes;
            arqs += r.Arquivos;
            emUso += pulados;
            if (l == null) continue;
            // A failed category keeps its measured size and is unticked, with the error shown on
            // the row.
            if (!string.IsNullOrEmpty(r.Erro))
            {
                falhas++;
                l.ResultadoTexto = "NÃO LIMPOU: " + r.Erro;
                l.ResultadoCor = "#FF6B70"; l.ResultadoFundo = "#2B1519";
                l.ResultadoVis = Visibility.Visible;
                l.Selecionado = false;
                l.Notificar();
                continue;
            }
            if (bytes > 0)
            {
                l.ResultadoTexto = "✓ LIBERADO " + Bytes(bytes) + (pulados > 0 ? $"  ·  {pulados} em uso" : "");
                l.ResultadoCor = "#5FD37A"; l.ResultadoFundo = "#14261A";
            }
            else if (pulados > 0)
            {
                l.ResultadoTexto = $"EM USO: {pulados} arquivo(s) ficaram";
                l.ResultadoCor = "#F5C04A"; l.ResultadoFundo = "#2A2210";
            }
            else
            {
                l.ResultadoTexto = "✓ JÁ ESTAVA LIMPO"; l.ResultadoCor = "#5FD37A"; l.ResultadoFundo = "#14261A";
            }
            l.ResultadoVis = Visibility.Visible;
            // The remaining size is the measured size minus what was freed, floored at 0. For
            // example, 500 MB measured with 420 MB freed and 12 files in use leaves 80 MB, shown
            // as remaining in use.
            double restante = Math.Max(0, l.Bytes - bytes);
            l.Bytes = restante;
            l.TamanhoTexto = restante > 0 ? Bytes(restante) : "limpo";
            l.TamanhoCor = restante > 0 ? "#F2F3F5" : "#5FD37A";
            l.ArquivosTexto = restante > 0 ? "restante (em uso)" : "nada restante";
            l.Barra = 0;
            l.Selecionado = false;
            l.Notificar();
        }

        // The sizes have changed, so both views are re-sorted.
        _viewBasica.Refresh();
        _viewProfunda.Refresh();
        var disco = AtualizarDisco();

        var verde = Pincel("#5FD37A");
        txtLimpIcone.Text = "\uE74D";
        txtLimpIcone.Foreground = verde;
        txtLimpHeroRotulo.Text = "LIBERADO AGORA";
        txtLimpHeroRotulo.Foreground = verde;
        txtLimpHeroValor.Text = Bytes(liberado);
        txtLimpHeroValor.Foreground = verde;
        var partes = new List<string>();
        // The before/after disk note needs both readings to be above zero.
        if (_discoAntes > 0 && disco.Livre > 0) partes.Add($"Disco C: {Bytes(_discoAntes)} → {Bytes(disco.Livre)} livres");
        partes.Add(N0(arqs) + " arquivo(s) apagado(s)");
        if (emUso > 0) partes.Add(N0(emUso) + " em uso ficaram para depois");
        if (falhas > 0) partes.Add($"{falhas} categoria(s) não foram limpas");
        txtLimpHeroSub.Text = string.Join("  ·  ", partes);
        // Cleaning is offered again only after a tick change calls AtualizarResumo.
        btnLimpLimpar.IsEnabled = false;
        txtLimpAdmin.Text = "";
        btnLimpMarcarRec.Tag = "";
        btnLimpMarcarTudo.Tag = "";
        btnLimpMarcarNada.Tag = "";
    }

    /// <summary>
    /// Applies a shortcut: Rec ticks each row's default, Tudo ticks every row and Nada none.
    /// Without PRO, deep rows are unticked whatever the mode.
    /// </summary>
    private void Marcar(string modo)
    {
        bool pro = EhPro;
        foreach (var l in _basicas) l.Selecionado = modo == "Rec" ? l.Padrao : modo == "Tudo";
        foreach (var l in _profundas)
        {
            if (!pro) { l.Selecionado = false; continue; } // prévia PRO: visível, mas continua sem marcar
            l.Selecionado = modo == "Rec" ? l.Padrao : modo == "Tudo";
        }
        if (_estado == "Concluido") _estado = "Pronto";
        AtualizarResumo();
    }

    /// <summary>
    /// Runs for any button click inside the columns, such as a row's checkbox. The update is posted
    /// at Background priority, so it runs after higher-priority dispatcher work from the click and
    /// the summary sees the new tick.
    /// </summary>
    private void AoClicarCategoria(object s, RoutedEventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_estado == "Concluido") _estado = "Pronto";
        AtualizarResumo();
    }), DispatcherPriority.Background);
}
