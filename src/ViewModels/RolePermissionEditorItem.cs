/*
 * One permission area with a bindable checkbox state; the key, name and description are fixed at
 * construction.
 */
namespace RoomPilot.ViewModels;

public sealed class RolePermissionEditorItem : ObservableObject
{
    private bool _isSelected;

    public RolePermissionEditorItem(string key, string name, string description, bool isSelected)
    {
        Key = key;
        Name = name;
        Description = description;
        // The value is assigned to the field, so construction raises no change event.
        _isSelected = isSelected;
    }

    public string Key { get; }
    public string Name { get; }
    public string Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
