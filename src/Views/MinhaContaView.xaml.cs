/*
 * Backs the account page. With no local account it shows the login and sign-up forms; otherwise it
 * shows the account data and a license panel. CarregarTela is the single redraw point. It reads
 * the machine id and the local account, then calls MostrarLicenca. MostrarLicenca prefers the
 * license installed on this PC and falls back to the licenses listed on the account. Every button
 * handler calls ContaService, LicencaService or OtimizacaoService, then redraws with CarregarTela
 * and raises ContaMudou. The async handlers wrap their work in Travar(true) and Travar(false). A
 * SessaoExpiradaException goes through Expirou.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>
/// Página "Minha Conta" do BelvaTia.
///
/// Mostra o login (quando deslogado) ou os dados da conta + a licença
/// (quando logado). Aqui a pessoa consegue, sem sair do programa:
///   - entrar / criar conta / sair / remover conta deste computador;
///   - ver o plano, dias restantes e a data de vencimento em destaque;
///   - ativar nesta máquina (com ou sem conta no site).
///
/// Dispara ContaMudou sempre que o estado muda (entrou, saiu, ativou, expirou).
/// </summary>
public partial class MinhaContaView : UserControl
{
    /// <summary>
    /// Both the forgot-password button and the open-site button open this address.
    /// </summary>
    public const string SiteUrl = "https://www.conta-toolbox.example";

    /// <summary>Disparado toda vez que a conta/licença muda — a janela principal escuta pra atualizar o aviso no topo.</summary>
    public event Action? ContaMudou;

    public MinhaContaView()
    {
        // Only builds the XAML controls; nothing is filled in until LoadData or AbrirAba calls
        // CarregarTela.
        InitializeComponent();
    }

    public void LoadData()
    {
        // Redraws the whole page from the current local account and license state.
        CarregarTela();
    }

    /// <summary>Abre direto em uma aba: "entrar" ou "cadastrar".</summary>
    public void AbrirAba(string aba)
    {
        // Only "cadastrar", in any letter case, selects the sign-up tab; "entrar" or any other
        // value selects the login tab.
        if (aba.Equals("cadastrar", StringComparison.OrdinalIgnoreCase)) SelecionarAba(false);
        else SelecionarAba(true);
        CarregarTela();
    }

    // ------------------------------------------------------------------
    // Visual
    // ------------------------------------------------------------------

    private Brush Cor(string chave)
    {
        // FindResource throws when the key is not in the resource tree, and the cast throws if the
        // resource is not a Brush; either way the screen is painted gray instead of crashing.
        try { return (Brush)FindResource(chave); }
        catch { return Brushes.Gray; }
    }

    private void SelecionarAba(bool entrar)
    {
        // Exactly one tab button gets the "ativo" Tag, and only the matching form panel is
        // visible; any old message is cleared so it does not carry over between tabs.
        btnAbaEntrar.Tag = entrar ? "ativo" : null;
        btnAbaCadastrar.Tag = entrar ? null : "ativo";
        pnlFormEntrar.Visibility = entrar ? Visibility.Visible : Visibility.Collapsed;
        pnlFormCadastrar.Visibility = entrar ? Visibility.Collapsed : Visibility.Visible;
        Recado("");
    }

    private void Recado(string texto)
    {
        txtRecado.Text = texto ?? "";
        // Null or empty text hides the line, so callers pass "" to clear it.
        txtRecado.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AvisoLicenca(string texto)
    {
        txtLicAviso.Text = texto ?? "";
        // Same rule as Recado: empty text hides the license warning.
        txtLicAviso.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CarregarTela()
    {
        // When the id cannot be read, "--" is shown; CopiarNoBotao ignores that value, so the copy
        // button does nothing.
        try { txtLicMaquina.Text = LicencaService.GetMachineId(); }
        catch { txtLicMaquina.Text = "--"; }

        var conta = ContaService.ContaLocal();
        // Without a local account, only the logged-out panel is shown and the license fields are
        // left untouched.
        if (conta == null)
        {
            pnlDeslogado.Visibility = Visibility.Visible;
            pnlLogado.Visibility = Visibility.Collapsed;
            txtSubtitulo.Text = "Entre com a sua conta do SymeBex System para ver e ativar a sua licença";
            return;
        }

        pnlDeslogado.Visibility = Visibility.Collapsed;
        pnlLogado.Visibility = Visibility.Visible;
        txtSubtitulo.Text = "Dados da sua conta e da sua licença";

        // A blank name shows a placeholder; the e-mail and initial are shown as they come.
        txtContaNome.Text = string.IsNullOrWhiteSpace(conta.Nome) ? "(sem nome)" : conta.Nome;
        txtContaEmail.Text = conta.Email;
        txtContaInicial.Text = conta.Inicial;
        // Empty text when the trial was never used, so the line shows nothing.
        txtContaTeste.Text = conta.UsouTeste ? "Teste grátis já utilizado nesta conta." : "";

        MostrarLicenca(conta);
    }

    // ---- dias totais de cada plano (denominador fixo da barra, não depende da escolha do usuário) ----
    private static int DiasDoPlano(string plano) =>
        (plano ?? "").ToLowerInvariant() switch
        {
            "vitalicio" => 36500,
            "mensal" => 30,
            "trimestral" => 90,
            "anual" => 365,
            "teste" => 7,
            "cortesia" => 30,
            _ => 0
        };

    /// <summary>Preenche o hero (estado visual + número grande + barra + aviso).</summary>
    private void PintarSituacao(string recursoCor, string corHex, string titulo, string resumo,
        string numero, string rotuloNumero, int dias, int diasTotais, bool vitalicio = false)
    {
        // The brush comes from a resource key, but efLicPonto needs a Color, so corHex is parsed
        // separately; a parse failure is ignored and the previous color stays.
        var cor = Cor(recursoCor);
        txtLicStatus.Text = titulo;
        txtLicStatus.Foreground = cor;
        elipLicPonto.Fill = cor;
        try { efLicPonto.Color = (Color)ColorConverter.ConvertFromString(corHex); } catch { }
        txtLicResumo.Text = resumo;

        // For lifetime licenses the number panel is hidden, but its label is still set from
        // rotuloNumero.
        pnlLicDias.Visibility = vitalicio ? Visibility.Collapsed : Visibility.Visible;
        txtLicDias.Text = vitalicio ? "" : numero;
        txtLicDias.Foreground = cor;
        txtLicDiasRotulo.Text = rotuloNumero;

        bdLicHero.BorderBrush = cor;

        // The bar needs positive days and a known plan length. For example, 20 of 30 days gives
        // 66.7%; 1 of 365 gives 0.27%, clamped up to 2; 40 of 30 gives 133%, clamped to 100.
        bool mostrarBarra = !vitalicio && dias > 0 && diasTotais > 0;
        pbLicDias.Visibility = mostrarBarra ? Visibility.Visible : Visibility.Collapsed;
        if (mostrarBarra)
        {
            pbLicDias.Value = Math.Clamp(100.0 * dias / diasTotais, 2, 100);   // mínimo 2% pra dar pra ver o contorno
            pbLicDias.Foreground = cor;
        }
    }

    private void MostrarLicenca(ContaInfo conta)
    {
        LicencaInfo? local = null;
        // Any failure reading the installed license is treated as "no license on this PC", and the
        // code falls back to the account's list.
        try { local = LicencaService.GetLicencaLocal(); } catch { }

        if (local != null)
        {
            txtLicChave.Text = string.IsNullOrEmpty(local.Chave) ? "--" : local.Chave;
            txtLicPlano.Text = local.Vitalicio ? "VITALÍCIO" : (string.IsNullOrEmpty(local.Plano) ? "--" : local.Plano.ToUpperInvariant());
            // A default Expira means no date is known, so "--" is shown instead of 01/01/0001.
            txtLicExpira.Text = local.Vitalicio ? "Acesso permanente" : (local.Expira == default ? "--" : local.Expira.ToLocalTime().ToString("dd/MM/yyyy"));

            // The account copy is looked up by key, ignoring case, only to show the origin; if
            // nothing matches, TextoOrigem(null) gives "--".
            var cadastro = conta.Licencas?.FirstOrDefault(l => string.Equals(l.Chave, local.Chave, StringComparison.OrdinalIgnoreCase));
            txtLicOrigem.Text = TextoOrigem(cadastro?.Origem);

            // expiraTxt starts with its own separator so it can be appended straight after
            // planoTxt, e.g. "Plano Mensal · vence em 10/03/2030".
            string expiraTxt = local.Vitalicio ? "" : (local.Expira == default ? "" : $" · vence em {local.Expira.ToLocalTime():dd/MM/yyyy}");
            string planoTxt = string.IsNullOrEmpty(local.Plano) ? "Plano" : "Plano " + Maiuscula(local.Plano);

            // Revocation is checked before Ativa, so a revoked license shows as cancelled even if
            // it is also flagged active.
            if (local.Revogada)
            {
                PintarSituacao("DangerBrush", "#E5484D", "LICENÇA CANCELADA",
                    "Esta licença foi cancelada. Fale com o suporte para entender o motivo.",
                    "—", "", 0, 0, local.Vitalicio);
                AvisoLicenca("Esta licença foi cancelada. Fale com o suporte.");
                return;
            }

            if (local.Ativa)
            {
                // The remaining days come from the installed license, and the bar's full length
                // comes from the plan name.
                int totais = DiasDoPlano(local.Plano);
                PintarSituacao("SuccessBrush", "#3FB950", "PRO ATIVO",
                    local.Vitalicio ? "Acesso vitalício · todos os recursos liberados neste PC."
                                    : $"{planoTxt}{expiraTxt} · todos os recursos liberados neste PC.",
                    local.DiasRestantes.ToString(),
                    local.DiasRestantes == 1 ? "dia restante" : "dias restantes",
                    local.DiasRestantes, totais, local.Vitalicio);

                // The warning also fires at 0 or negative days; lifetime licenses never get it.
                string aviso = (!local.Vitalicio && local.DiasRestantes <= 5)
                    ? $"A licença vence em {local.DiasRestantes} dia(s). Compre o acesso vitalício para continuar usando o Turbo."
                    : "";
                AvisoLicenca(aviso);
            }
            else
            {
                // An inactive lifetime license is called "inativa"; any other is "vencida". Zero
                // days hides the bar.
                PintarSituacao("DangerBrush", "#E5484D", local.Vitalicio ? "LICENÇA INATIVA" : "LICENÇA VENCIDA",
                    $"{planoTxt}{expiraTxt}. Os ajustes já aplicados continuam valendo.",
                    "0", "dias restantes", 0, 0, local.Vitalicio);
                AvisoLicenca("A licença está inativa. Consulte sua conta no site ou fale com o suporte.");
            }

            // Returns so the account-list fallback below cannot overwrite what the installed
            // license showed.
            return;
        }

        // Neste PC não há licença instalada — mostrar o que a conta tem cadastrado.
        var ativaNaConta = conta.Licencas?.FirstOrDefault(l => l.Ativa);
        // Prefers the first active license on the account; otherwise takes the one with the latest
        // Expira. With licenses expiring in March and June, neither active, the June one is shown.
        var info = ativaNaConta ?? conta.Licencas?.OrderByDescending(l => l.Expira).FirstOrDefault();

        // A null or empty license list leads here; the message changes depending on whether the
        // trial was already used.
        if (info == null)
        {
            txtLicChave.Text = "--";
            txtLicPlano.Text = "FREE";
            txtLicOrigem.Text = "--";
            txtLicExpira.Text = "--";
            PintarSituacao("WarningBrush", "#F5C04A", "VERSÃO GRATUITA",
                conta.UsouTeste
                    ? "Esta conta não tem licença ativa. Compre o acesso vitalício para liberar a Otimização Turbo."
                    : "Compre o acesso vitalício ou peça o teste grátis para liberar a Otimização Turbo.",
                "—", "", 0, 0);
            AvisoLicenca("");
            return;
        }

        txtLicChave.Text = string.IsNullOrEmpty(info.Chave) ? "--" : info.Chave;
        txtLicPlano.Text = info.Vitalicio ? "VITALÍCIO" : (string.IsNullOrEmpty(info.Plano) ? "--" : info.Plano.ToUpperInvariant());
        txtLicOrigem.Text = TextoOrigem(info.Origem);
        txtLicExpira.Text = info.Vitalicio ? "Acesso permanente" : (info.Expira == default ? "--" : info.Expira.ToLocalTime().ToString("dd/MM/yyyy"));

        // Lifetime licenses get a fixed label; otherwise the plan name is capitalized, or just
        // "Plano" when it is empty.
        string planoLabel = info.Vitalicio ? "Acesso vitalício" : (string.IsNullOrEmpty(info.Plano) ? "Plano" : "Plano " + Maiuscula(info.Plano));

        // As with the installed license, cancellation wins over the Ativa flag.
        if (info.Revogada)
        {
            PintarSituacao("DangerBrush", "#E5484D", "LICENÇA CANCELADA", "Esta licença foi cancelada.", "—", "", 0, 0, info.Vitalicio);
            AvisoLicenca("Esta licença foi cancelada.");
            return;
        }

        if (info.Ativa)  // conta tem licença ativa, mas este PC não aplicou ainda
        {
            // Days are rounded up from the difference to DateTime.UtcNow, so 1.2 days left shows
            // as 2. A past date gives 0 or less, which shows "—" and hides the bar.
            int dias = (int)Math.Ceiling((info.Expira - DateTime.UtcNow).TotalDays);
            PintarSituacao("WarningBrush", "#F5C04A", "FALTA ATIVAR NESTE PC",
                $"{planoLabel} comprado nesta conta, mas ainda não instalado neste computador.",
                dias > 0 ? dias.ToString() : "—", dias > 0 ? "dias de plano" : "", dias, DiasDoPlano(info.Plano), info.Vitalicio);
            AvisoLicenca("Clique em \"Ativar Neste PC\" para liberar o Turbo nesta máquina.");
        }
        else
        {
            // Unlike the installed-license case, the summary here names the plan label rather than
            // the expiry date.
            PintarSituacao("DangerBrush", "#E5484D", info.Vitalicio ? "LICENÇA INATIVA" : "LICENÇA VENCIDA", $"{planoLabel} está inativo. Consulte sua conta ou fale com o suporte.",
                "0", "dias restantes", 0, 0, info.Vitalicio);
            AvisoLicenca("Consulte sua licença em conta-toolbox.example ou fale com o suporte.");
        }
    }

    /// <summary>
    /// Capitalizes only the first letter: "MENSAL" becomes "Mensal". An empty string is returned
    /// unchanged.
    /// </summary>
    private static string Maiuscula(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();

    /// <summary>
    /// Known origins are matched ignoring case. Unknown values are shown as they arrived, and null
    /// or empty becomes "--".
    /// </summary>
    private static string TextoOrigem(string? origem) => (origem ?? "").ToLowerInvariant() switch
    {
        "" => "--",
        "compra" => "Compra",
        "teste" => "Teste grátis",
        "manual" => "Liberação do suporte",
        _ => origem ?? "--"
    };

    private void Travar(bool travado)
    {
        // Disables every action button while a call runs, so the same operation cannot be started
        // twice; the tab buttons stay enabled. Each caller releases the lock in a finally block.
        foreach (var b in new[] { btnEntrar, btnCriarConta, btnAtivarSemConta, btnAtivarNestePc, btnAtualizar, btnLicAssinar, btnRemoverConta, btnSairConta, btnAtivarChave, btnAtivarArquivo })
            b.IsEnabled = !travado;
        // Setting null removes the override and restores the normal cursor.
        Mouse.OverrideCursor = travado ? Cursors.Wait : null;
    }

    /// <summary>
    /// Ok, Erro and Atencao differ only in the message box icon.
    /// </summary>
    private static void Ok(string msg) => MessageBox.Show(msg, "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
    private static void Erro(string msg) => MessageBox.Show(msg, "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>A sessão caiu de um jeito que dá pra recuperar fazendo login de novo. A licença instalada continua aqui.</summary>
    private void Expirou(Exception ex)
    {
        // The screen is redrawn first so the logged-out view is already in place; listeners are
        // told next, and the modal warning comes last.
        CarregarTela();          // se a conta virou inválida, mostra o login
        ContaMudou?.Invoke();
        Atencao(ex.Message);
    }

    private static void Atencao(string msg) => MessageBox.Show(msg, "BelvaTia", MessageBoxButton.OK, MessageBoxImage.Warning);

    private static void AbrirNoNavegador(string url)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser; on failure the
            // message shows the address so it can be typed in by hand.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Erro($"Não consegui abrir o navegador: {ex.Message}\n\nAcesse {url} manualmente.");
        }
    }

    // ------------------------------------------------------------------
    // Login / cadastro
    // ------------------------------------------------------------------

    private void BtnAbaEntrar_Click(object sender, RoutedEventArgs e) => SelecionarAba(true);
    private void BtnAbaCadastrar_Click(object sender, RoutedEventArgs e) => SelecionarAba(false);
    private void BtnEsqueciSenha_Click(object sender, RoutedEventArgs e) => AbrirNoNavegador(SiteUrl);   // a recuperação de senha mora no site
    private void BtnAbrirSite_Click(object sender, RoutedEventArgs e) => AbrirNoNavegador(SiteUrl);

    /// <summary>
    /// The e-mail is trimmed but the password is used exactly as typed.
    /// </summary>
    private async void BtnEntrar_Click(object sender, RoutedEventArgs e)
    {
        var email = txtLoginEmail.Text?.Trim() ?? "";
        var senha = txtLoginSenha.Password ?? "";

        // Empty fields are caught here, before any button is locked.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha))
        {
            Recado("Preencha o e-mail e a senha.");
            return;
        }

        Recado("");
        Travar(true);
        try
        {
            var conta = await ContaService.EntrarAsync(email, senha);
            // The password box is cleared only on success; after a failure it keeps the text and
            // the error appears inline through Recado.
            txtLoginSenha.Clear();
            CarregarTela();
            ContaMudou?.Invoke();
            // Falls back to the e-mail when the account has no name.
            Ok("Bem-vindo, " + (string.IsNullOrWhiteSpace(conta.Nome) ? conta.Email : conta.Nome) + "!");
        }
        catch (Exception ex)
        {
            Recado(ex.Message);
        }
        finally
        {
            Travar(false);
        }
    }

    private async void BtnCriarConta_Click(object sender, RoutedEventArgs e)
    {
        var nome = txtCadNome.Text?.Trim() ?? "";
        var email = txtCadEmail.Text?.Trim() ?? "";
        var senha = txtCadSenha.Password ?? "";
        var senha2 = txtCadSenha2.Password ?? "";

        // Checks run in this order: required fields, then a minimum of 8 characters, then the two
        // passwords matching. "1234567" fails on length before the match is checked; an empty
        // confirmation fails on the match.
        if (string.IsNullOrEmpty(nome) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha))
        {
            Recado("Preencha nome, e-mail e senha.");
            return;
        }
        if (senha.Length < 8)
        {
            Recado("A senha precisa ter pelo menos 8 caracteres.");
            return;
        }
        if (senha != senha2)
        {
            Recado("As duas senhas não são iguais.");
            return;
        }

        Recado("");
        Travar(true);
        try
        {
            await ContaService.CriarContaAsync(nome, email, senha);
            // Only the password boxes are cleared on success; name and e-mail stay in their
            // fields.
            txtCadSenha.Clear();
            txtCadSenha2.Clear();
            CarregarTela();
            ContaMudou?.Invoke();
            Ok("Conta criada! É a mesma conta do site conta-toolbox.example.");
        }
        catch (Exception ex)
        {
            Recado(ex.Message);
        }
        finally
        {
            Travar(false);
        }
    }

    /// <summary>
    /// The SessaoExpiradaException clause must stay before the general one so an expired session
    /// reaches Expirou instead of the generic error.
    /// </summary>
    private async void BtnAtualizar_Click(object sender, RoutedEventArgs e)
    {
        Travar(true);
        try
        {
            await ContaService.AtualizarAsync();
            CarregarTela();
            ContaMudou?.Invoke();
        }
        catch (SessaoExpiradaException ex) { Expirou(ex); }
        catch (Exception ex) { Erro("Não foi possível atualizar os dados: " + ex.Message); }
        finally { Travar(false); }
    }

    private void BtnSairConta_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes cancels, and nothing is changed.
        if (MessageBox.Show(
            "Sair da conta neste computador?\n\nA licença instalada continua valendo aqui. Para tirar também a licença, use \"Remover Conta Deste PC\".",
            "Sair da conta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Only logs out of the account; the installed license stays, as the prompt tells the user.
        ContaService.Sair();
        CarregarTela();
        ContaMudou?.Invoke();
    }

    /// <summary>Tira a conta E a licença deste PC — é pra devolver a máquina ou formatar. Tem que ser bem claro que dá pra entrar de novo e instalar de novo.</summary>
    private void BtnRemoverConta_Click(object sender, RoutedEventArgs e)
    {
        // This confirmation spells out that the license stays on the account and can be installed
        // again.
        if (MessageBox.Show(
            "Remover a conta deste computador?\n\nA conta e a licença saem daqui e a Otimização Turbo volta a ficar bloqueada. A licença continua existindo na sua conta — basta entrar de novo e clicar em \"Ativar Neste PC\".",
            "Remover conta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            ContaService.RemoverDestePc();
            // The login fields are emptied so the logged-out form does not keep the previous
            // e-mail.
            txtLoginEmail.Text = "";
            txtLoginSenha.Clear();
            CarregarTela();
            ContaMudou?.Invoke();
            Ok("Conta e licença removidas deste computador.");
        }
        catch (Exception ex)
        {
            Erro("Erro ao remover a conta: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Licença (copiar, comprar, ativar)
    // ------------------------------------------------------------------

    /// <summary>Copia para a área de transferência e dá o retorno visual no próprio botão (texto "✓ COPIADO" por ~2s, volta sozinho).</summary>
    private void CopiarNoBotao(Button botao, string valor, string rotuloOriginal)
    {
        // Blank values and the "--" placeholder are skipped silently, so there is no feedback and
        // no clipboard change.
        if (string.IsNullOrWhiteSpace(valor) || valor == "--") return;
        try
        {
            Clipboard.SetText(valor);
            botao.Content = "✓ COPIADO";
            // Each click starts its own one-shot timer, which stops itself on its first tick. The
            // label is restored from rotuloOriginal, not from the current content, so a second
            // click while "✓ COPIADO" is shown still restores correctly.
            var voltar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            voltar.Tick += (_, _) =>
            {
                voltar.Stop();
                botao.Content = rotuloOriginal;
            };
            voltar.Start();
        }
        catch (Exception ex) { Erro("Não consegui copiar: " + ex.Message); }
    }

    /// <summary>
    /// Copies the text as displayed, so the placeholders set by MostrarLicenca and CarregarTela are
    /// skipped.
    /// </summary>
    private void BtnLicCopiarChave_Click(object sender, RoutedEventArgs e) => CopiarNoBotao(btnLicCopiarChave, txtLicChave.Text, "COPIAR CHAVE");
    private void BtnLicCopiarId_Click(object sender, RoutedEventArgs e) => CopiarNoBotao(btnLicCopiarId, txtLicMaquina.Text, "COPIAR ID");

    private void BtnLicAssinar_Click(object sender, RoutedEventArgs e)
    {
        // Opens the site's account page set up to buy the lifetime plan.
        AbrirNoNavegador("https://www.conta-toolbox.example/conta.html?comprar=vitalicio");
    }

    private async void BtnAtivarNestePc_Click(object sender, RoutedEventArgs e)
    {
        Travar(true);
        try
        {
            // Passing no key here; BtnAtivarChave passes the key it read from its box.
            var lic = await ContaService.AtivarNestePcAsync(null);
            try { await ContaService.AtualizarAsync(); } catch { /* cache dos dados da conta — a licença já foi ativada nesta máquina */ }
            // The screen is redrawn whether or not the account refresh above succeeded.
            CarregarTela();
            ContaMudou?.Invoke();
            Ok(lic.Vitalicio
                ? "Licença ativada neste PC. Acesso vitalício à Otimização Turbo liberado."
                : $"Licença ativada neste PC. Otimização Turbo liberada até {lic.Expira.ToLocalTime():dd/MM/yyyy}.");
        }
        catch (SessaoExpiradaException ex) { Expirou(ex); }
        catch (Exception ex) { Erro("Não foi possível ativar: " + ex.Message); }
        finally { Travar(false); }
    }

    /// <summary>Ativa com uma chave ZTX (da compra ou do suporte). Aceita formatos antigos (assinatura) também.</summary>
    private async void BtnAtivarChave_Click(object sender, RoutedEventArgs e)
    {
        // The sender decides which box is read: only btnAtivarSemConta uses the no-account box,
        // and any other sender reads txtChaveAtivacao.
        bool daTelaSemConta = sender == (object)btnAtivarSemConta;   // a caixa de cima é pra quem não entrou na conta
        var caixa = daTelaSemConta ? txtChaveSemConta : txtChaveAtivacao;
        var chave = caixa.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(chave)) { Atencao("Cole a chave que você recebeu na compra ou do suporte."); return; }

        Travar(true);
        try
        {
            LicencaInfo lic;   // ZTX logado vai pela conta; ZTX sem conta ativa direto na chave; formato antigo segue no assinado offline.
            // The "ZTX-" prefix is matched ignoring case, so "ztx-…" takes the same path.
            if (chave.StartsWith("ZTX-", StringComparison.OrdinalIgnoreCase))
            {
                lic = ContaService.Logado
                    ? await ContaService.AtivarNestePcAsync(chave)
                    : await OtimizacaoService.AtivarChaveAsync(chave);
                if (ContaService.Logado)
                {
                    try { await ContaService.AtualizarAsync(); }
                    catch { /* cache dos dados da conta — a chave já foi ativada nesta máquina */ }
                }
            }
            else
                lic = LicencaService.EnableOffline(chave);

            // The box is emptied only on success; on failure the key stays for another try.
            caixa.Text = "";
            CarregarTela();
            ContaMudou?.Invoke();
            Ok(lic.Vitalicio
                ? "Licença ativada! Acesso vitalício à Otimização Turbo liberado."
                : $"Licença ativada! Otimização Turbo liberada até {lic.Expira.ToLocalTime():dd/MM/yyyy}.");
        }
        catch (SessaoExpiradaException ex) { Expirou(ex); }
        catch (Exception ex) { Erro("Não foi possível ativar: " + ex.Message); }
        finally { Travar(false); }
    }

    /// <summary>Ativação offline: pra PC sem internet ou quando alguém mandar o arquivo .zarklic por fora.</summary>
    private void BtnAtivarArquivo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The .zarklic filter is listed first, so it is the one selected when the dialog
            // opens; "all files" is still offered.
            var dialog = new OpenFileDialog
            {
                Title = "Selecionar arquivo de licença",
                Filter = "Arquivo de licença (*.zarklic)|*.zarklic|Todos os arquivos (*.*)|*.*",
                DefaultExt = ".zarklic"
            };
            // ShowDialog returns a nullable bool; cancelling or closing the dialog leaves
            // everything unchanged.
            if (dialog.ShowDialog() != true) return;

            // Runs on the UI thread without Travar, since there is nothing to await; any failure
            // goes to the generic error box.
            var lic = LicencaService.EnableFromFile(dialog.FileName);
            CarregarTela();
            ContaMudou?.Invoke();
            Ok(lic.Vitalicio
                ? "Acesso vitalício à Otimização Turbo liberado."
                : $"Otimização Turbo liberada até {lic.Expira.ToLocalTime():dd/MM/yyyy}.");
        }
        catch (Exception ex)
        {
            Erro("Erro: " + ex.Message);
        }
    }
}
