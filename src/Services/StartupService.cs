/*
 * Collects Windows startup entries from the per-user and machine Run registry keys and the user's
 * Startup folder, and turns them on or off through the matching StartupApproved keys.
 * GetStartupItems fills one list in a fixed order: HKCU Run, then HKLM Run, then the folder files.
 * Each reader builds a map from the StartupApproved values, where a first byte of 0x02 counts as
 * enabled. An entry with no approved value counts as enabled. SetStartupEnabled writes the same
 * binary format back and picks the hive and key from the item's Local label, so those labels must
 * stay in step with the readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using BelvaTia.Models;

namespace BelvaTia.Services;

public static class StartupService
{
    /// <summary>
    /// The HKCU and HKLM paths are the same text, so the hive that is opened decides which key is
    /// read.
    /// </summary>
    private const string RunKeyHKCU = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RunKeyHKLM = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ApprovedKeyHKCU = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
    private const string ApprovedKeyHKLM = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
    private const string ApprovedStartupFolder = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder";

    /// <summary>
    /// Each source swallows its own read errors, so a missing or unreadable source adds no items
    /// and the call does not fail.
    /// </summary>
    public static List<StartupItem> GetStartupItems()
    {
        var items = new List<StartupItem>();

        ReadRegistryRunKey(Registry.CurrentUser, RunKeyHKCU, ApprovedKeyHKCU, "HKCU\\Run", items);
        ReadRegistryRunKey(Registry.LocalMachine, RunKeyHKLM, ApprovedKeyHKLM, "HKLM\\Run", items);
        ReadStartupFolder(items);

        return items;
    }

    public static void SetStartupEnabled(StartupItem item, bool enabled)
    {
        string? approvedPath = null;
        RegistryKey? hive = null;

        // Local must be one of the three labels the readers assign; any other value falls through
        // to the early return and nothing is written.
        if (item.Local == "HKCU\\Run")
        {
            hive = Registry.CurrentUser;
            approvedPath = ApprovedKeyHKCU;
        }
        else if (item.Local == "HKLM\\Run")
        {
            hive = Registry.LocalMachine;
            approvedPath = ApprovedKeyHKLM;
        }
        else if (item.Local == "StartupFolder")
        {
            hive = Registry.CurrentUser;
            approvedPath = ApprovedStartupFolder;
        }

        if (hive == null || approvedPath == null) return;

        // The key is opened writable, and nothing here catches errors from opening or writing it,
        // so they reach the caller. If the key does not exist it is not created, and the item
        // stays unchanged.
        using var approvedKey = hive.OpenSubKey(approvedPath, true);
        if (approvedKey == null) return;

        // Folder items are keyed by file name with extension, as ReadStartupFolder looks them up.
        var nomeValor = item.Local == "StartupFolder" ? Path.GetFileName(item.Caminho) : item.Nome;
        if (enabled)
        {
            // Only the first byte is set, and the readers look only at byte 0: 0x02 reads back as
            // enabled, while 0x03, like any other value, reads back as disabled.
            var binary = new byte[12];
            binary[0] = 0x02;
            approvedKey.SetValue(nomeValor, binary, RegistryValueKind.Binary);
        }
        else
        {
            var binary = new byte[12];
            binary[0] = 0x03;
            approvedKey.SetValue(nomeValor, binary, RegistryValueKind.Binary);
        }

        // Habilitado is updated only after the write succeeds, so the item in memory matches the
        // registry.
        item.Habilitado = enabled;
    }

    private static void ReadRegistryRunKey(RegistryKey hive, string runPath, string approvedPath, string localLabel, List<StartupItem> items)
    {
        try
        {
            using var runKey = hive.OpenSubKey(runPath);
            if (runKey == null) return;

            // The map is case-insensitive, to match the registry's own case-insensitive value
            // names when Run names are looked up.
            var approvedMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var approvedKey = hive.OpenSubKey(approvedPath);
                if (approvedKey != null)
                {
                    foreach (var valueName in approvedKey.GetValueNames())
                    {
                        var raw = approvedKey.GetValue(valueName) as byte[];
                        // A non-binary value gives null from the as cast and is skipped, so that
                        // entry keeps the enabled default.
                        if (raw != null && raw.Length >= 1)
                        {
                            approvedMap[valueName] = raw[0] == 0x02;
                        }
                    }
                }
            }
            catch { }

            foreach (var valueName in runKey.GetValueNames())
            {
                // Non-string values are turned into text with ToString, and a null value becomes
                // an empty path.
                var value = runKey.GetValue(valueName)?.ToString() ?? "";
                bool enabled = true;
                if (approvedMap.TryGetValue(valueName, out bool approved)) enabled = approved;

                var editor = ExtractPublisher(value);
                items.Add(new StartupItem
                {
                    Nome = valueName,
                    Caminho = value,
                    Local = localLabel,
                    Habilitado = enabled,
                    Editor = editor
                });
            }
        }
        catch (Exception) { }
    }

    private static void ReadStartupFolder(List<StartupItem> items)
    {
        try
        {
            var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Only the current user's Startup folder is scanned, and GetFiles lists only its
            // top-level files.
            if (!System.IO.Directory.Exists(startupFolder)) return;

            var approvedMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var approvedKey = Registry.CurrentUser.OpenSubKey(ApprovedStartupFolder);
                if (approvedKey != null)
                {
                    foreach (var valueName in approvedKey.GetValueNames())
                    {
                        var raw = approvedKey.GetValue(valueName) as byte[];
                        if (raw != null && raw.Length >= 1)
                        {
                            approvedMap[valueName] = raw[0] == 0x02;
                        }
                    }
                }
            }
            catch { }

            foreach (var file in System.IO.Directory.GetFiles(startupFolder))
            {
                var fileName = Path.GetFileName(file);
                bool enabled = true;
                // The lookup uses the full file name with its extension, such as "Tool.lnk", while
                // Nome drops the extension and becomes "Tool".
                if (approvedMap.TryGetValue(fileName, out bool approved)) enabled = approved;

                items.Add(new StartupItem
                {
                    Nome = Path.GetFileNameWithoutExtension(file),
                    Caminho = file,
                    Local = "StartupFolder",
                    Habilitado = enabled,
                    Editor = ""
                });
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Finds the executable in a command line and returns the CompanyName from its version info. It
    /// returns an empty string when no file is found or anything fails.
    /// </summary>
    private static string ExtractPublisher(string path)
    {
        try
        {
            // Trim removes only leading and trailing quotes. For "C:\App\a.exe" -min, the leading
            // quote is removed, ".exe" is found, and the cut keeps C:\App\a.exe, dropping the
            // closing quote and the arguments.
            var cleanPath = path.Trim('"');
            var exeEnd = cleanPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // When there is no ".exe", or it sits at position 0, the whole trimmed string is tried
            // as a path.
            if (exeEnd > 0)
            {
                cleanPath = cleanPath.Substring(0, exeEnd + 4);
            }

            if (File.Exists(cleanPath))
            {
                var info = FileVersionInfo.GetVersionInfo(cleanPath);
                return info.CompanyName ?? "";
            }
        }
        catch { }
        return "";
    }
}
