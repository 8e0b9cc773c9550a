/*
 * Pairs the guest being edited with all GuestType values, so the dialog can bind a type choice.
 */
using RoomPilot.Models;

namespace RoomPilot.Views;

public sealed class GuestEditorDialogModel
{
    public GuestEditorDialogModel(Guest guest)
    {
        Guest = guest;
    }

    public Guest Guest { get; }

    public GuestType[] GuestTypes { get; } = Enum.GetValues<GuestType>();
}
