/*
 * Guest master record as loaded and saved, with a display name and a German type text derived from
 * the stored fields.
 */
namespace RoomPilot.Models;

public sealed class Guest
{
    public int Id { get; set; }
    public GuestType GuestType { get; set; } = GuestType.Private;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public DateTime? BirthDate { get; set; }
    public string Nationality { get; set; } = string.Empty;
    public string IdNumber { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The two names are joined with a space and trimmed. A guest with only one name gets no stray
    /// space, and a guest with neither gets an empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string TypeText => DisplayNames.For(GuestType);
}
