/*
 * A settings page that fills its checkboxes, labels and start-screen buttons from
 * PreferenciasService, LicencaService and RestauracaoService in LoadData, then writes each user
 * change straight back. Every preference handler reads the object from PreferenciasService.Atual,
 * changes its own fields and calls Salvar, which returns an empty string on success or a reason
 * that is shown in a warning box. The _carregando flag is raised while LoadData fills the
 * controls, so a handler that fires during that time returns without saving. Starting with Windows
 * and the system restore protection each go through their own service calls instead of the
 * preference object.
 */
using System.Windows;
using System.Windows.Controls;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// A seção "Configurações" da navegação à esquerda.
///
/// Preferências pequenas do SymeBex:
///   - ponto de restauração antes de aplicar otimizações;
///   - confirmar antes de otimizar;
///   - aviso de licença;
///   - iniciar com o Windows, HUD e segundo plano;
///   - tela que o SymeBex abre.
/// </summary>
public partial class ConfiguracoesView : UserControl
{
    /// <summary>
    /// True only while LoadData is copying values into the controls. Each saving handler checks it
    /// first, so filling the page never writes preferences back.
    /// </summary>
    bool _carregando;

    public ConfiguracoesView()
    {
        InitializeComponent();
    }

    public void LoadData()
    {
        // Set before any control is touched. The finally block clears it even when a service call
        // throws partway through.
        _carregando = true;
        try
        {
            var p = PreferenciasService.Atual();
            chkPontoRestauracao.IsChecked = p.PontoRestauracao;
            chkConfirmar.IsChecked        = p.ConfirmarOtimizacao;
            chkAvisarLicenca.IsChecked    = p.AvisarLicenca;

            // This value comes from its own query, not from the preference object p, and
            // ChkIniciarWindows_Click changes it through a matching call.
            chkIniciarWindows.IsChecked = PreferenciasService.IniciaComWindows();
            chkHud.IsChecked = p.HudAtivo;
            chkSegundoPlano.IsChecked = p.SegundoPlano;
            // Only the values "Inicio", "Otimizacao", "Limpeza", "Armazenamento" and "Sistema"
            // highlight a button. Any other value leaves all five unhighlighted.
            MarcarTela(p.TelaInicial);

            txtVersao.Text = Versao();
            // A failure here shows "--" instead of reaching the outer catch, which would skip the
            // folder and alert fields below.
            try { txtMaquina.Text = LicencaService.GetMachineId(); }
            catch { txtMaquina.Text = "--"; }
            txtPasta.Text = PreferenciasService.PastaDados;
            var configTrocada = LicencaService.ConfigComChaveTrocada();
            // The alert text and its visibility follow the same flag. When the flag is false, the
            // text is emptied and the block collapsed so it takes no space.
            txtConfigAlerta.Text = configTrocada
                ? "O arquivo de configuração deste BelvaTia foi alterado e não é o original. A licença continua sendo conferida normalmente, mas reinstale o aplicativo pelo site zarksystem.example."
                : "";
            txtConfigAlerta.Visibility = configTrocada ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { /* best effort */ }
        finally { _carregando = false; }

        // Called outside the try so the protection card refreshes even if loading the preferences
        // failed. It has its own catch.
        AtualizarEstadoRestauracao();
    }

    static string Versao()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "1.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { return "1.0"; }
    }

    /// <summary>
    /// Shared by the three plain checkboxes. Gravar saves all three together whichever one was
    /// clicked.
    /// </summary>
    void Pref_Click(object sender, RoutedEventArgs e) => Gravar();

