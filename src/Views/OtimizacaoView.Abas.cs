using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelvaTia.Models;
using BelvaTia.Services;

namespace BelvaTia.Views;

/// <summary>Otimização: abas do Turbo (estado, seleção, um clique), Drivers embutido, pedido e desfazer do CS2.</summary>
public partial class OtimizacaoView
{
    // Cores (hex) das marcas de estado.
    private const string VerdeOk = "#2F9E44";
    private const string VerdeCartao = "#0F1D14";
    private const string VerdeFundo = "#12301C";
    private const string Amarelo = "#F5C04A";
    private const string Vermelho = "#F85149";
    private const string Ciano = "#4FC3E8";
    private const string Cinza = "#5A616B";

    // Turbo / venda
    private List<TweakLinha>? _turboLinhas; // null até a primeira leitura
    private bool _planosOk;
    private bool _driversAutoVarrido;
    private string? _pedido;
    private string? _pedidoUrl;

    // Abas
    private int _jogosCalcSeq;
    private AbaEstado _estJogos = new() { Carregando = true };
    private bool _jogosProcurando;
    private bool _otimizandoTudo;
    private bool _umCliqueRodando;
    private DriversView? _drivers;
    private string? _erroRede, _erroGpu, _erroSistema;

    // CS2 / jogo / NVIDIA
    private bool _cs2Iniciado, _cs2Ocupado;
    private Cs2Service.Diag? _cs2Diag;
    private NvPainel? _nvJogo, _nvGlobal;
    private bool _nvGlobalFalhou;
    private bool _jogoIniciado;

    // Rede / GPU
    private bool _redeOcupada, _dnsOcupado, _redeIniciada, _redeTweaksOk;
    private RedeOtimizacaoService.Adaptador? _redeAdaptador;
    private bool _gpuTweaksOk, _gpuEstaticoOk, _gpuLendo;

    /// <summary>Liga os cinco cartões de aba (ordem do XAML) e os botões OTIMIZAR TUDO e de um clique.</summary>
    private void InicializarAbas()
    {
        _abas.Add(CriarAbaUi("Sistema", "OTIMIZAR SISTEMA", "Ajustes do Windows para jogos e desempenho. Cada valor original fica guardado para desfazer.",
            btnAbaSistema, bdAbaSistemaIcone, txtAbaSistemaIcone, bdAbaSistemaChip, txtAbaSistemaChip, pbAbaSistema, txtAbaSistemaSub, txtAbaSistemaSeta, pnlAbaSistema));
        _abas.Add(CriarAbaUi("Gpu", "OTIMIZAR GPU", "Ajustes de placa de vídeo do Windows e o perfil global do driver NVIDIA.",
            btnAbaGpu, bdAbaGpuIcone, txtAbaGpuIcone, bdAbaGpuChip, txtAbaGpuChip, pbAbaGpu, txtAbaGpuSub, txtAbaGpuSeta, pnlOtimGpu));
        _abas.Add(CriarAbaUi("Rede", "OTIMIZAR REDE", "Ajustes de rede do Windows para menos atraso nos jogos.",
            btnAbaRede, bdAbaRedeIcone, txtAbaRedeIcone, bdAbaRedeChip, txtAbaRedeChip, pbAbaRede, txtAbaRedeSub, txtAbaRedeSeta, pnlOtimRede));
        _abas.Add(CriarAbaUi("Jogos", "OTIMIZAR JOGOS", "Ajustes do Windows para os jogos instalados neste PC.",
            btnAbaJogos, bdAbaJogosIcone, txtAbaJogosIcone, bdAbaJogosChip, txtAbaJogosChip, pbAbaJogos, txtAbaJogosSub, txtAbaJogosSeta, pnlAbaJogos));
        _abas.Add(CriarAbaUi("Drivers", "ATUALIZAR DRIVERS", "Driver mais recente de cada componente, pelo Windows Update e pelos fabricantes.",
            btnAbaDrivers, bdAbaDriversIcone, txtAbaDriversIcone, bdAbaDriversChip, txtAbaDriversChip, pbAbaDrivers, txtAbaDriversSub, txtAbaDriversSeta, pnlAbaDrivers));

        // Clicar na aba aberta recolhe; em outra, abre aquela.
        foreach (var a in _abas)
        {
            var id = a.Id;
            a.Botao.Click += (_, _) => SelecionarAba(_abaTurbo == id ? "" : id);
        }
        btnAbaOtimizarTudo.Click += async (_, _) => await OtimizarTudoAsync();
        InicializarUmClique();
        AtualizarAbas();
    }

