using System.Management;
using Microsoft.Win32;

namespace BelvaTia.Services;

/// <summary>Proteção do Sistema (Restauração do Sistema do Windows) da unidade do Windows: estado, ativação e pontos de restauração.</summary>
public static class RestauracaoService
{
    const string ChaveSr = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    static string Unidade => Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";

    public class Estado
    {
        public bool Ligada { get; set; }
        /// <summary>Desligada, ou ligada mas com o limite padrão do Windows de um ponto a cada 24 horas.</summary>
        public bool PrecisaAjuste { get; set; }
        public string Resumo { get; set; } = "";
    }

    /// <summary>Lê o estado (sem administrador). RPSessionInterval = 1 quando a proteção está ligada.</summary>
    public static Estado Ler()
    {
        using var k = Registry.LocalMachine.OpenSubKey(ChaveSr);
        bool ligada = Convert.ToInt32(k?.GetValue("RPSessionInterval") ?? 0) == 1;
        // Sem o valor, o Windows usa 1440 minutos: no máximo um ponto por dia.
        bool cadaVez = Convert.ToInt32(k?.GetValue("SystemRestorePointCreationFrequency") ?? 1440) == 0;
        var u = Unidade.TrimEnd('\\');
        return new Estado
        {
            Ligada = ligada,
            PrecisaAjuste = !ligada || !cadaVez,
            Resumo = !ligada ? $"A Proteção do Sistema está desligada no disco {u}: nenhum ponto de restauração é criado antes das otimizações."
                   : cadaVez ? $"A Proteção do Sistema está ligada no disco {u}: cada otimização cria um ponto de restauração."
                   : $"A Proteção do Sistema está ligada no disco {u}, mas o Windows só cria um ponto de restauração a cada 24 horas.",
        };
    }

    /// <summary>
    /// Lado elevado: cria um ponto de restauração pelo WMI (root\default SystemRestore). "" = criado; senão o erro.
    /// </summary>
    public static string Criar(string descricao)
    {
        try
        {
            using var cls = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var @params = cls.GetMethodParameters("CreateRestorePoint");
            @params["Description"] = descricao;
            @params["RestorePointType"] = 12;   // MODIFY_SETTINGS
            @params["EventType"] = 100;         // BEGIN_SYSTEM_CHANGE
            using var r = cls.InvokeMethod("CreateRestorePoint", @params, null);
            // A missing result is read as 1, so only an explicit 0 counts as created.
            var rc = Convert.ToUInt32(r?["ReturnValue"] ?? 1u);
            return rc == 0 ? "" : $"O Windows não criou o ponto de restauração (código {rc}). Confira se a Proteção do Sistema está ligada.";
        }
        catch (Exception ex) { return "Não foi possível criar o ponto de restauração: " + ex.Message; }
    }

    /// <summary>Lado elevado: liga a proteção na unidade do Windows e tira o limite de um ponto por dia. "" = feito; senão o erro.</summary>
    public static string AtivarProtecao()
    {
        try
        {
            using var cls = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var @params = cls.GetMethodParameters("Enable");
            @params["Drive"] = Unidade;
            using var r = cls.InvokeMethod("Enable", @params, null);
            var rc = Convert.ToUInt32(r?["ReturnValue"] ?? 1u);
            if (rc != 0) return $"O Windows não ligou a Proteção do Sistema no disco {Unidade.TrimEnd('\\')} (código {rc}).";
            using var k = Registry.LocalMachine.CreateSubKey(ChaveSr);
            k.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
            return "";
        }
        catch (Exception ex) { return "Não foi possível ligar a Proteção do Sistema: " + ex.Message; }
    }

    /// <summary>Pede ao lado elevado (UAC) para ligar a proteção. "" = feito; senão o erro.</summary>
    public static async Task<string> AtivarProtecaoAsync()
    {
        var r = await ElevacaoService.ExecutarAsync("restauracao-ativar", new { });
        return r.Ok ? r.Dados?.ToString() ?? "" : r.Erro ?? "Não foi possível ligar a Proteção do Sistema.";
    }
}
