using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace BelvaTia.Services;

/// <summary>Correção automática dos drivers.</summary>
///
/// O andamento volta para a interface pelo arquivo de progresso ("pct|fase").
///
/// Os instaladores vêm por dois caminhos:
/// - Windows Update, pelos IDs das atualizações (DriversService).
/// - NVIDIA, baixado direto do nvidia.com, com a assinatura digital conferida
///   antes de executar.
///
/// Aparelho com defeito é reiniciado; se não basta, o driver de terceiros é
/// copiado com /export-driver, o aparelho é removido e procurado de novo, e a
/// cópia é reinstalada se o erro continuar.
public static class DriversAutoService
{
    /// <summary>O que corrigir: atualizações do Windows Update pelos IDs conhecidos,
    /// um pacote da NVIDIA e aparelhos com defeito a reparar.</summary>
    public class Pedido
    {
        public List<string> WuIds { get; set; } = new();
        public string NvidiaUrl { get; set; } = "";
        public string NvidiaVersao { get; set; } = "";
        public List<Reparo> Reparar { get; set; } = new();
        public bool CriarPonto { get; set; } = true;
        public string? ProgressoArquivo { get; set; }
    }

    public class Reparo
    {
        public string Id { get; set; } = "";
        public string Nome { get; set; } = "";
        /// <summary>Código de erro do Windows registrado na varredura.</summary>
        public int Codigo { get; set; }
        /// <summary>Arquivo .inf do driver instalado.</summary>
        public string Inf { get; set; } = "";
        public string Classe { get; set; } = "";
        /// <summary>true quando o Windows tem, na loja de drivers, alguma cópia do
        /// driver deste aparelho.</summary>
        public bool TemDriver { get; set; }
    }

    public class Resultado
    {
        public List<string> WuInstalados { get; set; } = new();
        public List<string> Reparados { get; set; } = new();
        public List<string> Falhas { get; set; } = new();
        public bool PontoPedido { get; set; }
        public bool PontoCriado { get; set; }
        public bool Reiniciar { get; set; }
        public bool NvidiaInstalada { get; set; }
    }

    public static Resultado Executar(Pedido p)
    {
        var r = new Resultado();
        // Only the steps that will run are counted; the restore point takes no slice. With nothing
        // to do, the method returns an empty result before creating a restore point or writing any
        // progress.
        int etapas = (p.WuIds.Count > 0 ? 1 : 0) + (p.NvidiaUrl.Length > 0 ? 1 : 0) + (p.Reparar.Count > 0 ? 1 : 0);
        if (etapas == 0) return r;
        int etapa = 0;

        // Maps a step's own 0-100 into its slice of the overall bar. With etapas = 3, etapa = 1
        // and pctDaEtapa = 50, the result is (100 + 50) / 3 = 50.
        int PctDaEtapa(int pctDaEtapa) => (100 * etapa + pctDaEtapa) / etapas;

        // Ponto de restauração: se a troca de algum driver der problema, o Windows
        // pode voltar ao estado de antes.
        if (p.CriarPonto)
        {
            Progresso(p.ProgressoArquivo, 1, "Criando ponto de restauração");
            r.PontoPedido = true;
            // PontoPedido records the request; PontoCriado records whether the point was actually
            // made.
            r.PontoCriado = DriversService.CriarPontoRestauracao("BelvaTia - correção automática de drivers");
        }

        // ----- Drivers pelo Windows Update -----
        if (p.WuIds.Count > 0)
        {
            // DriversService writes its own "pct|fase" into this side file. Every 500 ms the timer
            // rescales it into this step's slice. Without a progress file, a temporary name is
            // used (no file is created for it) and Progresso drops every write.
            var progressoWu = (p.ProgressoArquivo ?? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())) + ".wu";
            using (new System.Threading.Timer(_ =>
            {
                try
                {
                    // Splits at the first '|' only, so the phase text may contain '|'. Reads that
                    // fail, for example because the file is not written yet, are skipped until the
                    // next tick.
                    var partes = File.ReadAllText(progressoWu).Split('|', 2);
                    if (partes.Length == 2 && int.TryParse(partes[0], out int pct))
                        Progresso(p.ProgressoArquivo, PctDaEtapa(pct), partes[1]);
                }
                catch { }
            }, null, 500, 500))
            {
                try
                {
                    var resultadoWu = DriversService.Instalar(p.WuIds, false, progressoWu);
                    r.WuInstalados.AddRange(resultadoWu.Instalados);
                    r.Falhas.AddRange(resultadoWu.Falhas);
                    if (resultadoWu.Reiniciar) r.Reiniciar = true;
                }
                catch (Exception ex) { r.Falhas.Add("Windows Update: " + ex.Message); }
                finally { try { File.Delete(progressoWu); } catch { } }
                // The step counter advances even after a failure, so later steps still map into
                // their own slices.
                etapa++;
            }
        }