    /// <summary>Mostra o painel da aba (id vazio recolhe todas) e, com iniciar, começa a carregar o que ela mostra.</summary>
    private void SelecionarAba(string id, bool iniciar = true)
    {
        _abaTurbo = id;
        foreach (var a in _abas)
            a.Painel.Visibility = a.Id == id ? Visibility.Visible : Visibility.Collapsed;
        // A leitura ao vivo da GPU só roda com a aba dela aberta.
        if (id != "Gpu") _gpuTimer.Stop();
        if (iniciar)
        {
            switch (id)
            {
                case "Sistema": if (_turboLinhas == null) _ = CarregarTurboListaAsync(); break;
                case "Gpu": AtualizarGpuAba(); break;
                case "Rede": AbrirRede(); break;
                case "Jogos": _ = AtualizarJogosAsync(false); break;
                case "Drivers": AbrirDrivers(); break;
            }
        }
        AtualizarAbas();
    }

    private AbaUi AbaPorId(string id) => _abas.First(a => a.Id == id);

    /// <summary>Estado de uma aba a partir das linhas lidas e do erro dela; Drivers vem do resumo da DriversView.</summary>
    private AbaEstado Estado(string id)
    {
        if (id == "Jogos") return _estJogos;
        if (id == "Drivers")
        {
            if (_drivers == null) return new AbaEstado { NaoVerificado = true };
            var r = _drivers.ResumoAba();
            return new AbaEstado
            {
                NaoVerificado = !r.Verificado && !r.Verificando,
                Carregando = r.Verificando,
                Erro = r.Erro,
                Feitos = r.EmDia,
                Total = r.EmDia + r.Faltam.Count,
                Faltam = r.Faltam,
                Acionaveis = r.Instalaveis,
            };
        }

        var (linhas, erro, lido) = id switch
        {
            "Sistema" => (_turboLinhas, _erroSistema, _turboLinhas != null),
            "Gpu" => (_gpuLinhas, _erroGpu, _gpuTweaksOk),
            _ => (_redeLinhas, _erroRede, _redeTweaksOk),
        };
        var e = new AbaEstado { Erro = erro, Carregando = erro == null && !lido };
        if (linhas != null) Contar(linhas, e);
        // Com placa NVIDIA, o perfil global do driver conta na aba GPU (o OTIMIZAR TUDO dela aplica os dois).
        if (id == "Gpu" && cardNvidia.Visibility == Visibility.Visible)
        {
            if (NvGlobal.Lido) Contar(NvGlobal.Linhas, e);
            else if (!_nvGlobalFalhou) e.Carregando = true;
        }
        return e;
    }

    /// <summary>Só as linhas recomendadas (as que contam para a aba). Null conta como lista vazia.</summary>
    private static IEnumerable<TweakLinha> Necessarias(IEnumerable<TweakLinha>? linhas)
        => (linhas ?? Enumerable.Empty<TweakLinha>()).Where(l => l.Necessario);

    /// <summary>Soma as linhas recomendadas no estado: aplicadas (e pendentes de reinício) contam como feitas,
    /// as não aplicadas entram em Faltam; as indisponíveis neste PC ficam de fora.</summary>
    private static void Contar(List<TweakLinha> linhas, AbaEstado e)
    {
        foreach (var l in Necessarias(linhas))
        {
            if (l.Codigo == "Indisponivel") continue;
            e.Total++;
            if (l.Codigo == "NaoAplicado") { e.Faltam.Add(l.Titulo); continue; }
            e.Feitos++;
            if (l.Codigo == "Pendente") e.Reiniciar = true;
        }
    }

