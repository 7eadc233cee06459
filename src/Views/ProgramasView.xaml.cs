/*
 * Lists installed programs, filters and sorts them, shows a detail panel for the selected row and
 * runs each program's registered uninstaller, either singly or in a batch. CarregarAsync reads the
 * list off the UI thread. AtualizarTabela then merges it into _linhas by Chave: it updates
 * existing rows in place, drops rows that vanished and recomputes the totals, then calls
 * ConferirDesinstalacao, AtualizarDetalhe and AtualizarSelInfo. A single uninstall stores its row
 * in _conferir, and the 5-second timer keeps reloading until that key disappears or more than 36
 * checks pass. The batch path stops that timer, locks the single-item buttons through
 * _desinstalandoLote and judges the outcome by which keys remain after one final reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// Programas instalados.
/// </summary>
public partial class ProgramasView : UserControl
{
  /// <summary>
  /// Backing rows for the list. Rows are matched to freshly read programs by Chave, so a row object
  /// survives reloads and keeps its icon and its Sel checkbox.
  /// </summary>
  private readonly ObservableCollection<ProgramaLinha> _linhas = new();
  /// <summary>
  /// Default view over _linhas. Filter, search and sort act only here, so hidden rows stay in
  /// _linhas and still count as marked.
  /// </summary>
  private readonly ListCollectionView _view;
  private string _filtro = "Todos";
  /// <summary>
  /// Chave of the row the detail panel last showed. AtualizarDetalhe uses it to clear the old
  /// result message only when the selection really changes.
  /// </summary>
  private string _selChave = "";

  /// <summary>
  /// Each tick triggers a full reload, and that reload re-runs ConferirDesinstalacao. The timer
  /// only runs while a single uninstall is being checked.
  /// </summary>
  private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
  /// <summary>
  /// Guards CarregarAsync against overlap: a call made while a load is running returns at once
  /// without reloading.
  /// </summary>
  private bool _buscando;
  /// <summary>
  /// Set while AtualizarSelInfo writes the "select all" box, so the box's Click handler ignores
  /// that moment.
  /// </summary>
  private bool _selMarcando;
  /// <summary>
  /// Set while SelecionarTodos flips many rows, so the per-row Checked/Unchecked handlers skip
  /// recomputing the summary each time.
  /// </summary>
  private bool _selLote;
  /// <summary>
  /// True during a batch uninstall; disables the single-item uninstall button and the batch
  /// buttons.
  /// </summary>
  private bool _desinstalandoLote;
  /// <summary>
  /// MinValue makes the 30-second freshness check in LoadDataAsync fail on the very first call.
  /// </summary>
  private DateTime _carregadoEm = DateTime.MinValue;

  // Conferência de uma desinstalação que NÃO é silenciosa (Inno/MSI/NSIS): a janela do
  // desinstalador pode continuar aberta, então confiar no código de saída seria conversa.
  // Depois que a remoção foi disparada, consultamos o Uninstall de novo a cada 5 s; quando
  // a chave evapora, aí sim está pronto.
  // Item3 = quantas vezes já conferimos; passou daqui sem sumir, atualizamos a tela
  // mesmo assim para não deixar o item para sempre marcado como "desinstalando".
  private (string Chave, string Nome, int Tentativas)? _conferir;

  public ProgramasView()
  {
    InitializeComponent();

    // The default view of an ObservableCollection is a ListCollectionView, and that type exposes
    // the Filter and SortDescriptions used below.
    _view = (ListCollectionView)CollectionViewSource.GetDefaultView(_linhas);
    _view.Filter = Filtrar;
    lbProgramas.ItemsSource = _view;
    // Starts sorted by name so the list is ordered before the first load arrives.
    DefinirOrdem("Nome");

    // The returned Task is discarded. CarregarAsync catches its own exceptions and shows them in
    // the footer.
    _pollTimer.Tick += (_, _) => _ = CarregarAsync();

    lbProgramas.SelectionChanged += (_, _) => AtualizarDetalhe();

    btnProgAtualizar.Click += (_, _) =>
    {
      // Clears any leftover status banner before a manual refresh.
      Status("");
      _ = CarregarAsync();
    };

    btnProgFiltroTodos.Click += (_, _) => DefinirFiltro("Todos");
    btnProgFiltroGrandes.Click += (_, _) => DefinirFiltro("Grandes");
    btnProgFiltroRecentes.Click += (_, _) => DefinirFiltro("Recentes");
    btnProgFiltroIndesejados.Click += (_, _) => DefinirFiltro("Indesejados");
    btnProgFiltroProtegidos.Click += (_, _) => DefinirFiltro("Protegidos");
    bdProgTileProtegidos.MouseLeftButtonUp += (_, _) => DefinirFiltro("Protegidos");

    btnProgOrdNome.Click += (_, _) => DefinirOrdem("Nome");
    btnProgOrdTamanho.Click += (_, _) => DefinirOrdem("Tamanho");
    btnProgOrdData.Click += (_, _) => DefinirOrdem("Data");

    tbProgBusca.TextChanged += (_, _) =>
    {
      txtProgBuscaDica.Visibility = string.IsNullOrEmpty(tbProgBusca.Text) ? Visibility.Visible : Visibility.Collapsed;
      // Calling without an argument keeps the current category filter and only reapplies it with
      // the new search text.
      DefinirFiltro();
    };

    btnProgDesinstalar.Click += (_, _) => _ = DesinstalarAsync(false);
    btnProgForcar.Click += (_, _) => _ = DesinstalarAsync(true);
    btnProgAbrirPasta.Click += (_, _) =>
    {
      ProgramaLinha? l = Selecionado;
      // Opens the folder only if the recorded path still exists. Quoting keeps paths with spaces
      // as a single argument.
      if (l != null && l.Local.Length > 0 && (Directory.Exists(l.Local) || File.Exists(l.Local)))
        Abrir("explorer.exe", "\"" + l.Local + "\"");
    };
    btnProgWindows.Click += (_, _) => AbrirAppsWindows();
    btnProgWindowsTopo.Click += (_, _) => AbrirAppsWindows();

    chkProgTodos.Click += (_, _) =>
    {
      // Ignores clicks that arrive while AtualizarSelInfo is setting the box's state.
      if (_selMarcando) return;
      // Algum visível desmarcado → marca todos; todos já marcados → limpa.
      bool marcar = _view.Cast<ProgramaLinha>().ToList().Any(x => !x.Sel);
      SelecionarTodos(marcar);
    };
    btnProgLimparSel.Click += (_, _) => SelecionarTodos(false);

    // Row checkboxes raise routed Checked/Unchecked events that bubble up to the list, so one
    // handler on the list covers every row.
    lbProgramas.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) =>
    {
      if (!_selLote) AtualizarSelInfo();
    }));
    lbProgramas.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) =>
    {
      if (!_selLote) AtualizarSelInfo();
    }));
    btnProgDesinstalarSel.Click += async (_, _) => await DesinstalarSelecionadosAsync();

    // Polling keeps running after the view unloads if an uninstall is still being checked, so the
    // check can still finish.
    Unloaded += (_, _) => { if (_conferir == null) _pollTimer.Stop(); };
  }

  public Task LoadDataAsync()
  {
    // Skips reloading when data exists and was loaded less than 30 seconds ago, for example when
    // switching back to this view quickly.
    if (_linhas.Count > 0 && (DateTime.Now - _carregadoEm).TotalSeconds < 30)
      return Task.CompletedTask;
    return CarregarAsync();
  }

  // ---------------------------------------------------------------- auxiliares
  private Brush PincelRecurso(string chave) => (Brush)FindResource(chave);
  private static SolidColorBrush Cor(string hex) => UiUtil.Cor(hex);

  private ProgramaLinha? Selecionado => lbProgramas.SelectedItem as ProgramaLinha;

  private static void Abrir(string arquivo, string args = "")
  {
    // UseShellExecute lets the shell resolve URIs such as ms-settings: and control panel files,
    // not just executables.
    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arquivo, args) { UseShellExecute = true }); }
    catch { /* ausente — sem aviso, igual ao resto do app */ }
  }

  private static void AbrirAppsWindows()
  {
    // Opens the modern apps settings page, and falls back to the classic Programs and Features
    // applet if that launch throws.
    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); }
    catch { Abrir("appwiz.cpl"); }
  }

  private void Resultado(string texto, string corRecurso)
  {
    txtProgDetResultado.Text = texto;
    txtProgDetResultado.Foreground = PincelRecurso(corRecurso);
  }

  private void Status(string texto, string? corRecurso = null)
  {
    // Hides the banner when there is no text or no color. Status("") is how callers clear it.
    if (string.IsNullOrEmpty(texto) || corRecurso == null) { bdProgStatus.Visibility = Visibility.Collapsed; return; }
    Brush cor = PincelRecurso(corRecurso);
    txtProgStatus.Text = texto;
    txtProgStatus.Foreground = cor;
    bdProgStatus.BorderBrush = cor;
    bdProgStatus.Visibility = Visibility.Visible;
  }

  private static string FormatarMB(double mb)
  {
    // pt-BR formatting uses a comma for decimals and a dot for thousands. For example, 1536 MB
    // becomes "1,5 GB" and 1200.4 MB becomes "1,2 GB".
    CultureInfo ptBR = CultureInfo.GetCultureInfo("pt-BR");
    // Zero or negative sizes mean the program reported no size, so "--" is shown and no "0 MB".
    if (mb <= 0) return "--";
    if (mb >= 1024) return (mb / 1024).ToString("N1", ptBR) + " GB";
    if (mb >= 1) return mb.ToString("N0", ptBR) + " MB";
    return "< 1 MB";
  }

  /// <summary>Ícone do executável. Fica null quando não dá para extrair, e o painel
  /// mostra o glifo no lugar.</summary>
  private static ImageSource? Icone(string caminho) => UiUtil.Icone(caminho);
  // ---------------------------------------------------------------- carga
  private async Task CarregarAsync()
  {
    if (_buscando) return;
    _buscando = true;
    try
    {
      // Listing and icon extraction both run on a worker thread. Only the merge back into the
      // collection happens on the UI thread.
      List<ProgramasService.Programa> itens = await Task.Run(() =>
      {
        List<ProgramasService.Programa> lista = ProgramasService.Listar();
        // O ícone faz P/Invoke e demora na 1ª vez — por programa, fora do UI, para a
        // lista não engasgar inteira por causa de um executável sem ícone.
        foreach (ProgramasService.Programa p in lista)
          if (p.Icone.Length > 0 && !UiUtil.IconeEmCache(p.Icone)) UiUtil.Icone(p.Icone);
        return lista;
      });

      AtualizarTabela(itens);
      // Recorded only after a successful merge, so a failed read does not reset the 30-second
      // cache window.
      _carregadoEm = DateTime.Now;
    }
    catch (Exception ex) { txtProgRodape.Text = "ERRO AO LER OS PROGRAMAS: " + ex.Message; }
    finally { _buscando = false; }
  }

  private void AtualizarTabela(List<ProgramasService.Programa> itens)
  {
    // Atualiza sem recriar: a linha que está aberta na tela só recebe os campos novos,
    // e o ícone carregado é reaproveitado.
    HashSet<string> chavesRecebidas = new();
    // Clamped to at least 1 so the bar width division below never divides by zero, even with an
    // empty list or all sizes at 0.
    double maior = Math.Max(1, itens.Count > 0 ? itens.Max(p => p.TamanhoMB) : 1);
    // Programs installed on or after this day (30 days back) count as recent, get the "NOVO" seal
    // and pass the "Recentes" filter.
    DateTime corte = DateTime.Today.AddDays(-30);
    double espaco = 0;
    int recentes = 0, indesejados = 0, protegidos = 0;

    foreach (ProgramasService.Programa p in itens)
    {
      chavesRecebidas.Add(p.Chave);
      // Reuses the existing row with the same Chave; only when none is found is a new row built.
      ProgramaLinha? l = _linhas.FirstOrDefault(x => x.Chave == p.Chave);
      bool novo = l == null;
      l ??= new ProgramaLinha { Chave = p.Chave };

      double mb = p.TamanhoMB;
      espaco += mb;

      bool ehRecente = false;
      string data = "--";
      long ordem = 0;
      if (p.InstaladoEm is { } quando)
      {
        data = quando.ToString("dd/MM/yyyy");
        // The yyyyMMdd text parses to an eight-digit number that grows with the date, so sorting
        // by DataOrdem sorts chronologically. Rows with no date get 0 and end up last in the
        // descending date sort.
        ordem = long.Parse(quando.ToString("yyyyMMdd"));
        ehRecente = quando >= corte;
      }
      if (ehRecente) recentes++;
      string cat = p.Categoria;
      if (cat == "Indesejado") indesejados++;
      if (cat == "Essencial") protegidos++;

      (string Texto, string Cor, string Fundo, string Borda)? selo = cat switch
      {
        "Essencial" => ("NÃO DESINSTALAR", "#FF6B70", "#2B1519", "#99E5484D"),
        "Indesejado" => ("POSSÍVEL INDESEJADO", "#F5C04A", "#2A2210", "#00000000"),
        _ when ehRecente => ("NOVO", "#7DD3F0", "#0F2530", "#00000000"),
        _ when mb >= 1024 => ("PESADO", "#C4B5FD", "#211A33", "#00000000"),
        _ => null,
      };

      List<string> partes = new();
      if (p.Editor.Length > 0) partes.Add(p.Editor);
      if (p.Versao.Length > 0) partes.Add("v" + p.Versao);

      l.Nome = p.Nome;
      l.Editor = p.Editor;
      l.Versao = p.Versao;
      l.Linha2 = partes.Count > 0 ? string.Join("  ·  ", partes) : "fabricante não informado";
      l.TamanhoMB = mb;
      l.TamanhoTexto = FormatarMB(mb);
      // Color thresholds: 5120 MB and above gets one color, any positive size another, and unknown
      // size (0) a third.
      l.TamanhoCor = mb >= 5 * 1024 ? "#C4B5FD" : mb > 0 ? "#E6E8EB" : "#5A616B";
      // The bar is scaled against the largest program to a maximum of 88, with 2 as the minimum
      // visible width. With maior = 2000, 500 MB gives 22, and 10 MB gives 0.44, which is raised
      // to 2.
      l.TamanhoBarra = mb > 0 ? Math.Max(2, Math.Round(88 * mb / maior, 1)) : 0;
      l.DataTexto = data;
      l.DataOrdem = ordem;
      l.DataCor = ehRecente ? "#7DD3F0" : "#8B929B";
      l.Recente = ehRecente;
      l.Local = p.Local;
      l.IconeCaminho = p.Icone;
      l.Desinstalar = p.Desinstalar;
      l.DesinstalarSilencioso = p.DesinstalarSilencioso;
      l.Escopo = p.Escopo;
      l.Arquitetura = p.Arquitetura;
      l.Categoria = cat;
      l.Msi = p.Msi;
      l.SemRemocao = p.SemRemocao;
      l.SeloTexto = selo?.Texto ?? "";
      l.SeloCor = selo?.Cor ?? "#8B929B";
      l.SeloFundo = selo?.Fundo ?? "#1A1F25";
      l.SeloVis = selo != null ? Visibility.Visible : Visibility.Collapsed;
      l.SeloBorda = selo?.Borda ?? "#00000000";
      l.SeloEscudoVis = cat == "Essencial" ? Visibility.Visible : Visibility.Collapsed;
      // The tooltip text is set only for Essencial (protection type plus reason) and Indesejado
      // rows; every other row gets null.
      l.SeloDica = cat == "Essencial"
        ? p.TipoProtecao + ": " + p.Motivo
        : cat == "Indesejado"
          ? "Costuma vir de carona em outros instaladores ou exibir anúncios."
          : null;
      l.IconeBorda = cat == "Essencial" ? "#99E5484D" : cat == "Indesejado" ? "#66F5C04A" : "#252C35";
      l.TipoProtecao = p.TipoProtecao;
      l.Motivo = p.Motivo;

      // Only new rows load an icon. Existing rows keep the image they already have, which is why
      // IconeCaminho changes alone do not reload it.
      if (novo)
      {
        l.Icone = Icone(p.Icone);
        // IconeVis is shown when there is no image, so the placeholder glyph takes the icon's
        // place.
        l.IconeVis = l.Icone != null ? Visibility.Collapsed : Visibility.Visible;
        _linhas.Add(l);
      }
      else
      {
        l.Notificar();
      }
    }

    // Removidos saem da tabela; o que sobrou fica na ordem lida, sem sumir e reaparecer.
    for (int k = _linhas.Count - 1; k >= 0; k--)
      if (!chavesRecebidas.Contains(_linhas[k].Chave)) _linhas.RemoveAt(k);
    // Rows updated in place do not re-filter or re-sort by themselves; Refresh reapplies both with
    // the new values.
    _view.Refresh();

    txtProgCarregando.Visibility = Visibility.Collapsed;
    txtProgQtd.Text = itens.Count.ToString();
    txtProgEspaco.Text = FormatarMB(espaco);
    txtProgRecentes.Text = recentes.ToString();
    txtProgIndesejados.Text = indesejados.ToString();
    // Contador zerado é notícia boa: mostra verde em vez de ficar amarelo para sempre.
    Brush corIndes = indesejados > 0 ? PincelRecurso("WarningBrush") : Cor("#5FD37A");
    txtProgIndesejados.Foreground = corIndes;
    txtProgIndesejadosIcone.Foreground = corIndes;
    btnProgFiltroIndesejados.Content = indesejados > 0 ? $"POSSÍVEIS INDESEJADOS  {indesejados}" : "POSSÍVEIS INDESEJADOS";
    txtProgProtegidos.Text = protegidos.ToString();
    txtProgFiltroProtegidos.Text = $"NÃO DESINSTALAR  {protegidos}";
    txtProgRodape.Text = $"{itens.Count} PROGRAMAS  //  {FormatarMB(espaco)} NO DISCO  //  ATUALIZADO ÀS {DateTime.Now:HH:mm:ss}";

    // Must run after the merge, because it decides completion by whether the key is still in
    // _linhas. It also runs before AtualizarDetalhe so the buttons reflect the updated _conferir.
    ConferirDesinstalacao();
    AtualizarDetalhe();
    AtualizarSelInfo();
  }

  /// <summary>
  /// Confere uma desinstalação que estava na mão do programa: só está pronto quando ele
  /// sumiu do Uninstall. Para o polling sozinho quando acaba, ou quando passa do prazo.
  /// </summary>
  private void ConferirDesinstalacao()
  {
    // Nothing is being checked unless a single uninstall set _conferir.
    if (_conferir is not { } c) return;
    bool ainda = _linhas.Any(x => x.Chave == c.Chave);
    if (!ainda)
    {
      _pollTimer.Stop();
      _conferir = null;
      Status("PRONTO: " + c.Nome + " FOI DESINSTALADO", "SuccessBrush");
      return;
    }

    // c is a copy of the tuple, so the incremented count must be written back to _conferir or it
    // would be lost.
    c.Tentativas++; _conferir = c;
    // The first check happens on the reload right after the uninstaller returns. Polling starts
    // only here, and later checks arrive on each timer tick.
    if (c.Tentativas == 1)
    {
      Status("AGUARDANDO O DESINSTALADOR...", "WarningBrush");
      Resultado(
        "O programa ainda aparece como instalado. Se a janela do "
        + "desinstalador estiver aberta, conclua por lá — o SymeBex confere sozinho a cada 5 segundos.",
        "WarningBrush");
      _pollTimer.Start();
      return;
    }

    // The 37th check gives up, about 36 × 5 s = 3 minutes after polling started. The row stays in
    // the list, and clearing _conferir unlocks its uninstall button again.
    if (c.Tentativas > 36)
    {
      _pollTimer.Stop();
      _conferir = null;
      Status("");
      Resultado(c.Nome + " continua instalado (a desinstalação foi cancelada ou não terminou).", "TextSecondaryBrush");
      AtualizarDetalhe();
    }
  }
  // ---------------------------------------------------------------- filtro, ordem, detalhe

  private bool Filtrar(object o)
  {
    // Anything in the view that is not a ProgramaLinha is hidden.
    if (o is not ProgramaLinha l) return false;
    bool ok = _filtro switch
    {
      "Grandes" => l.TamanhoMB >= 1024,
      "Recentes" => l.Recente,
      "Indesejados" => l.Categoria == "Indesejado",
      "Protegidos" => l.Categoria == "Essencial",
      _ => true,
    };
    // A blank or whitespace-only search matches everything. Otherwise the category filter must
    // pass first, and then the name or publisher must contain the text, ignoring case.
    string busca = tbProgBusca?.Text?.Trim() ?? "";
    if (ok && busca.Length > 0)
      ok = l.Nome.Contains(busca, StringComparison.CurrentCultureIgnoreCase)
        || l.Editor.Contains(busca, StringComparison.CurrentCultureIgnoreCase);
    return ok;
  }

  private void DefinirFiltro(string? filtro = null)
  {
    if (filtro != null) _filtro = filtro;
    // Only the button matching the current filter gets the "ativo" Tag; all others get "".
    btnProgFiltroTodos.Tag = _filtro == "Todos" ? "ativo" : "";
    btnProgFiltroProtegidos.Tag = _filtro == "Protegidos" ? "ativo" : "";
    btnProgFiltroGrandes.Tag = _filtro == "Grandes" ? "ativo" : "";
    btnProgFiltroRecentes.Tag = _filtro == "Recentes" ? "ativo" : "";
    btnProgFiltroIndesejados.Tag = _filtro == "Indesejados" ? "ativo" : "";
    _view.Refresh();
    // The selection may have just been filtered out, so the detail panel and the select-all state
    // are recomputed.
    AtualizarDetalhe();
    AtualizarSelInfo();
  }

  private void DefinirOrdem(string ordem)
  {
    _view.SortDescriptions.Clear();
    // Size and date sort in descending order. Name is always added last, so it breaks ties and is
    // the only key when sorting by name.
    if (ordem == "Tamanho") _view.SortDescriptions.Add(new SortDescription("TamanhoMB", ListSortDirection.Descending));
    if (ordem == "Data") _view.SortDescriptions.Add(new SortDescription("DataOrdem", ListSortDirection.Descending));
    _view.SortDescriptions.Add(new SortDescription("Nome", ListSortDirection.Ascending));

    btnProgOrdNome.Content = ordem == "Nome" ? "PROGRAMA ▲" : "PROGRAMA";
    btnProgOrdTamanho.Content = ordem == "Tamanho" ? "TAMANHO ▼" : "TAMANHO";
    btnProgOrdData.Content = ordem == "Data" ? "INSTALADO EM ▼" : "INSTALADO EM";
    btnProgOrdNome.Tag = ordem == "Nome" ? "ativo" : "";
    btnProgOrdTamanho.Tag = ordem == "Tamanho" ? "ativo" : "";
    btnProgOrdData.Tag = ordem == "Data" ? "ativo" : "";
  }

  private void AtualizarDetalhe()
  {
    ProgramaLinha? l = Selecionado;
    if (l == null)
    {
      pnlProgVazio.Visibility = Visibility.Visible;
      svProgDetalhe.Visibility = Visibility.Collapsed;
      _selChave = "";
      return;
    }

    // True when this row is the one awaiting confirmation of its uninstall. It keeps the waiting
    // message and blocks a second uninstall.
    bool emConferencia = _conferir is { } cf && cf.Chave == l.Chave;
    if (l.Chave != _selChave)
    {
      _selChave = l.Chave;
      // O resultado da linha anterior não pode virar mensagem da próxima.
      if (!emConferencia) txtProgDetResultado.Text = "";
    }
    pnlProgVazio.Visibility = Visibility.Collapsed;
    svProgDetalhe.Visibility = Visibility.Visible;

    string tipo = l.Categoria;
    double mb = l.TamanhoMB;
    string corHex = tipo switch { "Essencial" => "#FF6B70", "Indesejado" => "#F5C04A", _ => "#4FC3E8" };
    pathProgDetHex.Stroke = Cor(corHex);
    if (pathProgDetHex.Effect is DropShadowEffect glow)
    {
      // A frozen Freezable cannot be changed, so the effect is replaced with a modifiable clone
      // before its color is set.
      if (glow.IsFrozen) { glow = glow.Clone(); pathProgDetHex.Effect = glow; }
      glow.Color = (Color)ColorConverter.ConvertFromString(corHex);
    }

    if (l.Icone != null) { imgProgDet.Source = l.Icone; txtProgDetGlifo.Visibility = Visibility.Collapsed; }
    else { imgProgDet.Source = null; txtProgDetGlifo.Visibility = Visibility.Visible; }

    txtProgDetTitulo.Text = l.Nome;
    txtProgDetEditor.Text = l.Editor.Length > 0 ? l.Editor : "Fabricante não informado";
    if (l.SeloVis == Visibility.Visible)
    {
      txtProgDetSelo.Text = l.SeloTexto;
      txtProgDetSelo.Foreground = Cor(l.SeloCor);
      bdProgDetSelo.Background = Cor(l.SeloFundo);
    }
    else
    {
      txtProgDetSelo.Text = "PROGRAMA";
      txtProgDetSelo.Foreground = Cor("#9AA1AA");
      bdProgDetSelo.Background = Cor("#1A1F25");
    }
    // Any scope other than "Usuario" is treated as a machine-wide installation.
    txtProgDetEscopo.Text = l.Escopo == "Usuario" ? "SÓ ESTE USUÁRIO" : "TODOS OS USUÁRIOS";
    txtProgDetInstalador.Text = l.Msi ? "INSTALADOR MSI" : "INSTALADOR PRÓPRIO";

    string tamanhoTexto = FormatarMB(mb);
    bool protegido = tipo == "Essencial";
    pnlProgDetProtegido.Visibility = protegido ? Visibility.Visible : Visibility.Collapsed;
    string analise;
    (string Texto, string Fundo, string Borda) cores;
    // The analysis uses the same priority as the seal: protected, then unwanted, then recent, then
    // 1024 MB or more, then ordinary.
    if (protegido)
    {
      txtProgDetProtegido.Text = "NÃO DESINSTALAR  ·  " + l.TipoProtecao;
      analise = l.Motivo;
      cores = ("#FFC2C4", "#2B1519", "#E5484D");
    }
    else if (tipo == "Indesejado")
    {
      analise = "Este programa costuma vir \"de carona\" em outros instaladores, ou exibe avisos "
        + "exagerados para vender a versão paga. Se você não lembra de ter instalado, pode remover sem medo.";
      cores = ("#F5D58A", "#2A2210", "#66F5C04A");
    }
    else if (l.Recente)
    {
      analise = "Instalado recentemente (" + l.DataTexto + "). Se não foi você que instalou, confira o fabricante "
        + "— programas que aparecem sozinhos costumam vir junto com outros instaladores.";
      cores = ("#A5E3F5", "#0F2530", "#664FC3E8");
    }
    else if (mb >= 1024)
    {
      analise = "Ocupa " + tamanhoTexto + " no disco. Se você não usa mais, desinstalar libera esse espaço.";
      cores = ("#D6CCFE", "#211A33", "#66A78BFA");
    }
    else
    {
      analise = "Programa comum: desinstalar remove só ele. Se você não usa mais, pode tirar.";
      cores = ("#C9CDD2", "#12161B", "#2A313A");
    }
    txtProgDetAnalise.Text = analise;
    txtProgDetAnalise.Foreground = Cor(cores.Texto);
    bdProgDetAnalise.Background = Cor(cores.Fundo);
    bdProgDetAnalise.BorderBrush = Cor(cores.Borda);

    txtProgDetTamanho.Text = mb > 0 ? tamanhoTexto : "não informado";
    txtProgDetData.Text = l.DataTexto;
    txtProgDetVersao.Text = l.Versao.Length > 0 ? l.Versao : "--";
    txtProgDetArq.Text = l.Arquitetura.Length > 0 ? l.Arquitetura : "--";
    txtProgDetLocal.Text = l.Local.Length > 0 ? l.Local : "O programa não informou a pasta de instalação.";
    btnProgAbrirPasta.IsEnabled = l.Local.Length > 0;

    // O desinstalar fica travado para protegidos, para quem não permite remoção, durante a
    // conferência deste item e durante a desinstalação em lote.
    bool semRemocao = l.SemRemocao;
    btnProgDesinstalar.IsEnabled = !semRemocao && !emConferencia && !protegido && !_desinstalandoLote;
    txtProgDesinstTexto.Text = protegido ? "PROTEGIDO — NÃO DESINSTALAR" : "DESINSTALAR PROGRAMA";
    txtProgDesinstIcone.Text = (protegido ? '\uEA18' : '\uE74D').ToString();
    // The force button is offered only for protected items that can be removed and are not already
    // being checked; it leads to the double confirmation in DesinstalarAsync.
    btnProgForcar.Visibility = protegido && !semRemocao && !emConferencia
      ? Visibility.Visible : Visibility.Collapsed;

    // The explanation is chosen in order: protected, not removable, then machine-wide without
    // admin rights (UAC prompt), then the plain case.
    txtProgDetComo.Text = protegido
      ? "O BelvaTia trava a desinstalação deste item para proteger o Windows, o "
        + "hardware e os seus jogos."
      : semRemocao
        ? "Este programa não permite ser removido por aqui. Use 'Abrir no Windows'."
        : l.Escopo != "Usuario" && !ElevacaoService.EhAdmin()
          ? "Abre o desinstalador oficial do próprio programa — o mesmo que o Windows usa. "
            + "O Windows vai pedir permissão de administrador (UAC). Depois é só seguir as etapas "
            + "na janela que abrir."
          : "Abre o desinstalador oficial do próprio programa — o mesmo que o Windows usa. "
            + "É só seguir as etapas na janela que abrir; a lista se atualiza sozinha quando terminar.";
  }
  /// <summary>Desinstala pelo caminho que o próprio programa registrou — nunca apaga arquivo
  /// à mão. O de usuário roda sem aviso; o de máquina inteira aciona o UAC.</summary>
  private async Task DesinstalarAsync(bool forcar)
  {
    ProgramaLinha? l = Selecionado;
    if (l == null) return;

    // Prefers the interactive uninstall command and falls back to the silent one. With neither,
    // nothing happens.
    string cmd = l.Desinstalar.Length > 0 ? l.Desinstalar : l.DesinstalarSilencioso;
    if (cmd.Length == 0) return;

    if (l.Categoria == "Essencial")
    {
      // The normal button never removes a protected item. Only the force path goes on, and each of
      // the two dialogs defaults to No.
      if (!forcar) return;
      if (MessageBox.Show(
        $"\"{l.Nome}\" está marcado como NÃO DESINSTALAR ({l.TipoProtecao}).\r\n\r\n"
        + $"{l.Motivo}\r\n\r\nTem certeza de que quer desinstalar mesmo assim?",
        "Programa protegido", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
        != MessageBoxResult.Yes) return;
      if (MessageBox.Show(
        "ÚLTIMA CONFIRMAÇÃO\r\n\r\n"
        + $"Desinstalar \"{l.Nome}\" pode prejudicar o Windows, o hardware ou os seus jogos. "
        + "O BelvaTia NÃO recomenda.\r\n\r\nContinuar?",
        "Programa protegido", MessageBoxButton.YesNo, MessageBoxImage.Stop, MessageBoxResult.No)
        != MessageBoxResult.Yes) return;
    }
    else
    {
      string texto = $"Desinstalar \"{l.Nome}\"?\r\n\r\nVai abrir o desinstalador oficial do programa (o mesmo que o "
        + "Windows usa). É só seguir as etapas na janela dele.";
      if (
        MessageBox.Show(
          texto,
          "Desinstalar programa",
          MessageBoxButton.YesNo,
          MessageBoxImage.Question
        ) != MessageBoxResult.Yes
      )
        return;
    }

    // Locks the buttons while the uninstaller runs, so the same item cannot be started twice.
    btnProgDesinstalar.IsEnabled = false;
    btnProgForcar.Visibility = Visibility.Collapsed;
    Resultado("Abrindo o desinstalador... conclua na janela que abrir.", "TextSecondaryBrush");
    Status("DESINSTALADOR ABERTO...", "WarningBrush");
    // Diferente do desinstalador silencioso, que devolve o resultado na hora, o
    // desinstalador comum abre uma janela e o programa pode continuar instalado depois do
    // "Concluir". Então não se declara pronto pelo código de saída: a linha fica como
    // "desinstalando" e o polling tira do ar quando a chave de registro sumir de fato.
    _conferir = (l.Chave, l.Nome, 0);
    bool elevado = l.Escopo != "Usuario";
    try
    {
      await ProgramasService.DesinstalarAsync(cmd, elevado, 1800);
    }
    catch (Exception ex)
    {
      // If the uninstaller fails to start, the check is cancelled and the detail panel re-enables
      // the buttons.
      _conferir = null;
      Status("");
      Resultado("Não foi possível: " + ex.Message, "DangerBrush");
      AtualizarDetalhe();
      return;
    }
    Resultado("O desinstalador foi fechado. Conferindo se o programa saiu...", "TextSecondaryBrush");
    // This reload drives ConferirDesinstalacao. It either finishes at once because the key is gone
    // or starts polling.
    await CarregarAsync();
  }
  // ---------------------------------------------------------------- selecao em lote

  /// <summary>Marcados da tabela inteira, lidos do checkbox de cada <b>linha</b>.</summary>
  private List<ProgramaLinha> Marcados()
    => _linhas.Where(l => l.Sel).ToList();

  /// <summary>Marcado passível de remoção: os protegidos ficam de fora.</summary>
  private static bool PodeLote(ProgramaLinha l)
    => l.Categoria != "Essencial" && !l.SemRemocao
      && (l.Desinstalar.Length > 0 || l.DesinstalarSilencioso.Length > 0);

  /// <summary>
  /// Contagem + espaço dos marcados + estado da caixa "marcar todos". A contagem é da
  /// tabela inteira, não só da vista filtrada.
  /// </summary>
  private void AtualizarSelInfo()
  {
    List<ProgramaLinha> marcados = Marcados();
    int total = marcados.Count;
    int aplicaveis = marcados.Count(PodeLote);
    // This count covers every marked row that cannot be batch-removed, not only the Essencial
    // ones.
    int protegidos = total - aplicaveis;

    btnProgDesinstalarSel.IsEnabled = aplicaveis > 0 && !_desinstalandoLote;
    btnProgLimparSel.IsEnabled = total > 0 && !_desinstalandoLote;
    btnProgDesinstalarSel.Content = aplicaveis > 0 ? $"DESINSTALAR SELECIONADOS ({aplicaveis})" : "DESINSTALAR SELECIONADOS";

    // Only rows that will actually be removed count toward the freed space.
    double espaco = marcados.Where(PodeLote).Sum(l => l.TamanhoMB);
    string espacoTxt = espaco > 0 ? "  ·  libera ~" + FormatarMB(espaco) : "";
    txtProgSelInfo.Text = total == 0
      ? ""
      : protegidos > 0
        ? $"{total} marcado(s){espacoTxt}  ·  {protegidos} protegido(s) serão pulados"
        : $"{total} marcado(s){espacoTxt}";

    // Estado do "todos" — marcada só quando estão marcados TODOS os visíveis.
    _selMarcando = true;
    try
    {
      List<ProgramaLinha> visiveis = _view.Cast<ProgramaLinha>().ToList();
      int n = visiveis.Count(l => l.Sel);
      // Three states: true when every visible row is marked, false when none are, and null
      // (indeterminate) for a mix. An empty view shows false.
      chkProgTodos.IsChecked = visiveis.Count > 0 && n == visiveis.Count ? true
        : n == 0 ? false : null;
    }
    finally { _selMarcando = false; }
  }

  /// <summary>Marca/limpa o que há na vista. Em lote, sem juntar o resumo a cada item.</summary>
  private void SelecionarTodos(bool marcar)
  {
    _selLote = true;
    // The ToList snapshot fixes the visible set before any checkbox changes.
    try { foreach (ProgramaLinha l in _view.Cast<ProgramaLinha>().ToList()) l.Sel = marcar; }
    finally { _selLote = false; }
    AtualizarSelInfo();
  }

  /// <summary>
  /// Desinstala os marcados, um por vez. Em lote nunca vai à força e nunca apaga arquivo à
  /// mão — o jeito é o mesmo do item único: o desinstalador oficial de cada programa. O de
  /// usuário roda sozinho; o de todos os usuários puxa a janela do UAC (uma por programa),
  /// que é como o Windows trata isso.
  /// </summary>
  private async Task DesinstalarSelecionadosAsync()
  {
    // Prevents a second batch while one is running.
    if (_desinstalandoLote) return;
    List<ProgramaLinha> marcados = Marcados();
    List<ProgramaLinha> alvos = marcados.Where(PodeLote).ToList();
    if (alvos.Count == 0) return;

    // Protegidos NÃO entram no lote, nem sob confirmação: são sempre pulados.
    string lista = string.Join("\r\n", alvos.Take(10).Select(l => "  •  " + l.Nome));
    // The confirmation lists at most ten names. For 14 targets it shows ten names plus "e mais 4".
    if (alvos.Count > 10) lista += $"\r\n  •  e mais {alvos.Count - 10}";

    int pulados = marcados.Count - alvos.Count;
    string resumo = $"Desinstalar {alvos.Count} programa(s)?\r\n\r\n{lista}\r\n\r\n"
      + "O desinstalador oficial de cada um abre na sequência — um de cada vez. Siga as "
      + "etapas em cada janela; quando uma terminar, a próxima abre sozinha.";
    // The UAC note is added only when some target is machine-wide and the app is not already
    // elevated.
    if (alvos.Any(l => l.Escopo != "Usuario") && !ElevacaoService.EhAdmin())
      resumo += "\r\n\r\nAlguns pedem permissão de administrador: o Windows vai mostrar o "
        + "aviso (UAC) para cada um deles.";
    if (pulados > 0)
      resumo += $"\r\n\r\n{pulados} item(ns) marcado(s) como NÃO DESINSTALAR (ou sem "
        + "desinstalador) serão pulados.";
    if (MessageBox.Show(resumo, "Desinstalar selecionados", MessageBoxButton.YesNo,
          MessageBoxImage.Question) != MessageBoxResult.Yes) return;

    _desinstalandoLote = true;
    // No lote, quem coordena a conferência é este laço, não o polling.
    _pollTimer.Stop();
    // Drops any pending single-item check so its timer cannot trigger reloads in the middle of the
    // batch.
    _conferir = null;
    AtualizarSelInfo();
    btnProgDesinstalar.IsEnabled = false;

    var falhas = new List<string>();
    bool parar = false;
    try
    {
      // Uninstallers run strictly one after another. Each await finishes before the next starts,
      // and parar ends the loop after a failure the user chose not to continue past.
      for (int i = 0; i < alvos.Count && !parar; i++)
      {
        ProgramaLinha l = alvos[i];
        string cmd = l.Desinstalar.Length > 0 ? l.Desinstalar : l.DesinstalarSilencioso;
        Status($"DESINSTALANDO {i + 1}/{alvos.Count}: {l.Nome.ToUpperInvariant()}", "WarningBrush");
        txtProgSelInfo.Text = $"Desinstalador {i + 1} de {alvos.Count} aberto — conclua na janela dele.";

        try
        {
          await ProgramasService.DesinstalarAsync(cmd, l.Escopo != "Usuario", 1800);
        }
        catch (Exception ex)
        {
          falhas.Add(l.Nome + ": " + ex.Message);
          // The continue prompt is skipped after the last target, since there is nothing left to
          // ask about.
          if (i < alvos.Count - 1 && MessageBox.Show(
            $"Não foi possível desinstalar \"{l.Nome}\":\r\n{ex.Message}\r\n\r\nContinuar com os próximos?",
            "Desinstalar selecionados", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            parar = true;
        }
      }
    }
    finally { _desinstalandoLote = false; }

    await CarregarAsync();

    // Confere o desfecho: o que ainda aparece na lista continua instalado.
    var restantes = new HashSet<string>(_linhas.Select(x => x.Chave));
    // Success is measured only by whether a target's key is gone after the reload, not by whether
    // its uninstaller call threw.
    int saiu = alvos.Count(l => !restantes.Contains(l.Chave));
    var ficaram = alvos.Where(l => restantes.Contains(l.Chave)).Select(l => l.Nome).ToList();
    if (saiu == alvos.Count)
      Status($"PRONTO: {saiu} PROGRAMA(S) DESINSTALADO(S)", "SuccessBrush");
    else
      Status($"{saiu} DE {alvos.Count} DESINSTALADO(S)", saiu > 0 ? "WarningBrush" : "TextSecondaryBrush");

    if (ficaram.Count > 0 || falhas.Count > 0)
    {
      string msg = $"{saiu} de {alvos.Count} programa(s) desinstalado(s).";
      // The report lists at most 12 remaining programs and at most 6 errors.
      if (ficaram.Count > 0)
        msg += "\r\n\r\nContinuam instalados (cancelado ou não terminou):\r\n"
          + string.Join("\r\n", ficaram.Take(12).Select(n => "  •  " + n));
      if (falhas.Count > 0)
        msg += "\r\n\r\nErros:\r\n" + string.Join("\r\n", falhas.Take(6).Select(f => "  •  " + f));
      // Uses a warning icon if anything is still installed, and an information icon if only errors
      // occurred.
      MessageBox.Show(msg, "Desinstalar selecionados", MessageBoxButton.OK,
        ficaram.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    // Rows that were removed leave the marked set, so the counts and the select-all box are
    // recomputed from what remains.
    AtualizarSelInfo();
    AtualizarDetalhe();
  }
}
