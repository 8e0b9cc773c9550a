using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class InfoViewModel
{
    public string CompanyName => "ZalbeDex IT";
    public string ContactName => "Max Mustermann";
    public string WebsiteUrl => "https://ZalbeDex.example";
    public string VersionText => $"Version {ZalbeDexService.CurrentVersion}";
    /// <summary>
    /// The year is read on each access, so the text follows the current clock year.
    /// </summary>
    public string CopyrightText => $"Copyright (c) {DateTime.Now.Year} ZalbeDex IT. Alle Rechte vorbehalten.";
}