    /// <summary>Procura os jogos no disco (forcar refaz a busca) e reconta a aba Jogos.</summary>
    private async Task AtualizarJogosAsync(bool forcar)
    {
        // Sem forçar, a varredura do disco roda uma vez só; uma busca em andamento não começa outra.
        if (_jogosProcurando || (!forcar && _jogosUltima != DateTime.MinValue)) return;
        _jogosProcurando = true;
        btnJogosAtualizar.IsEnabled = false;
        _estJogos = new AbaEstado { Carregando = true };
        AtualizarAbas();
        try
        {
            var achados = await Task.Run(JogosService.Procurar);
            _jogos.Clear();
            foreach (var j in achados) _jogos[j.Id] = j;
            _jogosUltima = DateTime.Now;
        }
        catch (Exception ex)
        {
            _estJogos = new AbaEstado { Erro = ex.Message };
            AtualizarAbas();
            return;
        }
        finally
        {
            _jogosProcurando = false;
            btnJogosAtualizar.IsEnabled = true;
        }
        if (_jogoAtual.Length > 0) AtualizarJogoDetalhe();
        await CalcularJogosAsync();
    }

    /// <summary>Cria a tela de Drivers uma vez, dentro da aba, e a carrega (a primeira carga verifica os drivers).</summary>
    private void AbrirDrivers()
    {
        if (_drivers == null)
        {
            _drivers = new DriversView { Embutido = true };
            _drivers.EstadoMudou += AtualizarAbas;
            pnlAbaDrivers.Content = _drivers;
        }
        _ = _drivers.LoadDataAsync();
    }

    /// <summary>Abre uma aba do Turbo pelo id (MainWindow e Z-Bot: "Drivers"). Sem licença ativa fica o painel de venda.</summary>
    public void AbrirAbaTurbo(string id)
    {
        FecharJogo();
        MostrarSecao("Turbo");
        if (pnlTurboAtivo.Visibility != Visibility.Visible) return;
        SelecionarAba(id);
        Dispatcher.BeginInvoke(() => AbaPorId(id).Botao.BringIntoView(), DispatcherPriority.Loaded);
    }

    /// <summary>Relê o que está aplicado (depois que outra tela mudou ajustes ou a licença).</summary>
    public void RecarregarEstado()
    {
        // Zerar as marcas faz AtualizarTurboUI ler de novo as listas do Sistema e da Rede.
        _turboLinhas = null;
        _redeIniciada = false;
        AtualizarTurboUI();
        _ = CalcularJogosAsync();
        if (_jogoAtual.Length > 0) _ = CarregarJogoAjustesAsync();
    }

