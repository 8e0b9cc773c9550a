/*
 * Sends the frame's inner width, which is its width minus horizontal padding, to the
 * BookingCalendarViewModel on load, on DataContext change and on resize.
 */
using System.Windows.Controls;
using RoomPilot.ViewModels;

namespace RoomPilot.Views;

public partial class BookingCalendarView : UserControl
{
    public BookingCalendarView()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateCalendarViewportWidth();
        DataContextChanged += (_, _) => UpdateCalendarViewportWidth();
        CalendarFrame.SizeChanged += (_, _) => UpdateCalendarViewportWidth();
    }

    private void UpdateCalendarViewportWidth()
    {
        // Before layout ActualWidth is 0, so nothing is sent; for example, a width of 820 with
        // padding 10 on each side sends 800.
        if (DataContext is not BookingCalendarViewModel viewModel || CalendarFrame.ActualWidth <= 0)
        {
            return;
        }

        viewModel.SetCalendarViewportWidth(CalendarFrame.ActualWidth - CalendarFrame.Padding.Left - CalendarFrame.Padding.Right);
    }
}
