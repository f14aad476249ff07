using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.Converters;

public class StatusTypeToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or a non-status value gets the dark background, the same as Info, so an unset
        // status shows no colour band.
        if (value is not StatusType statusType)
            return new SolidColorBrush(Color.FromRgb(45, 45, 48)); // Dark background

        // The colours for Warning, Error and Success match the priority colour converter, so
        // status and notification levels look alike.
        return statusType switch
        {
            StatusType.Info => new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            StatusType.Warning => new SolidColorBrush(Color.FromRgb(255, 193, 7)),        // Amber/Orange
            StatusType.Error => new SolidColorBrush(Color.FromRgb(244, 67, 54)),          // Red
            StatusType.Success => new SolidColorBrush(Color.FromRgb(76, 175, 80)),        // Green
            _ => new SolidColorBrush(Color.FromRgb(45, 45, 48))
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
