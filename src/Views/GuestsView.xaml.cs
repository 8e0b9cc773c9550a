/*
 * Code-behind for the guests view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RoomPilot.Views;

public partial class GuestsView : UserControl
{
    public GuestsView()
    {
        InitializeComponent();
    }
}
