/*
 * Chooses background brushes for status values and turns booleans into visibility for WPF
 * bindings. StatusBrushConverter first checks for a "Nav" parameter, which makes a boolean pick
 * one of two navigation brushes. Otherwise it switches on the bound value's enum type and member,
 * or on a plain boolean, and falls back to one neutral brush. BoolToVisibilityConverter gives
 * Visible for true and Collapsed otherwise, and an "Invert" parameter flips the result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using RoomPilot.Models;

namespace RoomPilot.Converters;

public sealed class StatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The comparison is case-sensitive and runs before the switch, so with "Nav" any value
        // other than boolean true, including null, gets the second brush.
        if (parameter?.ToString() == "Nav") return value is true ? Brush("#10B9B4") : new SolidColorBrush(Color.FromRgb(6, 22, 50));
        // Each case matches on enum type and member, so equal colours in different enums
        // (RoomStatus.Occupied, PaymentStatus.Paid) are separate cases. Null and unlisted members
        // reach the fallback.
        return value switch
        {
            RoomStatus.CleanAvailable => Brush("#E0F2FE"),
            RoomStatus.DirtyAvailable => Brush("#FEF3C7"),
            RoomStatus.Occupied => Brush("#DCFCE7"),
            RoomStatus.OccupiedDirty => Brush("#FEF3C7"),
            RoomStatus.OccupiedCleaning => Brush("#DBEAFE"),
            RoomStatus.Cleaning => Brush("#EDE9FE"),
            RoomStatus.Blocked => Brush("#E5E7EB"),
            RoomStatus.Defective => Brush("#FEE2E2"),
            BookingStatus.Reserved => Brush("#DBEAFE"),
            BookingStatus.CheckedIn => Brush("#DCFCE7"),
            BookingStatus.CheckedOut => Brush("#E5E7EB"),
            BookingStatus.Cancelled => Brush("#FEE2E2"),
            BookingStatus.NoShow => Brush("#FFEDD5"),
            PaymentStatus.Open => Brush("#FEE2E2"),
            PaymentStatus.PartiallyPaid => Brush("#FEF3C7"),
            PaymentStatus.Paid => Brush("#DCFCE7"),
            PaymentStatus.Overpaid => Brush("#E0F2FE"),
            PaymentStatus.RefundOpen => Brush("#FFEDD5"),
            RestaurantOrderStatus.New => Brush("#E0F2FE"),
            RestaurantOrderStatus.InPreparation => Brush("#DBEAFE"),
            RestaurantOrderStatus.Ready => Brush("#DCFCE7"),
            RestaurantOrderStatus.Delivered => Brush("#E5E7EB"),
            RestaurantOrderStatus.Cancelled => Brush("#FEE2E2"),
            bool active => active ? Brush("#DCFCE7") : Brush("#F3F4F6"),
            _ => Brush("#F3F4F6")
        };
    }

    /// <summary>
    /// Throws, so this converter suits only one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The match ignores case, and a non-string parameter never inverts.
        var invert = string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase);
        // Null or non-boolean values count as false, so without Invert they collapse.
        var visible = value is true;
        if (invert) visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Only Visible maps back to true. Hidden and Collapsed both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility.Visible;
}
