/*
 * User, role and permission records; a user's rights are the permission keys in its list, which
 * HasPermission checks.
 */
namespace RoomPilot.Models;

public sealed record PermissionArea(string Key, string Name, string Description);

public sealed record LanguageOption(string Code, string Name);

public sealed class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public List<string> Permissions { get; } = [];

    /// <summary>
    /// Returns true when an entry matches the key, ignoring case, or when the list holds the
    /// catalog's all-access key. An empty list grants nothing.
    /// </summary>
    public bool HasPermission(string key) =>
        Permissions.Any(permission => string.Equals(permission, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(permission, PermissionCatalog.AllAccessKey, StringComparison.OrdinalIgnoreCase));
}

public sealed class RoleDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsSystem { get; set; }
    public List<string> Permissions { get; set; } = [];
}
