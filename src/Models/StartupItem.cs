namespace BelvaTia.Models;

/// <summary>
/// Um programa que abre junto com o Windows. Local é o rótulo da origem que o StartupService
/// grava ("HKCU\\Run", "HKLM\\Run" ou "StartupFolder").
/// </summary>
public class StartupItem
{
    public string Nome { get; set; } = "";
    public string Caminho { get; set; } = "";
    public string Local { get; set; } = "";
    public string Editor { get; set; } = "";
    public bool Habilitado { get; set; }
}
