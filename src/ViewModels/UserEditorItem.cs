/*
 * Bindable editing copy of a user account. FromAccount copies an account in, the screen edits the
 * properties, and ToAccount copies them back into a new UserAccount. RoleSummary and StatusSummary
 * are display texts derived from RoleName and IsActive.
 */
using RoomPilot.Models;

namespace RoomPilot.ViewModels;

public sealed class UserEditorItem : ObservableObject
{
    private string _username = string.Empty;
    private string _displayName = string.Empty;
    private int _roleId;
    private string _roleName = string.Empty;
    private bool _isActive = true;

    public int Id { get; set; }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    /// <summary>
    /// Changing RoleId does not update RoleName or RoleSummary, so the two must be set together to
    /// stay consistent.
    /// </summary>
    public int RoleId
    {
        get => _roleId;
        set => SetProperty(ref _roleId, value);
    }

    public string RoleName
    {
        get => _roleName;
        set
        {
            // The result of SetProperty gates the extra notification, so RoleSummary is read again
            // only when the name really changed.
            if (SetProperty(ref _roleName, value))
            {
                OnPropertyChanged(nameof(RoleSummary));
            }
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(StatusSummary));
            }
        }
    }

    /// <summary>
    /// A null, empty or whitespace role name shows "Keine Rolle".
    /// </summary>
    public string RoleSummary => string.IsNullOrWhiteSpace(RoleName) ? "Keine Rolle" : RoleName;
    public string StatusSummary => IsActive ? "Aktiv" : "Inaktiv";

    public static UserEditorItem FromAccount(UserAccount account)
    {
        // The initializer goes through the setters, which raise change events, but nothing can be
        // subscribed yet.
        return new UserEditorItem
        {
            Id = account.Id,
            Username = account.Username,
            DisplayName = account.DisplayName,
            RoleId = account.RoleId,
            RoleName = account.RoleName,
            IsActive = account.IsActive
        };
    }

    public UserAccount ToAccount()
    {
        return new UserAccount
        {
            Id = Id,
            Username = Username,
            DisplayName = DisplayName,
            RoleId = RoleId,
            RoleName = RoleName,
            IsActive = IsActive
        };
    }
}
