using System.Windows.Controls;
using RoomPilot.Models;
using RoomPilot.ViewModels;

namespace RoomPilot.Views;

public partial class HousekeepingView : UserControl
{
    public HousekeepingView() { InitializeComponent(); }

    // SelectedItems of a DataGrid cannot be bound, so the multi-selection is handed over here.
    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is HousekeepingViewModel viewModel) viewModel.SetSelectedItems(ItemsGrid.SelectedItems.OfType<HousekeepingItem>());
    }
}