        // ----- Driver da NVIDIA direto do nvidia.com, com assinatura verificada -----
        if (p.NvidiaUrl.Length > 0)
        {
            try
            {
                InstalarNvidia(p.NvidiaUrl, p.NvidiaVersao,
                    (pct, fase) => Progresso(p.ProgressoArquivo, PctDaEtapa(pct), fase));
                r.NvidiaInstalada = true;
                // The installer runs with -noreboot, so a restart is always reported after it.
                r.Reiniciar = true;
            }
            catch (Exception ex) { r.Falhas.Add("NVIDIA " + p.NvidiaVersao + ": " + ex.Message); }
            etapa++;
        }

        // ----- Aparelhos travados -----
        if (p.Reparar.Count > 0)
        {
            bool precisaVarrer = false;
            for (int i = 0; i < p.Reparar.Count; i++)
            {
                var d = p.Reparar[i];
                Progresso(p.ProgressoArquivo, PctDaEtapa(100 * i / p.Reparar.Count),
                    $"Reparando {i + 1} de {p.Reparar.Count}: {d.Nome}");
                try
                {
                    if (RepararDispositivo(d, ref precisaVarrer, out var recado))
                        r.Reparados.Add(d.Nome);
                    else
                        r.Falhas.Add(d.Nome + ": " + (recado ?? Explicar(CodigoAtual(d.Id) ?? d.Codigo)));
                }
                catch (Exception ex) { r.Falhas.Add(d.Nome + ": " + ex.Message); }
            }
            // Brings back devices that were removed but did not return during their own repair.
            if (precisaVarrer) Pnputil("/scan-devices", 120);
            etapa++;
        }

