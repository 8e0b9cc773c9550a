using System.Globalization;
using System.Windows.Data;
using RoomPilot.Models;

namespace RoomPilot.Converters;

/// <summary>
/// Shows an enum value by its German text, so choice lists don't show the stored English names.
/// </summary>
public sealed class DisplayNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Enum enumValue ? DisplayNames.For(enumValue) : value?.ToString() ?? string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
