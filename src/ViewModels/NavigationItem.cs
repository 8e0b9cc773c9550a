/*
 * Represents one sidebar entry. Its identity and layout values are fixed by whether it is a group
 * or a child. MainViewModel flips three change-notifying flags for selection, expansion and
 * visibility. Children start hidden and top-level entries start visible. ItemVisibility and
 * ExpandGlyph are derived from those flags, so their setters raise extra notifications.
 */
using System.Windows;

namespace RoomPilot.ViewModels;

public sealed class NavigationItem : ObservableObject
{
    private bool _isSelected;
    private bool _isExpanded;
    private bool _isVisible;

    public NavigationItem(string key, string title, string icon, bool isGroup = false, bool isChild = false, string? parentKey = null)
    {
        Key = key;
        Title = title;
        Icon = icon;
        IsGroup = isGroup;
        IsChild = isChild;
        ParentKey = parentKey;
        // Children stay hidden until SetGroupExpanded shows them.
        _isVisible = !isChild;
    }

    public string Key { get; }
    public string Title { get; }
    public string Icon { get; }
    public bool IsGroup { get; }
    public bool IsChild { get; }
    public string? ParentKey { get; }
    /// <summary>
    /// Children get smaller spacing and fonts and a 40-unit left indent, compared with 14 units for
    /// top-level entries.
    /// </summary>
    public Visibility ItemVisibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;
    public Thickness ButtonMargin => IsChild ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 6);
    public Thickness ButtonPadding => IsChild ? new Thickness(40, 9, 14, 9) : new Thickness(14, 12, 14, 12);
    public double IconFontSize => IsChild ? 13 : 15;
    public double TitleFontSize => IsChild ? 12.5 : 13;
    public string ExpandGlyph => IsGroup ? (IsExpanded ? "▾" : "▸") : string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // ExpandGlyph is announced only when SetProperty reports that the value actually
            // changed.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandGlyph));
            }
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // ItemVisibility is announced along with IsVisible, because the view binds the
            // collapsed state through it.
            if (SetProperty(ref _isVisible, value))
            {
                OnPropertyChanged(nameof(ItemVisibility));
            }
        }
    }
}