    void Gravar()
    {
        if (_carregando) return;
        // Starts from the object returned by Atual and overwrites only these three fields. The
        // comparison with true turns an unset (null) IsChecked into false.
        var p = PreferenciasService.Atual();
        p.PontoRestauracao   = chkPontoRestauracao.IsChecked == true;
        p.ConfirmarOtimizacao = chkConfirmar.IsChecked == true;
        p.AvisarLicenca      = chkAvisarLicenca.IsChecked == true;
        // An empty result means saved. Any other text is the reason, appended to the warning.
        var falha = PreferenciasService.Salvar(p);
        if (falha.Length > 0)
            System.Windows.MessageBox.Show(
                "Não consegui guardar essa preferência neste PC: " + falha,
                "BelvaTia",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
    }

    void ChkIniciarWindows_Click(object sender, RoutedEventArgs e)
    {
        if (_carregando) return;
        // By the time Click runs, IsChecked already holds the new state. On failure it is set back
        // to !ligar so the box shows the setting Windows kept.
        var ligar = chkIniciarWindows.IsChecked == true;
        if (!PreferenciasService.DefinirIniciaComWindows(ligar))
        {
            chkIniciarWindows.IsChecked = !ligar;
            System.Windows.MessageBox.Show("O Windows não deixou alterar a inicialização automática.",
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    void ChkSegundoPlano_Click(object sender, RoutedEventArgs e)
    {
        if (_carregando) return;
        var p = PreferenciasService.Atual();
        p.SegundoPlano = chkSegundoPlano.IsChecked == true;
        var falha = PreferenciasService.Salvar(p);
        if (falha.Length > 0)
            System.Windows.MessageBox.Show("Não consegui guardar essa preferência neste PC: " + falha,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    void ChkHud_Click(object sender, RoutedEventArgs e)
    {
        if (_carregando) return;
        var p = PreferenciasService.Atual();
        p.HudAtivo = chkHud.IsChecked == true;
        var falha = PreferenciasService.Salvar(p);
        if (falha.Length > 0)
            System.Windows.MessageBox.Show("Não consegui guardar essa preferência neste PC: " + falha,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        // Aplicar runs after the save attempt whatever its result.
        HudService.Aplicar();
    }

    /// <summary>
    /// Marca a tela que o SymeBex abre — só o destaque dos botões daqui.
    /// </summary>
    void MarcarTela(string tela)
    {
        // Each button's Tag is "ativo" only when tela equals its own name, so at most one button
        // is marked at a time.
        btnTelaInicio.Tag        = tela == "Inicio"       ? "ativo" : null;
        btnTelaOtimizacao.Tag    = tela == "Otimizacao"   ? "ativo" : null;
        btnTelaLimpeza.Tag       = tela == "Limpeza"      ? "ativo" : null;
        btnTelaArmazenamento.Tag = tela == "Armazenamento" ? "ativo" : null;
        btnTelaSistema.Tag       = tela == "Sistema"      ? "ativo" : null;
    }

    void BtnTela_Click(object sender, RoutedEventArgs e)
    {
        // Any sender not matched here, btnTelaInicio included, falls through to "Inicio".
        var tela = sender == btnTelaOtimizacao   ? "Otimizacao"
                 : sender == btnTelaLimpeza      ? "Limpeza"
                 : sender == btnTelaArmazenamento? "Armazenamento"
                 : sender == btnTelaSistema      ? "Sistema"
                 : "Inicio";
        var p = PreferenciasService.Atual();
        p.TelaInicial = tela;
        var falha = PreferenciasService.Salvar(p);
        if (falha.Length > 0)
        {
            // Not saved: the highlight stays on the screen that the next start still opens.
            System.Windows.MessageBox.Show("Não consegui guardar essa preferência neste PC: " + falha,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The highlight moves only after Salvar returned an empty string.
        MarcarTela(tela);
    }

    // ── Proteção do Sistema / ponto de restauração ────────────────────────

    /// <summary>
    /// Lê o estado na hora e reflete no cartão. Sem isso, depois de ligar a
    /// Proteção a tela continuaria mostrando "desativada".
    /// </summary>
    void AtualizarEstadoRestauracao()
    {
        try
        {
            // If Ler throws, the catch shows a fixed message and hides the action button.
            var est = RestauracaoService.Ler();
            txtPontoEstado.Text = est.Resumo;

            // O botão só aparece quando há o que corrigir.
            btnAtivarProtecao.Visibility = est.PrecisaAjuste ? Visibility.Visible : Visibility.Collapsed;
            // The label depends only on Ligada. Protection that is on but still needs adjusting
            // shows "AJUSTAR", and protection that is off shows "ATIVAR".
            btnAtivarProtecao.Content    = est.Ligada ? "AJUSTAR" : "ATIVAR";

            // Cor e texto do indicador, para a pessoa não precisar ler o box junto.
            var corHex = est.Ligada && !est.PrecisaAjuste ? "#3FB950" : "#E5484D";
            // The same hex string is parsed twice: as a brush for Background and Foreground, and
            // as a Color for the two glow effects. For example, Ligada true with PrecisaAjuste
            // false gives the first color and "Proteção ativada", while Ligada true with
            // PrecisaAjuste true gives the second color and "Proteção desativada".
            var brush  = new System.Windows.Media.BrushConverter()
                            .ConvertFromString(corHex) as System.Windows.Media.SolidColorBrush;
            var cor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(corHex);
            bdProtecaoIndicador.Background = brush;
            efProtecaoGlow.Color           = cor;
            icoProtecao.Foreground         = brush;
            efProtecaoIconGlow.Color       = cor;
            txtProtecaoTitulo.Text         = est.Ligada && !est.PrecisaAjuste ? "Proteção ativada" : "Proteção desativada";
        }
        catch
        {
            txtPontoEstado.Text = "Não consegui ler o estado da Proteção do Sistema neste PC.";
            btnAtivarProtecao.Visibility = Visibility.Collapsed;
        }
    }

    async void BtnAtivarProtecao_Click(object sender, RoutedEventArgs e)
    {
        var confirma = System.Windows.MessageBox.Show(
            "O BelvaTia vai pedir permissão de administrador para:\n\n" +
            "• ligar a Proteção do Sistema no disco do Windows;\n" +
            "• permitir que seja criado um ponto de restauração a cada otimização, " +
              "em vez de apenas um a cada 24 horas.\n\n" +
            "Isso usa espaço em disco reservado pelo próprio Windows e pode ser desfeito " +
            "nas Propriedades do Sistema. Deseja continuar?",
            "Proteção do Sistema",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, leaves without changing anything.
        if (confirma != MessageBoxResult.Yes) return;

        // Disabled during the await so a second click cannot start another activation. The finally
        // block re-enables it even if AtivarProtecaoAsync throws.
        btnAtivarProtecao.IsEnabled = false;
        try
        {
            var falha = await RestauracaoService.AtivarProtecaoAsync();
            // The card is refreshed before either message appears, so it shows the state read
            // after the attempt whether it failed or not.
            AtualizarEstadoRestauracao();

            if (falha.Length > 0)
                System.Windows.MessageBox.Show(falha, "BelvaTia",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                System.Windows.MessageBox.Show(
                    "Pronto. A partir de agora cada otimização cria um ponto de restauração.",
                    "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { btnAtivarProtecao.IsEnabled = true; }
    }

    void BtnAbrirPasta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the folder when it is missing and does nothing when it exists, so opening it
            // below does not fail on a first run.
            System.IO.Directory.CreateDirectory(PreferenciasService.PastaDados);
            // UseShellExecute makes the shell open the folder path in the file manager instead of
            // trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PreferenciasService.PastaDados)
            {
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show("Não consegui abrir a pasta: " + ex.Message,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    void BtnCopiarId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reading the ID or writing to the clipboard can throw. The error box then shows the
            // exception message.
            System.Windows.Clipboard.SetText(LicencaService.GetMachineId());
            System.Windows.MessageBox.Show("ID do computador copiado.",
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show("Erro: " + ex.Message,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    void BtnAbrirSite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.zarksystem.example")
            {
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show("Não consegui abrir o navegador: " + ex.Message,
                "BelvaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
