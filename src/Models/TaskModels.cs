/*
 * Live rows for a task manager and a services list. Both keep many plain properties that are
 * rewritten in place. Notificar then raises an empty-name change for all bindings plus a few
 * specific names. Only Sel notifies by itself.
 */
using System.Windows;
using System.Windows.Media;

namespace BelvaTia.Models;

/// <summary>App vivo do Gerenciador de Tarefas — atualiza os valores da própria
/// linha, sem recriar o item.</summary>
public class ProcessoLinha : LinhaBase
{
    public string Chave { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Exe { get; set; } = "";
    public double CpuPct { get; set; }
    public string CpuTexto { get; set; } = "";
    public string CpuCor { get; set; } = "#5A616B";
    public double CpuBarra { get; set; }
    public double MemMB { get; set; }
    public string MemTexto { get; set; } = "";
    public string MemCor { get; set; } = "#E6E8EB";
    public double MemBarra { get; set; }
    public double MemPctRam { get; set; }
    public int Instancias { get; set; }
    public string InstTexto { get; set; } = "";
    public int Threads { get; set; }
    /// <summary>
    /// Nullable, so a start time can be left unset.
    /// </summary>
    public DateTime? Inicio { get; set; }
    public string Janela { get; set; } = "";
    public string Caminho { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Seguranca { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string CatTexto { get; set; } = "";
    public string CatCor { get; set; } = "#8B929B";
    public string CatFundo { get; set; } = "#1A1F25";
    public ImageSource? Icone { get; set; }
    public Visibility IconeVis { get; set; }
    /// <summary>
    /// Holds the process ids behind the row, starting as an empty array rather than null.
    /// </summary>
    public int[] Pids { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Titulo, CpuPct, MemMB and Categoria are raised by name as well as the empty name. This
    /// serves listeners that look for those exact names instead of treating the empty name as every
    /// property.
    /// </summary>
    public void Notificar() { Raise(string.Empty); Raise(nameof(Titulo)); Raise(nameof(CpuPct)); Raise(nameof(MemMB)); Raise(nameof(Categoria)); }
    private bool _sel;
    public bool Sel { get => _sel; set => Set(ref _sel, value); }
}

/// <summary>Serviço vivo do Serviços — atualiza estado e início da própria
/// linha, sem recriar o item.</summary>
public class ServicoLinha : LinhaBase
{
    public string Chave { get; set; } = "";          // service name
    public string Nome { get; set; } = "";
    public string Exibicao { get; set; } = "";
    public string Linha2 { get; set; } = "";
    public string DescricaoWin { get; set; } = "";
    public string Resumo { get; set; } = "";
    public string SeDesativar { get; set; } = "";
    public string Nivel { get; set; } = "";
    public string NivelTexto { get; set; } = "";
    public string NivelCor { get; set; } = "#8B929B";
    public string NivelFundo { get; set; } = "#1A1F25";
    public string Estado { get; set; } = "";
    public string EstadoTexto { get; set; } = "";
    public string EstadoCor { get; set; } = "#8B929B";
    public string Inicio { get; set; } = "";
    public string InicioTexto { get; set; } = "";
    public string InicioCor { get; set; } = "#8B929B";
    public string Origem { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Executavel { get; set; } = "";
    public string Comando { get; set; } = "";
    public string Conta { get; set; } = "";
    public int Pid { get; set; }
    public int Compartilhado { get; set; }
    public double MemMB { get; set; }
    public string Categoria { get; set; } = "";
    /// <summary>
    /// EstadoOrdem and InicioOrdem are numeric sort keys kept beside the Estado and Inicio texts.
    /// </summary>
    public int EstadoOrdem { get; set; }
    public int InicioOrdem { get; set; }
    /// <summary>
    /// Raises Exibicao, the two sort keys, Estado and Inicio by name after the empty name, for
    /// listeners that track those exact names.
    /// </summary>
    public void Notificar() { Raise(string.Empty); Raise(nameof(Exibicao)); Raise(nameof(EstadoOrdem)); Raise(nameof(InicioOrdem)); Raise(nameof(Estado)); Raise(nameof(Inicio)); }
    private bool _sel;
    public bool Sel { get => _sel; set => Set(ref _sel, value); }
}
