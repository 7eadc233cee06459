/*
 * Reads a grouped process snapshot off the UI thread, merges it into a long-lived row collection
 * by key, and shows those rows through a filtered, live-sorted view with a detail panel for the
 * selected row. A DispatcherTimer calls AtualizarAsync every three seconds while the control is
 * visible and live mode is on, and the _buscando flag keeps two reads from overlapping. Rows can
 * be marked with checkboxes for a batch kill or killed one at a time from the detail panel. Both
 * kill paths drop Essencial and Painel rows and this process's own PID, ask for confirmation, run
 * ProcessosService.Finalizar on a worker thread, then refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;
using static BelvaTia.Services.UiUtil;

namespace BelvaTia.Views;

/// <summary>
/// "Programas e Processos": lista os processos em tempo real, agrupados por
/// nome num aplicativo só, com CPU, memória e uma explicação simples de cada um.
/// A lista é construída uma vez e atualizada de 3 em 3 segundos; com filtro e
/// ordenação em cima dela. Finalizar processo entra junto: cada um vem marcado
/// com nível de segurança, e os essenciais do Windows não são finalizáveis por
/// este aplicativo.
/// </summary>
public partial class ProcessosView : UserControl
{
    /// <summary>
    /// Rows are reused across refreshes and updated in place, so the ListBox selection and each
    /// row's Sel mark survive a refresh as long as the group's key is still present.
    /// </summary>
    readonly ObservableCollection<ProcessoLinha> _linhas = new();
    /// <summary>
    /// Everything described below as visible or on screen means the items of this view, after
    /// Filtrar and the sort set by DefinirOrdem.
    /// </summary>
    readonly ListCollectionView _view;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// True while AtualizarAsync is reading. A refresh requested meanwhile is dropped, not queued.
    /// </summary>
    bool _buscando;
    string _filtro = "Todos";
    bool _aoVivo = true;
    /// <summary>
    /// Set while AtualizarSelInfo writes the header checkbox state; the header Click handler
    /// returns at once while it is true.
    /// </summary>
    bool _selMarcando;
    /// <summary>
    /// Set during SelecionarTodos so each row's Checked or Unchecked event skips its own recount;
    /// one AtualizarSelInfo runs after the batch.
    /// </summary>
    bool _selLote;
    /// <summary>
    /// Key of the row the detail panel last showed; a change of key clears the previous kill result
    /// text.
    /// </summary>
    string _selChave = "";

    // pilula de categoria do painel de detalhe.
    static readonly Dictionary<string, (string Texto, string Cor, string Fundo)> Cat = new()
    {
        ["App"] = ("APLICATIVO", "#FF8A8E", "#2B1519"),
        ["Segundo plano"] = ("SEGUNDO PLANO", "#C4B5FD", "#211A33"),
        ["Windows"] = ("WINDOWS", "#7DD3F0", "#0F2530"),
    };
    // Texto, cor do texto, cor do fundo e o texto de aviso do painel de detalhe.
    static readonly Dictionary<string, (string Texto, string Cor, string Fundo, string Aviso)> Seg = new()
    {
        ["Essencial"] = ("NÃO FINALIZE", "#FF6B70", "#2B1519",
            "Processo essencial do Windows. Finalizar pode travar o computador, causar tela azul ou reiniciá-lo, por isso o BelvaTia bloqueia essa ação."),
        ["Cuidado"] = ("CUIDADO", "#F5C04A", "#2A2210",
            "Pode ser finalizado, mas alguma função do Windows ou de outro programa para de funcionar até ele ser aberto de novo."),
        ["Seguro"] = ("SEGURO FINALIZAR", "#5FD37A", "#14261A",
            "Pode ser finalizado sem risco para o Windows. Só salve antes o que estiver aberto nele."),
        ["Painel"] = ("ESTE PAINEL", "#7DD3F0", "#0F2530",
            "Este é o processo que está rodando o próprio BelvaTia. Para fechá-lo, use o botão de desligar no canto superior direito."),
    };

    public ProcessosView()
    {
        InitializeComponent();

        // The view must exist before DefinirOrdem, which writes its sort settings. Live filtering
        // is not enabled, so a row whose name, title or description changes is only re-filtered on
        // the next Refresh.
        _view = new ListCollectionView(_linhas) { Filter = Filtrar };
        DefinirOrdem("Mem");
        lbProcessos.ItemsSource = _view;

        // The tick stops the timer when the control is hidden or paused. After that, only Loaded,
        // LoadDataAsync or the live toggle start it again. Errors are caught inside
        // AtualizarAsync, so the discarded task is not awaited.
        _timer.Tick += (_, _) =>
        {
            if (!IsVisible || !_aoVivo) { _timer.Stop(); return; }
            _ = AtualizarAsync();
        };

        // Restarts only if a first load has already filled the rows; the first fill comes from
        // LoadDataAsync.
        Loaded += (_, _) => { if (_aoVivo && _linhas.Count > 0) _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();

        lbProcessos.SelectionChanged += (_, _) => AtualizarDetalhe();
        btnProcessosAtualizar.Click += (_, _) => _ = AtualizarAsync();
        btnProcFiltroTodos.Click += (_, _) => DefinirFiltro("Todos");
        btnProcFiltroApps.Click += (_, _) => DefinirFiltro("Apps");
        btnProcFiltroFundo.Click += (_, _) => DefinirFiltro("Fundo");
        btnProcFiltroWindows.Click += (_, _) => DefinirFiltro("Windows");
        btnProcOrdNome.Click += (_, _) => DefinirOrdem("Nome");
        btnProcOrdCpu.Click += (_, _) => DefinirOrdem("Cpu");
        btnProcOrdMem.Click += (_, _) => DefinirOrdem("Mem");
        // Passing null keeps the current category and re-runs the filter with the new search text.
        tbProcBusca.TextChanged += (_, _) =>
        {
            txtProcBuscaDica.Visibility = string.IsNullOrEmpty(tbProcBusca.Text) ? Visibility.Visible : Visibility.Collapsed;
            DefinirFiltro(null);
        };

        btnProcAoVivo.Click += (_, _) =>
        {
            _aoVivo = !_aoVivo;
            btnProcAoVivo.Tag = _aoVivo ? "ativo" : "";
            txtProcAoVivo.Text = _aoVivo ? "AO VIVO" : "PAUSADO";
            elProcAoVivo.Fill = Cor(_aoVivo ? "#3FB950" : "#5A616B");
            // Resuming refreshes at once instead of waiting three seconds for the first tick.
            if (_aoVivo) { _timer.Start(); _ = AtualizarAsync(); }
            else _timer.Stop();
        };

        btnProcAbrirLocal.Click += (_, _) =>
        {
            // An empty path means the process location could not be read, so there is nothing to
            // select in Explorer.
            if (lbProcessos.SelectedItem is not ProcessoLinha l || l.Caminho == "") return;
            // The /select switch with a quoted path opens the folder with the file highlighted; a
            // failed launch is ignored.
            try { Process.Start("explorer.exe", "/select,\"" + l.Caminho + "\""); } catch { }
        };
        btnProcPesquisar.Click += (_, _) =>
        {
            if (lbProcessos.SelectedItem is not ProcessoLinha l) return;
            // The query is the exe name plus a fixed Portuguese phrase, URL-escaped;
            // UseShellExecute hands the URL to the default browser.
            string q = Uri.EscapeDataString(l.Exe + " o que é processo Windows");
            try { Process.Start(new ProcessStartInfo("https://www.google.com/search?q=" + q) { UseShellExecute = true }); } catch { }
        };

        // checkbox do cabecalho: marca/desmarca tudo que esta na tela.
        chkProcTodos.Click += (_, _) =>
        {
            if (_selMarcando) return;
            // If any visible row is unmarked, all visible rows get marked; otherwise all are
            // unmarked. Example: three rows on screen with two marked leads to all three marked.
            bool marcar = _view.Cast<ProcessoLinha>().ToList().Any(x => !x.Sel);
            SelecionarTodos(marcar);
        };
        btnProcLimparSel.Click += (_, _) => SelecionarTodos(false);
        // Row checkboxes live inside the item template, so their Checked and Unchecked events are
        // caught as they bubble up to the ListBox.
        lbProcessos.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
            new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
        lbProcessos.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
            new RoutedEventHandler((_, _) => { if (!_selLote) AtualizarSelInfo(); }));
        btnProcFinalizarSel.Click += async (_, _) => await FinalizarSelecionadosAsync();
        btnProcFinalizar.Click += async (_, _) => await FinalizarAsync();
    }

    /// <summary>
    /// Called from outside the control for the first load; the timer starts only after the first
    /// table is built.
    /// </summary>
    public async Task LoadDataAsync()
    {
        await AtualizarAsync();
        if (_aoVivo) _timer.Start();
    }

    static SolidColorBrush Cor(string hex) => UiUtil.Cor(hex);

    /// <summary>
    /// FindResource throws if the brush key is not found in the resource tree.
    /// </summary>
    void Texto(TextBlock t, string texto, string recurso)
    {
        t.Text = texto;
        t.Foreground = (Brush)FindResource(recurso);
    }

    /// <summary>
    /// Example traces: 45 seconds gives agora, 30 minutes gives 30 min, 2 h 5 min gives 2h 05m, 26
    /// h gives 1d 2h. A null start time means it could not be read.
    /// </summary>
    static string Duracao(DateTime? inicio)
    {
        if (inicio is null) return "sem acesso";
        TimeSpan d = DateTime.Now - inicio.Value;
        if (d.TotalMinutes < 1) return "agora";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min";
        if (d.TotalDays < 1) return $"{(int)Math.Floor(d.TotalHours)}h {d.Minutes:00}m";
        return $"{d.Days}d {d.Hours}h";
    }

    static System.Windows.Media.ImageSource? Icone(string caminho) => UiUtil.Icone(caminho);

    async Task AtualizarAsync()
    {
        if (_buscando) return;
        _buscando = true;
        try
        {
            var grupos = await Task.Run(() =>
            {
                var g = ProcessosService.Snapshot(500);
                // Icons for paths that IconeEmCache does not report are requested here on the
                // worker thread, and the returned image is discarded.
                foreach (var it in g)
                    if (it.Caminho != "" && !UiUtil.IconeEmCache(it.Caminho))
                        UiUtil.Icone(it.Caminho);
                return g;
            });
            // The await resumes on the UI thread, so the rows and text blocks can be touched here.
            AtualizarTabela(grupos);
            AtualizarSelInfo();
        }
        catch (Exception e) { txtProcRodape.Text = "ERRO AO LER OS PROCESSOS: " + e.Message; }
        finally { _buscando = false; }
    }

    void AtualizarTabela(List<ProcessosService.Grupo> grupos)
    {
        // Starting at 1 MB and 5 % keeps the bar ratios from dividing by zero, and stops a
        // near-idle top group from drawing a full CPU bar. Example: if the highest CPU is 2 %, a 2
        // % row gets 2/5·96 = 38.4 px.
        double maxMem = 1, maxCpu = 5;
        int instancias = 0;
        foreach (var g in grupos)
        {
            if (g.MemMB > maxMem) maxMem = g.MemMB;
            if (g.CpuPct > maxCpu) maxCpu = g.CpuPct;
            instancias += g.Instancias;
        }

        // Only these three categories are counted for the header; rows in any other category are
        // still listed.
        var qtd = new Dictionary<string, int> { ["App"] = 0, ["Segundo plano"] = 0, ["Windows"] = 0 };
        var vistos = new HashSet<string>();
        ProcessosService.Grupo? top = null;
        int meuPid = Environment.ProcessId;
        // Existing rows indexed by key, so each group finds and updates its own row instead of a
        // new one being created.
        var porChave = _linhas.ToDictionary(x => x.Chave);

        foreach (var g in grupos)
        {
            vistos.Add(g.Chave);
            if (qtd.ContainsKey(g.Categoria)) qtd[g.Categoria]++;
            // Highest CPU group for the header; on a tie the first group seen is kept.
            if (top == null || g.CpuPct > top.CpuPct) top = g;

            // A new row loads its icon once; IconeVis shows the fallback glyph when no image came
            // back.
            if (!porChave.TryGetValue(g.Chave, out var ln))
            {
                ln = new ProcessoLinha { Chave = g.Chave };
                var ic = Icone(g.Caminho);
                ln.Icone = ic;
                ln.IconeVis = ic != null ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (g.Caminho != "" && ln.IconeVis == Visibility.Visible)
            {
                // Icone que nao saiu quando a linha nasceu (pasta ainda inexistente ou acesso negado)
                // e tentado de novo a cada atualizacao.
                var ic = Icone(g.Caminho);
                if (ic != null) { ln.Icone = ic; ln.IconeVis = Visibility.Collapsed; }
            }
            // The group holding this process's own PID is marked Painel, overriding whatever
            // rating the service gave it.
            string seg = g.Pids.Contains(meuPid) ? "Painel" : g.Seguranca;
            // An unknown category gets the Segundo plano pill.
            var (cTexto, cCor, cFundo) = Cat.TryGetValue(g.Categoria, out var cc) ? cc : Cat["Segundo plano"];

            double cpu = g.CpuPct, mem = g.MemMB;
            // Example: 62 % is red, 20 % amber, 12.3 % normal text, 0.05 % dimmed.
            string cpuCor = cpu >= 50 ? "#FF6B70" : cpu >= 15 ? "#F5C04A" : cpu >= 0.1 ? "#E6E8EB" : "#5A616B";
            string memCor = mem >= 1500 ? "#F5C04A" : "#E6E8EB";

            ln.Nome = g.Nome;
            ln.Exe = g.Nome + ".exe";
            ln.Titulo = g.Titulo;
            ln.Descricao = g.Descricao;
            ln.Seguranca = seg;
            ln.Categoria = g.Categoria;
            ln.CatTexto = cTexto;
            ln.CatCor = cCor;
            ln.CatFundo = cFundo;
            ln.InstTexto = g.Instancias > 1 ? $"  ·  {g.Instancias} processos" : "";
            ln.CpuPct = cpu;
            ln.CpuTexto = cpu >= 0.1 ? $"{cpu:N1}%" : "0%";
            ln.CpuCor = cpuCor;
            // The widest CPU bar is 96 px and the widest memory bar 116 px, both scaled to the
            // largest group of this snapshot and capped at full width. Example: 200 MB against an
            // 800 MB maximum gives 29 px.
            ln.CpuBarra = Math.Round(Math.Min(1, cpu / maxCpu) * 96, 1);
            ln.MemMB = mem;
            ln.MemTexto = OtimizacaoService.FormatMemoria(mem);
            ln.MemCor = memCor;
            ln.MemBarra = Math.Round(Math.Min(1, mem / maxMem) * 116, 1);
            ln.MemPctRam = g.MemPctRam;
            ln.Instancias = g.Instancias;
            ln.Threads = g.Threads;
            ln.Janela = g.Janela;
            ln.Caminho = g.Caminho;
            ln.Empresa = g.Empresa;
            ln.Pids = g.Pids;
            ln.Inicio = g.Inicio;

            // New rows join the collection only after every field is set, so the filter and sort
            // see final values; existing rows call Notificar instead.
            if (!porChave.ContainsKey(g.Chave)) _linhas.Add(ln);
            else ln.Notificar();
        }

        // Walking backwards keeps RemoveAt from shifting rows not yet checked.
        for (int i = _linhas.Count - 1; i >= 0; i--)
            if (!vistos.Contains(_linhas[i].Chave)) _linhas.RemoveAt(i);

        txtProcCarregando.Visibility = Visibility.Collapsed;
        txtProcQtdApps.Text = qtd["App"].ToString();
        txtProcQtdFundo.Text = qtd["Segundo plano"].ToString();
        txtProcQtdWindows.Text = qtd["Windows"].ToString();
        // Below 0.1 % nothing is worth naming as the top CPU user.
        if (top != null && top.CpuPct >= 0.1)
        {
            txtProcTopCpu.Text = $"{top.Titulo}  {top.CpuPct:N1}%";
            txtProcTopCpu.ToolTip = top.Nome + ".exe";
        }
        else txtProcTopCpu.Text = "nada relevante";
        txtProcRodape.Text = $"{grupos.Count} PROGRAMAS  //  {instancias} PROCESSOS  //  ATUALIZADO ÀS {DateTime.Now:HH:mm:ss}";

        // The selected row's values may have just changed, so the panel is redrawn.
        AtualizarDetalhe();
    }

    void AtualizarDetalhe()
    {
        // Covers no selection and a selected row that the last refresh removed.
        if (lbProcessos.SelectedItem is not ProcessoLinha p || !_linhas.Contains(p))
        {
            pnlProcVazio.Visibility = Visibility.Visible;
            svProcDetalhe.Visibility = Visibility.Collapsed;
            _selChave = "";
            return;
        }

        // The kill result survives the refresh that follows a kill and is cleared only when
        // another program is selected.
        if (p.Chave != _selChave) { txtProcDetResultado.Text = ""; _selChave = p.Chave; }

        pnlProcVazio.Visibility = Visibility.Collapsed;
        svProcDetalhe.Visibility = Visibility.Visible;

        if (p.Icone != null) { imgProcDet.Source = p.Icone; txtProcDetGlifo.Visibility = Visibility.Collapsed; }
        else { imgProcDet.Source = null; txtProcDetGlifo.Visibility = Visibility.Visible; }

        int n = p.Instancias;
        txtProcDetTitulo.Text = p.Titulo;
        // A single-instance row shows its first PID, or 0 if the PID list is empty; several
        // instances show the count instead.
        txtProcDetExe.Text = p.Exe + (n <= 1 ? "  ·  PID " + (p.Pids.Length > 0 ? p.Pids[0] : 0) : $"  ·  {n} processos");

        txtProcDetCat.Text = p.CatTexto;
        txtProcDetCat.Foreground = Cor(p.CatCor);
        bdProcDetCat.Background = Cor(p.CatFundo);

        // An unknown safety level is shown as Seguro.
        var (sTexto, sCor, sFundo, sAviso) = Seg.TryGetValue(p.Seguranca, out var ss) ? ss : Seg["Seguro"];
        txtProcDetSeg.Text = sTexto;
        txtProcDetSeg.Foreground = Cor(sCor);
        bdProcDetSeg.Background = Cor(sFundo);

        txtProcDetDescricao.Text = p.Descricao;

        bdProcDetJanela.Visibility = p.Janela != "" ? Visibility.Visible : Visibility.Collapsed;
        runProcDetJanela.Text = p.Janela;

        double cpu = p.CpuPct, mem = p.MemMB;
        txtProcDetCpu.Text = $"{cpu:N1}%";
        txtProcDetCpu.Foreground = Cor(p.CpuCor);
        pbProcDetCpu.Value = Math.Min(100, cpu);

        txtProcDetMem.Text = OtimizacaoService.FormatMemoria(mem);
        // Scaled by four, so 25 % of RAM fills the bar; 10 % shows as 40.
        pbProcDetMem.Value = Math.Min(100, p.MemPctRam * 4);

        txtProcDetInst.Text = $"{n} / {p.Threads}";
        txtProcDetTempo.Text = Duracao(p.Inicio);
        txtProcDetMemRam.Text = p.MemPctRam > 0
            ? $"Ocupa {p.MemPctRam:N1}% de toda a memória RAM do computador. CPU medida em relação a todos os núcleos."
            : "CPU medida em relação a todos os núcleos do processador.";
        txtProcDetEmpresa.Text = p.Empresa != "" ? "Fabricante: " + p.Empresa : "Fabricante não informado";
        txtProcDetCaminho.Text = p.Caminho != ""
            ? p.Caminho
            : "Local protegido pelo Windows (abra o BelvaTia como administrador para ver).";
        btnProcAbrirLocal.IsEnabled = p.Caminho != "";

        txtProcDetAviso.Text = sAviso;
        txtProcDetAviso.Foreground = Cor(sCor);
        bdProcDetAviso.Background = Cor(sFundo);
        bdProcDetAviso.BorderBrush = Cor(sCor);
        // Matches the rule used by both kill methods, which also refuse these two levels.
        bool bloqueado = p.Seguranca == "Essencial" || p.Seguranca == "Painel";
        btnProcFinalizar.IsEnabled = !bloqueado;
        btnProcFinalizar.Content = bloqueado ? "FINALIZAÇÃO BLOQUEADA" : (n <= 1 ? "FINALIZAR" : $"FINALIZAR OS {n} PROCESSOS");
    }

    bool Filtrar(object o)
    {
        if (o is not ProcessoLinha p) return false;
        // Category is checked first; the search text is only tried on rows that pass it.
        bool porCategoria = _filtro switch
        {
            "Apps" => p.Categoria == "App",
            "Fundo" => p.Categoria == "Segundo plano",
            "Windows" => p.Categoria == "Windows",
            _ => true,
        };
        if (!porCategoria) return false;
        // The search is a trimmed, case-insensitive substring match on Nome, Titulo and Descricao;
        // empty text passes every row.
        string q = tbProcBusca.Text.Trim();
        if (q == "") return true;
        return p.Nome.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.Titulo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.Descricao.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    void DefinirFiltro(string? filtro)
    {
        // Null keeps the current category, for callers that only need the filter re-run.
        if (filtro != null) _filtro = filtro;
        btnProcFiltroTodos.Tag = _filtro == "Todos" ? "ativo" : "";
        btnProcFiltroApps.Tag = _filtro == "Apps" ? "ativo" : "";
        btnProcFiltroFundo.Tag = _filtro == "Fundo" ? "ativo" : "";
        btnProcFiltroWindows.Tag = _filtro == "Windows" ? "ativo" : "";
        // After refiltering, the header checkbox and detail panel are recomputed against the new
        // set of visible rows.
        _view.Refresh();
        AtualizarSelInfo();
        AtualizarDetalhe();
    }

    void DefinirOrdem(string ordem)
    {
        // DeferRefresh applies the sort changes as one re-sort when the block ends.
        using (_view.DeferRefresh())
        {
            _view.SortDescriptions.Clear();
            // Live sorting tracks the same properties as the sort, so rows move when Notificar
            // reports new CPU or memory values.
            _view.LiveSortingProperties.Clear();
            switch (ordem)
            {
                case "Nome":
                    _view.SortDescriptions.Add(new SortDescription("Titulo", ListSortDirection.Ascending));
                    _view.LiveSortingProperties.Add("Titulo");
                    break;
                case "Cpu":
                    _view.SortDescriptions.Add(new SortDescription("CpuPct", ListSortDirection.Descending));
                    // In CPU order, rows with equal CPU are ordered by memory.
                    _view.SortDescriptions.Add(new SortDescription("MemMB", ListSortDirection.Descending));
                    _view.LiveSortingProperties.Add("CpuPct");
                    _view.LiveSortingProperties.Add("MemMB");
                    break;
                // Any unrecognised order name sorts by memory, descending.
                default:
                    _view.SortDescriptions.Add(new SortDescription("MemMB", ListSortDirection.Descending));
                    _view.LiveSortingProperties.Add("MemMB");
                    break;
            }
            _view.IsLiveSorting = true;
        }
        btnProcOrdNome.Content = ordem == "Nome" ? "PROGRAMA ▲" : "PROGRAMA";
        btnProcOrdCpu.Content = ordem == "Cpu" ? "CPU ▼" : "CPU";
        btnProcOrdMem.Content = ordem == "Mem" ? "MEMÓRIA ▼" : "MEMÓRIA";
        btnProcOrdNome.Tag = ordem == "Nome" ? "ativo" : "";
        btnProcOrdCpu.Tag = ordem == "Cpu" ? "ativo" : "";
        btnProcOrdMem.Tag = ordem == "Mem" ? "ativo" : "";
    }

    // ---------- finalizar processo ----------

    List<ProcessoLinha> Marcados() => _linhas.Where(l => l.Sel).ToList();

    void AtualizarSelInfo()
    {
        // Counts span every marked row, including ones hidden by the filter. Example: five marked
        // with one Essencial gives a button label ending in (4) and a note that one will be
        // skipped.
        var sel = Marcados();
        int total = sel.Count;
        int protegidos = sel.Count(l => l.Seguranca is "Essencial" or "Painel");
        int finalizaveis = total - protegidos;
        btnProcFinalizarSel.IsEnabled = finalizaveis > 0;
        btnProcLimparSel.IsEnabled = total > 0;
        btnProcFinalizarSel.Content = finalizaveis > 0 ? $"FINALIZAR SELECIONADOS ({finalizaveis})" : "FINALIZAR SELECIONADOS";
        txtProcSelInfo.Text = total == 0 ? ""
            : protegidos > 0 ? $"{total} marcado(s)  ·  {protegidos} protegido(s) serão pulados"
            : $"{total} marcado(s)";

        _selMarcando = true;
        try
        {
            // The header checkbox reflects only visible rows: all marked gives true, none marked
            // or an empty view gives false, a mix gives null, the indeterminate state.
            var lista = _view.Cast<ProcessoLinha>().ToList();
            int marcados = lista.Count(l => l.Sel);
            chkProcTodos.IsChecked = lista.Count > 0 && marcados == lista.Count ? true
                : marcados == 0 ? false : null;
        }
        finally { _selMarcando = false; }
    }

    /// <summary>
    /// Only visible rows are changed; marks on rows hidden by the filter stay as they were.
    /// </summary>
    void SelecionarTodos(bool marcar)
    {
        _selLote = true;
        try { foreach (var l in _view.Cast<ProcessoLinha>().ToList()) l.Sel = marcar; }
        finally { _selLote = false; }
        AtualizarSelInfo();
    }

    /// <summary>
    /// The tuple is the count finalized and a list of failure texts; only the first failure text is
    /// shown.
    /// </summary>
    void MostrarResultadoFinalizar((int, List<string>) res)
    {
        var (n, falhas) = res;
        if (falhas.Count == 0)
        {
            Texto(txtProcDetResultado, $"{n} processo(s) finalizado(s).", "SuccessBrush");
            return;
        }
        // The administrator hint is added only when the app is not elevated.
        string dica = !ElevacaoService.EhAdmin()
            ? " Alguns pertencem ao sistema: abra o BelvaTia como administrador para finalizá-los."
            : "";
        Texto(txtProcDetResultado, $"{n} finalizado(s); {falhas.Count} tipo(s) de falha: {falhas[0]}{dica}", "WarningBrush");
    }

    // "Finalizar selecionados": vale para quantos processos entrarem nela — um
    // chrome.exe vira uma linha com varios processos, e todos saem juntos.
    async Task FinalizarSelecionadosAsync()
    {
        var sel = Marcados();
        // Protected rows are left out of the kill but still counted as skipped in the confirmation
        // message.
        var alvos = sel.Where(l => l.Seguranca is not ("Essencial" or "Painel")).ToList();
        if (alvos.Count == 0) return;

        int meu = Environment.ProcessId;
        // PIDs of all chosen rows are flattened into one list, and this process's PID is removed
        // even from rows not marked Painel.
        var ids = alvos.SelectMany(l => l.Pids).Where(id => id != meu).ToList();
        if (ids.Count == 0) return;

        var titulos = alvos.Select(l => l.Titulo).ToList();
        // Up to eight titles are named. Example: eleven titles give eight names followed by e mais
        // 3.
        string lista = string.Join(", ", titulos.Take(8));
        if (titulos.Count > 8) lista += $", e mais {titulos.Count - 8}";
        int pulados = sel.Count - alvos.Count;
        string msg = $"Finalizar {alvos.Count} programa(s), num total de {ids.Count} processo(s)?\r\n\r\n{lista}";
        msg += "\r\n\r\nO que não foi salvo neles será perdido.";
        if (pulados > 0) msg += $"\r\n\r\n{pulados} item(ns) protegido(s) do Windows serão pulados.";
        int cuidado = alvos.Count(l => l.Seguranca == "Cuidado");
        if (cuidado > 0) msg += $"\r\n\r\nATENÇÃO: {cuidado} deles pedem cuidado — {Seg["Cuidado"].Aviso}";

        // Any answer other than Yes, including closing the box, cancels with nothing done.
        if (MessageBox.Show(msg, "Finalizar selecionados", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The button is enabled again by AtualizarSelInfo, reached from the catch block or from
        // the refresh below.
        btnProcFinalizarSel.IsEnabled = false;
        Texto(txtProcDetResultado, "Finalizando os selecionados...", "TextSecondaryBrush");
        try
        {
            MostrarResultadoFinalizar(await Task.Run(() => ProcessosService.Finalizar(ids)));
        }
        catch (Exception e)
        {
            Texto(txtProcDetResultado, "Erro: " + e.Message, "DangerBrush");
            AtualizarSelInfo();
        }
        // The refresh drops rows whose processes are gone, and their marks go with them.
        await AtualizarAsync();
    }

    async Task FinalizarAsync()
    {
        if (lbProcessos.SelectedItem is not ProcessoLinha linha) return;
        // This check repeats the rule behind the disabled button in the detail panel.
        if (linha.Seguranca is "Essencial" or "Painel") return;

        int meu = Environment.ProcessId;
        // After removing this process's own PID, a row left with no PIDs does nothing.
        var ids = linha.Pids.Where(id => id != meu).ToList();
        if (ids.Count == 0) return;

        string msg = ids.Count > 1
            ? $"Finalizar {linha.Titulo} ({ids.Count} processos)?"
            : $"Finalizar {linha.Titulo}?";
        msg += "\r\n\r\nO que não foi salvo nele será perdido.";
        if (linha.Seguranca == "Cuidado") msg += "\r\n\r\nATENÇÃO: " + Seg["Cuidado"].Aviso;

        if (MessageBox.Show(msg, "Finalizar processo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        btnProcFinalizar.IsEnabled = false;
        Texto(txtProcDetResultado, "Finalizando...", "TextSecondaryBrush");
        try
        {
            MostrarResultadoFinalizar(await Task.Run(() => ProcessosService.Finalizar(ids)));
        }
        catch (Exception e) { Texto(txtProcDetResultado, "Erro: " + e.Message, "DangerBrush"); }
        finally { btnProcFinalizar.IsEnabled = true; }
        await AtualizarAsync();
    }
}