        Progresso(p.ProgressoArquivo, 100, "Concluído");
        return r;
    }

    // ------------------------------------------------------------------------
    // Download do driver NVIDIA direto do nvidia.com
    // ------------------------------------------------------------------------

    private static readonly HttpClient Http = CriarHttp();

    private static HttpClient CriarHttp()
    {
        // No overall timeout, so a large installer download is never cut off by HttpClient.
        var h = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // The User-Agent is optional; a parse failure is ignored.
        try { h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) BelvaTia/1.0"); }
        catch { }
        return h;
    }

    /// <summary>Baixa o instalador completo da NVIDIA, confere a assinatura digital
    /// e executa com "-s -noreboot -noeula".</summary>
    private static void InstalarNvidia(string url, string versao, Action<int, string> progresso)
    {
        // Accepts only https on nvidia.com or one of its subdomains. The leading dot in
        // ".nvidia.com" keeps a host such as xnvidia.com from matching.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !(uri.Host.Equals("nvidia.com", StringComparison.OrdinalIgnoreCase)
                 || uri.Host.EndsWith(".nvidia.com", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("endereço de download não é do servidor oficial da NVIDIA.");

        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaTia", "drivers");
        Directory.CreateDirectory(pasta);
        var arq = Path.Combine(pasta, "nvidia-" + (versao.Length > 0 ? versao : "driver") + ".exe");

        progresso(0, "Baixando o driver NVIDIA " + versao);
        using (var resp = Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length, total stays 0 and no download progress is reported.
            long total = resp.Content.Headers.ContentLength ?? 0;
            using var entrada = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var saida = new FileStream(arq, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
            var buf = new byte[1 << 16];
            long lido = 0;
            int ultimaPct = -1;
            int n;
            while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
            {
                saida.Write(buf, 0, n);
                lido += n;
                if (total > 0)
                {
                    // The download fills 0-60% of this step. 50 MB of 100 MB gives 30. Reporting
                    // only on change caps the callbacks at 61.
                    int pct = (int)(lido * 60 / total);   // 0-60% do download
                    if (pct != ultimaPct) { ultimaPct = pct; progresso(pct, $"Baixando o driver NVIDIA {versao} ({lido / 1048576} de {total / 1048576} MB)"); }
                }
            }
        }

        // The installer is deleted on every path out of this block: rejected signature, failed
        // install or success.
        try
        {
            progresso(61, "Conferindo a assinatura digital da NVIDIA");
            VerificarAssinaturaNvidia(arq);

            progresso(65, "Instalando o driver NVIDIA " + versao + " (a tela pode piscar)");
            var psi = new ProcessStartInfo(arq, "-s -noreboot -noeula") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = pasta };
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("não foi possível iniciar o instalador.");
            // O instalador da NVIDIA costuma levar vários minutos: a barra segue
            // devagar (65->98) até terminar.
            DateTime inicio = DateTime.Now;
            while (!p.WaitForExit(2000))
            {
                // Adds one point every 12 s, capped at 33, so the bar reaches 98 after 396 s.
                // After 120 s it shows 65 + 10 = 75.
                int mais = (int)Math.Min(33, (DateTime.Now - inicio).TotalSeconds / 12);
                progresso(65 + mais, "Instalando o driver NVIDIA " + versao + " (a tela pode piscar)");
                if ((DateTime.Now - inicio).TotalMinutes > 25)
                {
                    // Kill(true) ends the whole process tree, not just the launcher.
                    try { p.Kill(true); } catch { }
                    throw new InvalidOperationException("o instalador passou de 25 minutos e foi interrompido.");
                }
            }
            // 0 = instalado; 1 também é sucesso (pede reinicialização).
            if (p.ExitCode != 0 && p.ExitCode != 1)
                throw new InvalidOperationException($"o instalador terminou com o código {p.ExitCode}.");
            progresso(100, "Driver NVIDIA instalado");
        }
        finally { try { File.Delete(arq); } catch { } }
    }

    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid acao, ref WINTRUST_DATA dados);

    /// <summary>Confirma que o instalador tem assinatura Authenticode válida e que
    /// foi feito pela NVIDIA — antes de qualquer coisa ser executada como admin.</summary>
    private static void VerificarAssinaturaNvidia(string arquivo)
    {
        // WINTRUST_DATA only holds a pointer to the file info, so it is copied to unmanaged
        // memory. That memory must outlive the WinVerifyTrust call and is released in the finally.
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = arquivo };
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            var dados = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 0,    // WTD_REVOKE_NONE (sem rede)
                dwUnionChoice = 1,          // WTD_CHOICE_FILE
                pFile = pInfo,
                dwStateAction = 0,          // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x10,         // WTD_REVOCATION_CHECK_NONE
            };
            // The generic Authenticode policy GUID. Zero is the only result accepted as a valid
            // signature.
            int hr = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref dados);
            if (hr != 0)
                throw new InvalidOperationException($"o arquivo baixado não tem assinatura digital válida (0x{hr:X8}). Instalação cancelada.");
        }
        finally
        {
            // Frees the path string that StructureToPtr marshaled, before the block itself is
            // freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pInfo);
            Marshal.FreeHGlobal(pInfo);
        }
        string emissor;
        // Any failure reading the signer certificate leaves the name empty, which the check below
        // rejects.
        try { emissor = new X509Certificate2(X509Certificate.CreateFromSignedFile(arquivo)).GetNameInfo(X509NameType.SimpleName, false); }
        catch { emissor = ""; }
        if (!emissor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("o arquivo não foi assinado pela NVIDIA (assinante: " + (emissor.Length > 0 ? emissor : "desconhecido") + "). Instalação cancelada.");
    }

    // ------------------------------------------------------------------------
    // Conserto dos aparelhos travados
    // ------------------------------------------------------------------------

    private static (int codigo, string saida) Pnputil(string args, int segundos)
    {
        var sistema = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A 32-bit process on 64-bit Windows would be redirected from System32 to the 32-bit
        // folder, so Sysnative is used to reach the 64-bit pnputil.
        var psi = new ProcessStartInfo(Path.Combine(sistema, Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "pnputil.exe"), args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("não foi possível abrir o pnputil.");
        // Both pipes are read asynchronously before waiting, so the timeout applies and a full
        // stderr pipe can't block pnputil.
        var saidaT = p.StandardOutput.ReadToEndAsync();
        var erroT = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(segundos * 1000)) { try { p.Kill(); } catch { } }
        string saida = saidaT.Result + erroT.Result;
        // -1 when the process was still running after the timeout.
        return (p.HasExited ? p.ExitCode : -1, saida);
    }

    /// <summary>Põe o valor entre aspas para a linha de comando do pnputil, sem
    /// deixar aspas ou barra final abrirem outro argumento.</summary>
    private static string Aspas(string valor) => "\"" + valor.Replace("\"", "").TrimEnd('\\') + "\"";

    private static int? CodigoAtual(string id)
    {
        try
        {
            // WQL string literals need backslashes and quotes escaped. Device IDs contain
            // backslashes, so "PCI\VEN" becomes "PCI\\VEN".
            var chave = id.Replace("\\", "\\\\").Replace("'", "\\'");
            using var s = new System.Management.ManagementObjectSearcher("SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID='" + chave + "'");
            // Returns the first match. The result is null when no device has this ID (for example,
            // after removal) or the query fails. A null error code counts as 0.
            foreach (System.Management.ManagementObject o in s.Get())
                using (o)
                    return Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
        }
        catch { }
        return null;
    }

    /// <summary>Confere durante alguns segundos se o aparelho voltou a funcionar
    /// (código 0), tolerando troca momentânea de estado no driver.</summary>
    private static bool Funcionando(string id, int tentativas = 5)
    {
        // Sleeps before each check so the device has time to settle. 5 tries is about 7.5 s; 8
        // tries is about 12 s.
        for (int i = 0; i < tentativas; i++)
        {
            Thread.Sleep(1500);
            if (CodigoAtual(id) == 0) return true;
        }
        return false;
    }

    /// <summary>Driver de terceiros (oemNN.inf), ou driver na loja sem .inf
    /// conhecido: só pode ser removido com uma cópia guardada.</summary>
    private static bool ExigeCopia(Reparo d)
        => d.Inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
           || (d.Inf.Length == 0 && d.TemDriver);

    /// <summary>Tenta consertar um aparelho que o Windows travou.</summary>
    ///
    /// - Código 22: desativado de propósito, não é mexido.
    /// - Fora o código 28, o aparelho é reiniciado primeiro.
    /// - Se não basta, o driver de terceiros é copiado com /export-driver, o
    ///   aparelho é removido e a varredura seguinte o reencontra pelo Plug and
    ///   Play. Se o erro continuar, o driver copiado é reinstalado.
    private static bool RepararDispositivo(Reparo d, ref bool precisaVarrer, out string? recado)
    {
        recado = null;
        // Returns false with no message, so the caller explains using the current code.
        if (d.Codigo == 22) return false; // desativado de propósito
        // Code 28 skips the restart and goes straight to removal and rescan.
        if (d.Codigo != 28)
        {
            Pnputil("/restart-device " + Aspas(d.Id), 60);
            if (Funcionando(d.Id)) return true;
        }

        var backup = ExportarDriver(d.Inf);
        // Removal is stopped only when a copy is required and none was made. Drivers that are not
        // oem*.inf go ahead without a copy.
        if (backup.Length == 0 && ExigeCopia(d))
        {
            recado = "o reparo foi interrompido antes de mexer no aparelho: não consegui guardar uma cópia do driver atual, e removê-lo sem cópia deixaria o aparelho sem driver nenhum. Baixe o driver no site do fabricante antes de tentar de novo.";
            return false;
        }
        Pnputil("/remove-device " + Aspas(d.Id), 60);
        Pnputil("/scan-devices", 120);
        if (Funcionando(d.Id, 8)) { ApagarBackup(backup); return true; }
        // Nem código de erro nem o nome na lista com erro: o aparelho não voltou
        // com problema.
        // It may not be back yet: the copy of the driver stays and the final scan is asked for.
        if (!CodigoAtual(d.Id).HasValue && !ExisteComProblema(d.Nome))
        {
            precisaVarrer = true;
            return true;
        }

        bool restaurado = false;
        if (RestaurarDriver(backup))
        {
            Pnputil("/scan-devices", 120);
            restaurado = Funcionando(d.Id, 8);
        }
        if (restaurado)
            ApagarBackup(backup);
        else if (backup.Length > 0)
            recado = Explicar(CodigoAtual(d.Id) ?? d.Codigo) +
                " A cópia do driver que estava instalado "
                + "ficou guardada em " + backup
                + " — dá para reinstalá-la pelo Gerenciador de Dispositivos.";
        // Asks Executar for one final device scan after all repairs.
        precisaVarrer = true;
        return false;
    }

    private static string PastaCopias
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTia", "drivers-backup");

    /// <summary>Copia o driver de um aparelho para a pasta local (pnputil
    /// /export-driver) antes de removê-lo. Só faz sentido com o nome do arquivo
    /// .inf (drivers de terceiros, oemNN.inf); devolve a pasta com a cópia ou
    /// vazio quando não foi possível.</summary>
    private static string ExportarDriver(string inf)
    {
        if (!inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) return "";
        // The second-resolution timestamp keeps repeated exports of the same .inf in separate
        // folders.
        var pasta = Path.Combine(PastaCopias, Path.GetFileNameWithoutExtension(inf) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        try
        {
            Directory.CreateDirectory(pasta);
            // Counts as a copy only if pnputil exits with 0 and at least one .inf landed in the
            // folder. Otherwise the partial folder is deleted.
            if (Pnputil("/export-driver " + Aspas(inf) + " " + Aspas(pasta), 120).codigo == 0
                && Directory.EnumerateFiles(pasta, "*.inf", SearchOption.AllDirectories).Any())
                return pasta;
        }
        catch { }
        ApagarBackup(pasta);
        return "";
    }

    private static bool RestaurarDriver(string pasta)
    {
        if (pasta.Length == 0) return false;
        try
        {
            // Stops at the first .inf that installs.
            foreach (var arq in Directory.EnumerateFiles(pasta, "*.inf", SearchOption.AllDirectories))
                if (Pnputil("/add-driver " + Aspas(arq) + " /install", 180).codigo == 0)
                    return true;
        }
        catch { }
        return false;
    }

    private static void ApagarBackup(string pasta)
    {
        if (pasta.Length == 0) return;
        try { Directory.Delete(pasta, true); }
        catch { }
    }

    /// <summary>true quando algum aparelho com esse nome ainda aparece com erro
    /// (código diferente de 0 e de 22).</summary>
    private static bool ExisteComProblema(string nome)
    {
        try
        {
            var chave = nome.Replace("\\", "\\\\").Replace("'", "\\'");
            // Matches by name, so any device sharing this name counts.
            using var s = new System.Management.ManagementObjectSearcher("SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Name='" + chave + "'");
            foreach (System.Management.ManagementObject o in s.Get())
                using (o)
                {
                    var c = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
                    if (c != 0 && c != 22) return true;
                }
        }
        catch { }
        return false;
    }

    public static string Explicar(int codigo) => codigo switch
    {
        0 => "funcionando",
        28 => "nenhum driver foi encontrado para ele no Windows Update nem no próprio Windows",
        43 => "o Windows parou o aparelho (código 43). Costuma ser driver errado ou corrompido: baixe o driver do site do fabricante da placa-mãe ou do aparelho. Se persistir, aí sim teste outra porta ou outro cabo",
        10 => "o dispositivo não consegue iniciar (código 10) mesmo com o driver reinstalado",
        _ => $"continua com erro (código {codigo}) depois de reiniciar e reinstalar",
    };

    // ------------------------------------------------------------------------
    // Progresso: arquivo lido pela interface enquanto isto roda
    // ------------------------------------------------------------------------

    private static void Progresso(string? arq, int pct, string fase)
    {
        if (string.IsNullOrEmpty(arq)) return;
        // Same "pct|fase" format that the timer reads back. Errors are ignored so progress
        // reporting never fails the run.
        try { File.WriteAllText(arq, $"{Math.Clamp(pct, 0, 100)}|{fase}", System.Text.Encoding.UTF8); }
        catch { }
    }
}
