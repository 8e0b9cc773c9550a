namespace RoomPilot.ViewModels;

/// <summary>
/// A page whose data the shell loads after showing it.
/// </summary>
public interface ILoadableViewModel
{
    Task LoadAsync();
}

/// <summary>
/// A page that gets to finish its work (save, unsubscribe) before the shell replaces it.
/// </summary>
public interface IBeforeNavigationViewModel
{
    Task BeforeNavigationAsync();
}
