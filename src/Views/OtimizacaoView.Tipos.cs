using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelvaTia.Models;

namespace BelvaTia.Views
{
    /// <summary>Dono do painel Otimização: preenche os ajustes recomendados pro hardware e aplica cada um no clique.</summary>
    public partial class OtimizacaoView : UserControl
    {
        /// <summary>
        /// Per-user file under LocalApplicationData, in a BelvaTia folder, holding the collapsed
        /// state of the cards.
        /// </summary>
        private static readonly string ArqRecolhidos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia", "ui_recolhidos.json");

        /// <summary>
        /// Only these four ids are listed; any other tab id is not in this set.
        /// </summary>
        private static readonly string[] AbasUmClique = { "Sistema", "Gpu", "Rede", "Jogos" };

        /// <summary>Nome exibido de cada plano, pela chave do plano.</summary>
        private static readonly Dictionary<string, string> NomesPlano = new()
        {
            ["vitalicio"] = "Vitalício",
            ["mensal"] = "Mensal",
            ["trimestral"] = "Trimestral",
            ["anual"] = "Anual",
            ["cortesia"] = "Cortesia",
        };

        /// <summary>Estado de cada aba do Pacote Otimização: quanto já foi feito, o que falta aplicar e o erro da aba.</summary>
        private sealed class AbaEstado
        {
            /// <summary>
            /// Completo uses Feitos &gt;= Total, so a count above Total still counts as complete.
            /// </summary>
            public int Feitos;
            /// <summary>
            /// A tab with Total 0 is never Completo, even without an error, so an empty tab never
            /// shows as done.
            /// </summary>
            public int Total;
            public bool Reiniciar;
            public bool Carregando;
            /// <summary>
            /// Any of Carregando, NaoVerificado or Erro keeps the tab from being Completo, whatever
            /// Feitos and Total say.
            /// </summary>
            public bool NaoVerificado;
            public string? Erro;
            /// <summary>Ajustes que ainda dá pra aplicar na aba (null = ainda não reportado).</summary>
            public int? Acionaveis;

            /// <summary>Os ajustes que ainda faltam aplicar nesta aba.</summary>
            public List<string> Faltam = new();

            /// <summary>Quantos ajustes dá pra aplicar agora: <see cref="Acionaveis"/> se já conhecido, senão o tamanho de <see cref="Faltam"/>.</summary>
            public int PodeResolver => Acionaveis ?? Faltam.Count;

            /// <summary>Só fica completa depois de uma verificação bem-sucedida com tudo feito.</summary>
            public bool Completo => !Carregando && !NaoVerificado && Erro == null && Total > 0 && Feitos >= Total;
        }

        /// <summary>Emparelhamento de cada aba do Pacote Otimização entre o XAML e o código: botão de cabeçalho, o
        /// painel em si, ícone/chip/barra, seta e textos da aba.</summary>
        private sealed class AbaUi
        {
            public string Id = "";
            public string Titulo = "";
            public string Descricao = "";
            public string Glifo = "";
            public Button Botao = null!;
            public Border Icone = null!, Chip = null!;
            public TextBlock IconeTexto = null!, ChipTexto = null!, Sub = null!, Seta = null!;
            public ProgressBar Barra = null!;
            public FrameworkElement Painel = null!;
        }

        /// <summary>
        /// Glifo copies icoTxt.Text once, at creation, so later changes to that TextBlock's text do
        /// not update Glifo.
        /// </summary>
        private static OtimizacaoView.AbaUi CriarAbaUi(string id, string titulo, string descricao, Button b, Border ico, TextBlock icoTxt,
            Border chip, TextBlock chipTxt, ProgressBar barra, TextBlock sub, TextBlock seta, FrameworkElement painel) => new()
        {
            Id = id, Titulo = titulo, Descricao = descricao, Glifo = icoTxt.Text,
            Botao = b, Icone = ico, IconeTexto = icoTxt, Chip = chip, ChipTexto = chipTxt,
            Barra = barra, Sub = sub, Seta = seta, Painel = painel,
        };

        /// <summary>Só os ajustes ainda aplicáveis (NaoAplicado, com definição) entre as linhas necessárias de um resultado.</summary>
        internal static IEnumerable<AjusteDef> AjustesAplicaveis(IEnumerable<TweakLinha> linhas)
            => Necessarias(linhas).Where(l => l.Codigo == "NaoAplicado" && l.Def != null).Select(l => l.Def!);

        /// <summary>Cartão recolhível: a borda, a seta, se está recolhido e a chave com que é guardado.</summary>
        private class CartaoRecolhivel
        {
            public Border? Cartao;
            public TextBlock? Seta;
            public bool Recolhido;
            public string Chave = "";
        }

        /// <summary>Formata um valor opcional com o formato e o sufixo dados, ou "--" quando não há valor.</summary>
        internal static string FormatarValor(double? v, string fmt, string suf) => v.HasValue ? v.Value.ToString(fmt) + suf : "--";

        /// <summary>Estado de um painel de perfil da NVIDIA: alvo, jogo, executáveis, linhas lidas e os controles que mostra.</summary>
        private sealed class NvPainel
        {
            public bool Ocupado;
            public bool Lido;
            public TextBlock Perfil = null!;
            public TextBlock Resultado = null!;
            public ItemsControl Lista = null!;
            /// <summary>
            /// A new panel starts with "global" as its target until another one is set.
            /// </summary>
            public string Alvo = "global";
            public string JogoId = "";
            public List<string> Exes = new();
            public List<TweakLinha> Linhas = new();
            public Button[] Botoes = Array.Empty<Button>();
        }
    }
}
