// Stand-in for the maker's licence service (ZalbeDex), which can't be had here: it refuses every key.
namespace RoomPilot.Services;

public static class ZalbeDexService
{
    public const string CurrentVersion = "1.0.0";

    public static Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey) =>
        Task.FromResult(new LicenseActivationResult(false,
            "Der Lizenzserver ist nicht erreichbar. Die Lizenz konnte nicht aktiviert werden.", string.Empty));
}

public sealed record LicenseActivationResult(bool Success, string Message, string LicenseName);
