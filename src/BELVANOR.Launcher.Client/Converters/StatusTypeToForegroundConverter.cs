using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.Converters;

public class StatusTypeToForegroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The fallback is white, while Info itself uses light grey on the dark background.
        if (value is not StatusType statusType)
            return new SolidColorBrush(Colors.White);

        return statusType switch
        {
            StatusType.Info => new SolidColorBrush(Colors.LightGray),
            StatusType.Warning => new SolidColorBrush(Color.FromRgb(33, 33, 33)),         // Black on amber
            StatusType.Error => new SolidColorBrush(Colors.White),                        // White on red
            StatusType.Success => new SolidColorBrush(Colors.White),                      // White on green
            _ => new SolidColorBrush(Colors.White)
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
