/*
 * Lists the installed programs whose install folder is on a given drive and turns each into a
 * display item with size, uninstall command and protection label. Listar takes every program from
 * ProgramasService.Listar and finds its folder with LocalProvavel: the registered folder, or else
 * the directory of the executable at the start of a non-msiexec uninstall command. It keeps only
 * folders that start with the drive letter. It then sets protection by first match, in this order:
 * system folder (PastaProtegida), a name match from Protecao, category "Essencial", and finally no
 * usable uninstaller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using static BelvaTia.Services.ProgramasService;

namespace BelvaTia.Services;

/// <summary>
/// Lista os programas instalados numa unidade: examina o caminho de instalação de cada um
/// dos programas (ProgramasService.Listar) e confere se ele mora na unidade indicada.
///
/// Não abre PowerShell nem WMI: é a mesma leitura de registro do ProgramasService.
/// </summary>
public static class ProgramasDoDiscoService
{
    // pastas cujo apagamento arruína o computador: o dono do programa registrou ali, mas
    // remover por ali derruba o sistema. Ficam sem o botão.
    private static readonly Regex PastaDeSistema = new(@"(?ix)
              ^[A-Z]:\\Windows($|\\)                                |   # o Windows inteiro
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\WindowsApps($|\\)               |   # aplicativos da Microsoft Store
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\Common\ Files\\Microsoft\ Shared($|\\) |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\Windows\ (Defender|NT|Mail|Photo\ Viewer|Media\ Player|Security)($|\\) |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\Internet\ Explorer($|\\)        |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\WindowsPowerShell($|\\)         |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\PowerShell($|\\)                |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\dotnet($|\\)                    |
              ^[A-Z]:\\Program\ Files(\ \(x86\))?\\Microsoft\ Office($|\\)         |   # remover por aqui deixa o Office pela metade
              ^[A-Z]:\\ProgramData\\Microsoft\\Windows($|\\)        |
              ^[A-Z]:\\ProgramData\\Package\ Cache($|\\)            |   # instaladores guardados pelo Windows
              ^[A-Z]:\\\$?Recycle($|\.|\\)                          |
              ^[A-Z]:\\System\ Volume\ Information($|\\)            |
              ^[A-Z]:\\Recovery($|\\)                               |
              ^[A-Z]:\\Boot($|\\)                                   |
              ^[A-Z]:\\EFI($|\\)                                    |
              ^[A-Z]:\\PerfLogs($|\\)", RegexOptions.Compiled);

    /// <summary>O caminho é uma pasta que o Windows precisa? (true, motivo) / (false, "")</summary>
    public static (bool ehSistema, string motivo) PastaProtegida(string caminho)
    {
        // A blank path counts as unprotected. A path that GetFullPath rejects counts as protected,
        // so a malformed registration never gets a remove button.
        if (string.IsNullOrWhiteSpace(caminho)) return (false, "");
        string caminhoCompleto;
        try { caminhoCompleto = Path.GetFullPath(caminho.Trim().Trim('"')); }
        catch { return (true, "O caminho registrado para este programa não é válido."); }

        var raiz = Path.GetPathRoot(caminhoCompleto);
        // Trailing backslashes are trimmed on both sides, so "C:\" and the root "C:\" compare
        // equal.
        if (raiz is not null && string.Equals(caminhoCompleto.TrimEnd('\\'), raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return (true, "A pasta registrada é a raiz do disco. Remover daqui apagaria o disco inteiro.");

        // Every pattern entry is anchored at a drive letter and ends in ($|\\), so "C:\Windows\x"
        // matches but "C:\WindowsOld" does not; the Recycle entry also accepts a dot, as in
        // "$Recycle.Bin".
        if (PastaDeSistema.IsMatch(caminhoCompleto))
            return (true, "O programa está instalado dentro de uma pasta que o Windows precisa para funcionar.");

        // a pasta do próprio Windows (pode estar em D:\Windows em instalação migrada)
        try
        {
            // This also catches a Windows folder whose name the fixed patterns miss. Appending
            // "\\" stops a sibling such as "...WindowsOld" from matching. If the folder lookup
            // throws, the error is ignored and the path is treated as unprotected.
            var pastaWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            if (pastaWindows.Length > 0 &&
                (string.Equals(caminhoCompleto, pastaWindows, StringComparison.OrdinalIgnoreCase) ||
                 caminhoCompleto.StartsWith(pastaWindows + "\\", StringComparison.OrdinalIgnoreCase)))
                return (true, "O programa está dentro da pasta do Windows.");
        }
        catch { }

        return (false, "");
    }

    public class ItemDisco
    {
        public string Nome { get; set; } = "";
        public string Editor { get; set; } = "";
        public string Versao { get; set; } = "";
        public string Local { get; set; } = "";
        public double TamanhoMB { get; set; }
        public string TamanhoTexto { get; set; } = "--";
        public string Comando { get; set; } = "";
        public string Escopo { get; set; } = "Todos";
        public bool Silencioso { get; set; }
        public bool Protegido { get; set; }
        /// <summary>
        /// Removal needs both conditions: no protection and a non-empty command.
        /// </summary>
        public bool PodeRemover => !Protegido && Comando.Length > 0;

        /// <summary>O tipo de proteção do programa, quando ele está protegido.</summary>
        public string SeloTexto => Protegido ? TipoProtecao : "";
        public Visibility SeloVis => Protegido ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A protected item shows "TYPE: reason"; any other item shows its folder, or its name when
        /// the folder is empty.
        /// </summary>
        public string Dica => Protegido ? $"{TipoProtecao}: {Motivo}" : (Local.Length > 0 ? Local : Nome);
        public string TipoProtecao { get; set; } = "";
        public string Motivo { get; set; } = "";
    }

    public class Resultado
    {
        public List<ItemDisco> Itens { get; set; } = new();
        /// <summary>
        /// Counts programs with no folder found at all. The count is taken before the drive filter,
        /// so it covers every drive.
        /// </summary>
        public int SemPasta { get; set; }
        /// <summary>
        /// Recomputed on each read from the current Itens, so it stays correct after Itens is
        /// replaced by the sorted list.
        /// </summary>
        public double TotalMB => Itens.Sum(i => i.TamanhoMB);
    }

    /// <summary>
    /// Zero or negative gives "--", 512 gives "512 MB", and 2048 gives "2.0 GB" (the decimal
    /// separator follows the current culture).
    /// </summary>
    private static string Tamanho(double mb) => mb <= 0 ? "--" : mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB";

    private const string PF = @"Program\ Files(\ \(x86\))?";

    /// <summary>
    /// A pasta onde o programa está instalado: a que ele registrou (campo LOCAL) ou, na falta dela,
    /// o diretório do executável que aparece no comando de desinstalação.
    /// </summary>
    private static string LocalProvavel(Programa p)
    {
        // A registered folder always wins over anything parsed from the commands, even if the
        // folder no longer exists.
        if (p.Local.Length > 0) return p.Local;
        foreach (var c in new[] { p.Desinstalar, p.DesinstalarSilencioso })
        {
            // msiexec commands are skipped because they name the Windows installer, not the
            // program's own folder.
            if (c.Length == 0 || c.Contains("msiexec", StringComparison.OrdinalIgnoreCase)) continue;
            var m = Regex.Match(c, @"^\s*""([A-Za-z]:\\[^""]+)""|^\s*([A-Za-z]:\\[^\s]+\.exe)", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            var bruto = (m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[2].Value).Trim();
            try
            {
                // A bare root yields no directory; the loop then moves on to the silent command.
                var pastaDir = Path.GetDirectoryName(bruto);
                if (!string.IsNullOrEmpty(pastaDir)) return pastaDir;
            }
            catch { }
        }
        // An empty result means no folder was found, and Listar adds it to SemPasta.
        return "";
    }

    public static Resultado Listar(string letra)
    {
        var resultado = new Resultado();
        // Normalises the input: "d:\" becomes "d:", and "D" becomes "D:" on the next line.
        letra = (letra ?? "").Trim().TrimEnd('\\');
        if (letra.Length == 0) return resultado;
        if (!letra.EndsWith(":")) letra += ":";

        List <Programa> todos;
        // If the program list cannot be read, the result is empty instead of an error.
        try { todos = ProgramasService.Listar(); }
        catch { return resultado; }

        foreach (var p in todos)
        {
            var local = LocalProvavel(p);
            if (local.Length == 0) { resultado.SemPasta++; continue; }
            // The prefix test ignores case, so "D:" matches "d:\Games".
            if (!local.StartsWith(letra, StringComparison.OrdinalIgnoreCase)) continue;

            var (ehSis, motivoSis) = PastaProtegida(local);
            var protegido = Protecao(p.Nome);

            // The normal uninstall command is preferred; Silencioso marks an item that only has
            // the silent command.
            var comando = p.Desinstalar.Length > 0 ? p.Desinstalar : p.DesinstalarSilencioso;
            var item = new ItemDisco
            {
                Nome = p.Nome,
                Editor = p.Editor,
                Versao = p.Versao,
                Local = local,
                TamanhoMB = p.TamanhoMB,
                TamanhoTexto = Tamanho(p.TamanhoMB),
                Comando = p.SemRemocao ? "" : comando,
                Escopo = p.Escopo,
                Silencioso = p.Desinstalar.Length == 0 && p.DesinstalarSilencioso.Length > 0
            };

            // The branches are checked in priority order, so a system folder overrides a name
            // match, which overrides "Essencial", which overrides a missing uninstaller.
            if (ehSis)
            {
                item.Protegido = true;
                item.TipoProtecao = "PASTA DO SISTEMA";
                item.Motivo = motivoSis;
            }
            else if (protegido is not null)
            {
                item.Protegido = true; item.TipoProtecao = protegido.Value.Nome; item.Motivo = protegido.Value.Motivo;
            }
            else if (p.Categoria == "Essencial")
            {
                item.Protegido = true;
                item.TipoProtecao = p.TipoProtecao.Length > 0 ? p.TipoProtecao : "ESSENCIAL";
                item.Motivo = p.Motivo.Length > 0 ? p.Motivo : "O BelvaTia marcou este programa como essencial para o PC.";
            }
            else if (p.SemRemocao || comando.Length == 0)
            {
                // sem desinstalador: não tem botão pra remover, e esse indicador deixa claro
                // pro usuário por que não vai sair do disco por aqui
                item.Protegido = true;
                // This branch also catches SemRemocao, where Comando was already emptied, so
                // PodeRemover is false either way.
                item.TipoProtecao = "SEM DESINSTALADOR";
                item.Motivo = "Este programa não registrou um desinstalador. Remova pelo site do fabricante ou pelos Aplicativos do Windows.";
            }

            resultado.Itens.Add(item);
        }

        // Sorts largest first; equal sizes are ordered by name, ignoring case under the current
        // culture.
        resultado.Itens = resultado.Itens
            .OrderByDescending(i => i.TamanhoMB)
            .ThenBy(i => i.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return resultado;
    }
}
