/*
 * Builds a SystemInfoModel for display by copying fields from HardwareService.ObterAsync, then
 * adds live memory figures from the Win32 GlobalMemoryStatusEx call and the uptime. Summary
 * strings such as SoSub, CpuSub, RamSub and GpuSub are built from the values set just before them,
 * so the order of steps matters. Any exception after the hardware query is swallowed, and the
 * partly filled model is returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using BelvaTia.Models;

namespace BelvaTia.Services;

public static class SystemInfoService
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    public static async Task<SystemInfoModel> GetSystemInfoAsync()
    {
        // This call is awaited outside the try, so a failure here reaches the caller instead of
        // producing a partial model.
        var hw = await HardwareService.ObterAsync();
        var model = new SystemInfoModel();

        try
        {
            // Sistema Operacional
            model.SO = hw.SoNome.Length > 0 ? hw.SoNome : "Desconhecido";
            model.SoVersao = hw.SoVersao;
            model.SoBuild = hw.SoBuild;
            model.SoSub = model.SoVersao + " (Build " + model.SoBuild + ")";
            model.NomePC = hw.NomePc;

            // CPU
            model.CPU = hw.CpuNome.Length > 0 ? hw.CpuNome : "Desconhecido";
            model.CpuCores = hw.CpuNucleos;
            model.CpuThreads = hw.CpuThreads;
            model.CpuSub = model.CpuCores + " Cores / " + model.CpuThreads + " Threads";

            // Placa-mae
            model.PlacaMaeFab = hw.PlacaFabricante;
            model.PlacaMae = hw.PlacaModelo.Length > 0 ? hw.PlacaModelo : "Desconhecida";

            // Memoria RAM
            int velocidadeMhz = 0;
            // Uses the first module with a positive speed, preferring VelocidadeMHz over
            // ConfiguradaMHz. For example, modules reporting 0/3200 and then 3600/3600 give 3200
            // MHz.
            foreach (var p in hw.Pentes)
            {
                velocidadeMhz = p.VelocidadeMHz > 0 ? p.VelocidadeMHz : p.ConfiguradaMHz;
                if (velocidadeMhz > 0) break;
            }

            // Converts bytes to gigabytes by dividing by 1024 three times: 17179869184 /
            // 1073741824 gives "16.0 GB".
            model.RamTotal = $"{hw.RamTotalBytes / (1024.0 * 1024 * 1024):F1} GB";
            model.RamFrequencia = velocidadeMhz > 0 ? $"{velocidadeMhz} MHz" : "N/A";
            model.RamTipo = hw.RamTipo;

            // dwLength must hold the struct size before the call, as the API requires.
            var memStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // If the call fails, RamUsada, RamLivre and RamSaude keep the model's defaults, and
            // RamSub is still built from them.
            if (GlobalMemoryStatusEx(ref memStatus))
            {
                var totalGb = memStatus.ullTotalPhys / (1024.0 * 1024 * 1024);
                var availGb = memStatus.ullAvailPhys / (1024.0 * 1024 * 1024);
                model.RamUsada = $"{(totalGb - availGb):F1} GB";
                model.RamLivre = $"{availGb:F1} GB";
                // dwMemoryLoad is the percentage of physical memory in use, and 80 or more is
                // labelled as high use.
                model.RamSaude = memStatus.dwMemoryLoad < 80 ? "Normal" : "Alto uso";
            }
            model.RamSub = model.RamTotal + " " + model.RamTipo + " @ " + model.RamFrequencia + " | Uso: " + model.RamUsada;

            // GPU (apenas a primaria)
            var gpu = hw.Gpus.Count > 0 ? hw.Gpus[0] : null;
            if (gpu != null)
            {
                model.GpuNome = gpu.Nome;
                model.GpuVram = gpu.Vram;
                model.GpuDriver = gpu.DriverVersion;
            }
            // GpuSub is built even when no GPU was found, using the model's default fields.
            model.GpuSub = model.GpuVram + " VRAM | Driver: " + model.GpuDriver;

            // Uptime
            model.Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
        catch { }

        return model;
    }

    /// <summary>
    /// The field order and types must match the native layout, because the struct is passed by
    /// reference to the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
