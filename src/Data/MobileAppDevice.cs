namespace RoomPilot.Data;

/// <summary>
/// A phone or PC paired with the web server; its token is stored only as a hash.
/// </summary>
public sealed class MobileAppDevice
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
}
