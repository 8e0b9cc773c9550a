/*
 * Editable copy of a role for a permissions screen. FromDefinition or CreateDraft builds one
 * checkbox item per permission area, the user toggles them, and ToDefinition turns the ticked
 * items back into a role definition.
 */
using RoomPilot.Models;

namespace RoomPilot.ViewModels;

public sealed class RoleEditorItem : ObservableObject
{
    private string _name = string.Empty;

    public int Id { get; set; }
    public bool IsSystem { get; set; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<RolePermissionEditorItem> Permissions { get; } = new();

    public static RoleEditorItem FromDefinition(RoleDefinition role, IEnumerable<PermissionArea> areas)
    {
        RoleEditorItem item = new()
        {
            Id = role.Id,
            Name = role.Name,
            IsSystem = role.IsSystem
        };

        // Matching ignores case, and duplicate keys collapse into one. Stored keys that match no
        // area get no item, so ToDefinition leaves them out.
        HashSet<string> selected = role.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (PermissionArea area in areas)
        {
            item.Permissions.Add(new RolePermissionEditorItem(
                area.Key,
                area.Name,
                area.Description,
                selected.Contains(area.Key)));
        }

        return item;
    }

    public static RoleEditorItem CreateDraft(string name, IEnumerable<PermissionArea> areas)
    {
        // A draft keeps Id 0 and IsSystem false, and it starts with no area selected.
        RoleEditorItem item = new()
        {
            Name = name
        };

        foreach (PermissionArea area in areas)
        {
            item.Permissions.Add(new RolePermissionEditorItem(area.Key, area.Name, area.Description, false));
        }

        return item;
    }

    public RoleDefinition ToDefinition()
    {
        // Keys come out in the order of the areas passed in, not in the role's stored order.
        return new RoleDefinition
        {
            Id = Id,
            Name = Name,
            IsSystem = IsSystem,
            Permissions = Permissions.Where(permission => permission.IsSelected).Select(permission => permission.Key).ToList()
        };
    }
}