    /// <summary>Aplica de uma vez tudo o que falta em Sistema, GPU, Rede e Jogos (um só pedido de administrador) e o perfil global NVIDIA.</summary>
    private async Task OtimizarUmCliqueAsync()
    {
        if (_umCliqueRodando || _otimizandoTudo) return;
        var lic = LicencaService.GetLicencaLocal();
        // Sem licença ativa nada é aplicado; a tela só passa a mostrar o bloqueio.
        if (lic == null || !lic.Ativa) { AtualizarTurboUI(); return; }

        var defs = DefsPendentesUmClique();
        bool nv = NvidiaPendenteUmClique();
        if (defs.Count == 0 && !nv) return;

        var nomes = defs.Select(d => d.Titulo).ToList();
        if (nv) nomes.Add("Perfil global do driver NVIDIA");
        var lista = string.Join("\r\n", nomes.Take(12).Select(f => "  - " + f));
        if (nomes.Count > 12) lista += $"\r\n  ... e mais {nomes.Count - 12}";
        if (MessageBox.Show(
                $"Aplicar {nomes.Count} otimização(ões) recomendada(s) de uma vez?\r\n\r\n{lista}\r\n\r\n"
                + "Tudo tem backup e pode ser desfeito depois. Ajustes de administrador pedem permissão do Windows.",
                "Otimizar tudo com um clique", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _umCliqueRodando = true;
        AtualizarAbas();
        Texto(txtUmCliqueResultado, ElevacaoService.EhAdmin() ? "Aplicando..." : "Aplicando... (aguardando a permissão de administrador do Windows)", "TextSecondaryBrush");
        try
        {
            var partes = new List<string>();
            string cor = "SuccessBrush";
            if (defs.Count > 0)
            {
                var res = await Task.Run(() => OtimizacaoService.AplicarAsync(defs));
                await CarregarTurboListaAsync();
                await CarregarGpuTweaksAsync();
                await CarregarRedeTweaksAsync();
                await CalcularJogosAsync();
                if (_jogoAtual.Length > 0) await CarregarJogoAjustesAsync();
                MostrarResultado(res, txtUmCliqueResultado, true);
                partes.Add(txtUmCliqueResultado.Text);
                if (txtUmCliqueResultado.Foreground != PincelRecurso("SuccessBrush")) cor = "WarningBrush";
            }
            if (nv)
            {
                MarcarFaltantes(NvGlobal.Linhas);
                await NvAcaoAsync(NvGlobal, true);
                partes.Add("NVIDIA: " + txtNvResultado.Text);
                if (txtNvResultado.Foreground != PincelRecurso("SuccessBrush")) cor = "WarningBrush";
            }
            Texto(txtUmCliqueResultado, string.Join("  ", partes), cor);
        }
        catch (Exception ex)
        {
            Texto(txtUmCliqueResultado, "Erro: " + ex.Message, "DangerBrush");
        }
        finally
        {
            _umCliqueRodando = false;
            AtualizarAbas();
        }
    }

    /// <summary>Volta o CS2 ao que o backup guardou: vídeo, opções de inicialização, cfg, Hz, ajustes e perfil NVIDIA.</summary>
    private async Task DesfazerCs2Async()
    {
        if (_cs2Ocupado || !Cs2Service.TemBackup) return;
        _jogos.TryGetValue("cs2", out var j);
        // O jogo regrava o arquivo de vídeo ao sair: com ele aberto, a volta seria desfeita.
        if (JogosService.Rodando(j))
        {
            Texto(txtCs2Resultado, "Feche o CS2 antes: ele regrava o arquivo de vídeo ao sair e desfaria a volta.", "WarningBrush");
            return;
        }
        var bk = Cs2Service.LerBackup();
        bool steamAberta = bk.Launch.Count > 0 && Cs2Service.SteamAberta();
        if (MessageBox.Show(
                "Voltar o CS2 ao que era antes da otimização (vídeo, opções de inicialização, config de FPS, monitor, ajustes do Windows e perfil NVIDIA)?"
                + (steamAberta ? "\r\n\r\nA Steam está aberta: as opções de inicialização só voltam com ela fechada; o resto volta agora." : ""),
                "Desfazer a otimização do CS2", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _cs2Ocupado = true;
        Cs2Botoes(false);
        var feito = new List<string>();
        var erros = new List<string>();
        try
        {
            // Cada parte que volta sai do backup, que é gravado a cada passo; o que falhar fica para outra vez.
            if (bk.Video.Count > 0)
            {
                foreach (var (arq, valores) in bk.Video.ToList())
                {
                    try { await Task.Run(() => Cs2Service.GravarVideo(arq, valores)); bk.Video.Remove(arq); }
                    catch (Exception ex) { erros.Add("vídeo: " + ex.Message); }
                }
                if (bk.Video.Count == 0) feito.Add("opções de vídeo");
                Cs2Service.SalvarBackup(bk);
            }

            if (bk.Launch.Count > 0)
            {
                if (steamAberta) erros.Add("feche a Steam e clique em DESFAZER de novo para voltar as opções de inicialização");
                else
                {
                    foreach (var (vdf, linha) in bk.Launch.ToList())
                    {
                        try { await Task.Run(() => Cs2Service.GravarLaunch(vdf, linha)); bk.Launch.Remove(vdf); }
                        catch (Exception ex) { erros.Add("Steam: " + ex.Message); }
                    }
                    if (bk.Launch.Count == 0) feito.Add("opções de inicialização");
                }
                Cs2Service.SalvarBackup(bk);
            }

            if (bk.Cfg != null)
            {
                try
                {
                    await GravarArquivoJogoAsync(bk.Cfg, null, true);
                    bk.Cfg = null;
                    feito.Add("config de FPS");
                }
                catch (Exception ex) { erros.Add("config: " + ex.Message); }
                Cs2Service.SalvarBackup(bk);
            }

            if (bk.HzAnterior is int hz)
            {
                if (Cs2Service.MudarHz(hz)) { bk.HzAnterior = null; feito.Add($"monitor de volta a {hz} Hz"); }
                else erros.Add($"o Windows não aceitou voltar a {hz} Hz");
                Cs2Service.SalvarBackup(bk);
            }

            if (bk.Ajustes.Count > 0)
            {
                Texto(txtCs2Resultado, ElevacaoService.EhAdmin() ? "Desfazendo os ajustes do Windows..." : "Aguardando a permissão de administrador do Windows...", "TextSecondaryBrush");
                var ids = bk.Ajustes.ToList();
                var resultados = await Task.Run(() => OtimizacaoService.DesfazerAsync(ids));
                foreach (var r in resultados)
                {
                    if (r.Ok) bk.Ajustes.Remove(r.Id);
                    else erros.Add(r.Titulo + ": " + r.Erro);
                }
                int ok = resultados.Count(r => r.Ok);
                if (ok > 0) feito.Add($"{ok} ajuste(s) do Windows");
                Cs2Service.SalvarBackup(bk);
            }

            // Os exe vêm do jogo encontrado, como na aplicação.
            if (bk.Nvidia && j != null)
            {
                string? erroNv = null;
                foreach (var exe in j.Exes.Select(e => Path.GetFileName(e) ?? "").Where(n => n.Length > 0)
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var e = await OtimizacaoService.NvRestaurarAsync("jogo", exe);
                    if (e != null && !e.StartsWith("Nada para restaurar", StringComparison.Ordinal)) { erroNv = e; break; }
                }
                if (erroNv == null) { bk.Nvidia = false; feito.Add("perfil NVIDIA"); }
                else erros.Add("NVIDIA: " + erroNv);
                Cs2Service.SalvarBackup(bk);
            }
        }
        catch (Exception ex)
        {
            erros.Add(ex.Message);
        }
        finally
        {
            _cs2Ocupado = false;
            Cs2Botoes(true);
        }

        string msg = feito.Count > 0 ? "Desfeito: " + string.Join(", ", feito) + "." : "Nada foi desfeito.";
        if (erros.Count > 0) msg += " Atenção: " + string.Join("; ", erros) + ".";
        await AnalisarCs2Async();
        AtualizarStatusCs2();
        Texto(txtCs2Resultado, msg, erros.Count > 0 ? (feito.Count > 0 ? "WarningBrush" : "DangerBrush") : "SuccessBrush");
        _ = CarregarJogoAjustesAsync();
        if (_nvJogo != null) _ = NvLerAsync(_nvJogo);
    }

    /// <summary>Enquanto há um pedido aberto, confere se a licença já foi ativada.</summary>
    private void PedidoTimer_Tick(object? sender, EventArgs e)
    {
        if (_pedido == null) { _pedidoTimer.Stop(); return; }
        var lic = LicencaService.GetLicencaLocal();
        if (lic == null || !lic.Ativa) return;
        CancelarPedido();
        Texto(txtTurboVendaResultado, "Pagamento confirmado: Turbo liberado!", "SuccessBrush");
        AtualizarTurboUI();
    }

    // Cartão salvo como recolhido: fecha na primeira vez que aparece na tela, depois solta os dois avisos.
    private void CartaoVisivel_MudouUmaVez(object sender, DependencyPropertyChangedEventArgs e) => CartaoCarregado_UmaVez(sender, e: null!);

    private void CartaoCarregado_UmaVez(object sender, RoutedEventArgs e)
    {
        // Num painel de aba recolhido o cartão não tem altura: espera ficar visível.
        if (sender is not Border cartao || !cartao.IsVisible) return;
        cartao.IsVisibleChanged -= CartaoVisivel_MudouUmaVez;
        cartao.Loaded -= CartaoCarregado_UmaVez;
        // Depois do layout, para o cabeçalho ter a altura real.
        Dispatcher.BeginInvoke(() =>
        {
            var c = _cartoes.FirstOrDefault(x => x.Cartao == cartao);
            if (c is { Recolhido: true }) AlternarCartao(c, true, false);
        }, DispatcherPriority.Loaded);
    }
}
