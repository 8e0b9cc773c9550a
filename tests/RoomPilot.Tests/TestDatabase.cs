using RoomPilot.Services;

namespace RoomPilot.Tests;

/// <summary>
/// A fresh database file in its own temp folder per test class; AppPaths writes under the same
/// folder, because XDG_CONFIG_HOME points there.
/// </summary>
public sealed class TestDatabase
{
    public TestDatabase()
    {
        Folder = Path.Combine(Path.GetTempPath(), "roompilot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "roompilot-tests", "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Service = new HotelDataService(Path.Combine(Folder, "roompilot.db"));
        Service.InitializeAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; }

    public HotelDataService Service { get; }
}
