using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// A seção Diagnóstico — por que o PC está lento e o que dá pra tentar antes de trocar
/// peça.
/// </summary>
public partial class DiagnosticoView : UserControl
{
    /// <summary>
    /// Repeat calls are ignored while a scan runs. The check and the set both happen on the UI
    /// thread before the first await.
    /// </summary>
    bool _rodando;
    /// <summary>
    /// Compared by reference only. A new object with the same content is still redrawn.
    /// </summary>
    DiagnosticoService.Resultado? _desenhado;

    /// <summary>
    /// Disparado quando uma verificação termina; repassa o evento de
    /// <see cref="DiagnosticoService"/>.
    /// </summary>
    public static event System.Action<DiagnosticoService.Resultado>? Concluido
    {
        // Handlers attach straight to the service's static event, so they stay attached regardless
        // of this view's lifetime.
        add    { DiagnosticoService.Concluido += value; }
        remove { DiagnosticoService.Concluido -= value; }
    }

    public DiagnosticoView()
    {
        InitializeComponent();
        btnDiagnosticoExecutar.Click += async (_, _) => await ExecutarAsync();
    }

    /// <summary>
    /// Embutida em outra aba, esconde o título próprio e deixa o fundo
    /// transparente para a aba que a hospeda.
    /// </summary>
    public void DefinirEmbutido(bool embutido)
    {
        pnlDiagTitulo.Visibility = embutido ? Visibility.Collapsed : Visibility.Visible;
        // FindResource throws if BgBrush cannot be found.
        Background = embutido ? System.Windows.Media.Brushes.Transparent
                              : (System.Windows.Media.Brush)FindResource("BgBrush");
    }

    public Task LoadDataAsync()
    {
        // Sem resultado ainda, executa a verificação. Se já existe um resultado
        // e é outro objeto do que está na tela, desenha o que há sem varrer de novo.
        var ultimo = DiagnosticoService.Ultimo;
        if (ultimo is null)
            return ExecutarAsync();

        if (!ReferenceEquals(ultimo, _desenhado))
        {
            // _desenhado is set only after Aplicar succeeds, so a failed draw is tried again on
            // the next load.
            try { Aplicar(ultimo); _desenhado = ultimo; }
            catch { /* best effort */ }
        }
        return Task.CompletedTask;
    }

    public async Task ExecutarAsync()
    {
        if (_rodando)
            return;

        _rodando = true;
        btnDiagnosticoExecutar.IsEnabled = false;
        txtDiagnosticoStatus.Text = "Executando diagnóstico...";

        try
        {
            // The scan runs on a pool thread. After the await, Aplicar touches the controls back
            // on the UI thread.
            var resultado = await Task.Run(() => DiagnosticoService.Executar());
            Aplicar(resultado);
            _desenhado = resultado;

            // Publica para o resto do app.
            DiagnosticoService.Publicar(resultado);
        }
        catch (System.Exception ex)
        {
            // The previous result stays drawn. Only the status line changes.
            txtDiagnosticoStatus.Text = $"Erro ao executar diagnóstico: {ex.Message}";
        }
        finally
        {
            _rodando = false;
            btnDiagnosticoExecutar.IsEnabled = true;
        }
    }

    void Aplicar(DiagnosticoService.Resultado r)
    {
        pnlDiagVazio.Visibility = Visibility.Collapsed;
        cardDiagResumo.Visibility = Visibility.Visible;

        txtDiagResumo.Text = r.ResumoTexto;
        txtDiagGeradoEm.Text = r.GeradoEm;
        txtDiagStatusGeral.Text = r.StatusGeralTexto;

        // StatusGeralCor must be a string ColorConverter can parse, such as "#3FB950". Otherwise
        // this throws.
        var cor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter
            .ConvertFromString(r.StatusGeralCor);
        var pincel = new System.Windows.Media.SolidColorBrush(cor);
        borderDiagStatusGeral.Background = pincel;
        borderDiagAccent.Background = pincel;

        if (borderDiagStatusGeral.Effect is System.Windows.Media.Effects.DropShadowEffect sombraStatus)
        {
            // The effect declared in XAML may be frozen, and setting Color on a frozen effect
            // throws. It is cloned and reassigned first.
            if (sombraStatus.IsFrozen)
            {
                sombraStatus = sombraStatus.Clone();
                borderDiagStatusGeral.Effect = sombraStatus;
            }
            sombraStatus.Color = cor;
        }

        txtDiagCountOk.Text = r.TotalOk.ToString();
        txtDiagCountAviso.Text = r.TotalAviso.ToString();
        txtDiagCountAtencao.Text = r.TotalAtencao.ToString();

        icDiagnostico.ItemsSource = r.Categorias;

        txtDiagnosticoStatus.Text = $"Última verificação: {r.GeradoEm}";
    }
}
