using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BelvaTia.Services;

/// <summary>Preferências do usuário persistidas em %LocalAppData%\BelvaTia\preferencias.json.</summary>
public class Preferencias
{
    /// <summary>HUD ativo?</summary>
    public bool HudAtivo { get; set; }
    /// <summary>O aviso de segundo plano já foi dado?</summary>
    public bool AvisouSegundoPlano { get; set; }
    /// <summary>Cria ponto de restauração antes de otimizar.</summary>
    public bool PontoRestauracao { get; set; } = true;
    /// <summary>Confirma antes de otimizar.</summary>
    public bool ConfirmarOtimizacao { get; set; } = true;
    /// <summary>Avisa quando a licença falhar.</summary>
    public bool AvisarLicenca { get; set; } = true;
    /// <summary>Tela aberta ao iniciar (padrão "Inicio").</summary>
    public string TelaInicial { get; set; } = "Inicio";
    /// <summary>Roda em segundo plano.</summary>
    public bool SegundoPlano { get; set; } = true;
}

/// <summary>Lê/grava as preferências. Leitura é tolerante a falha: se não houver arquivo, retorna o padrão.</summary>
public static class PreferenciasService
{
    private static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia");
    private static readonly string Arquivo = Path.Combine(Pasta, "preferencias.json");
    private static Preferencias? _cache;
    private static readonly object _trava = new();

    public static string PastaDados => Pasta;

    public static Preferencias Atual()
    {
        lock (_trava)
        {
            // After the first read, the file is never read again, so edits made to it outside this
            // class are not seen.
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(Arquivo))
                {
                    // TrimStart('\uFEFF') remove o BOM caso o arquivo tenha sido gravado com ele.
                    _cache = JsonConvert.DeserializeObject<Preferencias>(File.ReadAllText(Arquivo).TrimStart('\uFEFF')) ?? new Preferencias();
                }
                else _cache = new Preferencias();
            }
            catch { _cache = new Preferencias(); }
            return _cache;
        }
    }

    /// <summary>
    /// Returns an empty string on success, otherwise the exception message.
    /// </summary>
    public static string Salvar(Preferencias p)
    {
        try
        {
            ArquivoUtil.GravarSeguro(Arquivo, JsonConvert.SerializeObject(p, Formatting.Indented));
            // The cache is replaced only after the write succeeds, so a failed save leaves the
            // previous preferences in memory.
            lock (_trava) _cache = p;
            return "";
        }
        catch (Exception ex) { return ex.Message; }
    }

    private const string NomeRun = "BelvaTia";
    private const string ChaveRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public static bool IniciaComWindows()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(ChaveRun);
            // Only checks that the value exists, not that it points to the current executable.
            return k?.GetValue(NomeRun) != null;
        }
        catch { return false; }
    }

    public static bool DefinirIniciaComWindows(bool ligar)
    {
        try
        {
            // Creates the Run key if it doesn't exist yet.
            using var k = Registry.CurrentUser.OpenSubKey(ChaveRun, true) ?? Registry.CurrentUser.CreateSubKey(ChaveRun);
            if (k == null) return false;
            if (ligar)
            {
                var caminho = Environment.ProcessPath ?? "";
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return false;
                // Quotes keep a path containing spaces working as a single command.
                k.SetValue(NomeRun, "\"" + caminho + "\"");
            }
            else k.DeleteValue(NomeRun, false);
            return true;
        }
        catch { return false; }
    }
}
