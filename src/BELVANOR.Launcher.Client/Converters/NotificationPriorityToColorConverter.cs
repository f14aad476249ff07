/*
 * Maps a notification priority to a background brush, giving each of the four named priorities its
 * own colour and everything else dark grey.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BELVANOR.Launcher.Core.State;

namespace BELVANOR.Launcher.Client.Converters;

public class NotificationPriorityToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or a value that is not a priority gets the same dark grey as an unlisted enum
        // value, so the background is never left unset.
        if (value is not NotificationPriority priority)
            return new SolidColorBrush(Color.FromRgb(45, 45, 48));

        // A new brush is built on every call rather than shared between bindings.
        return priority switch
        {
            NotificationPriority.Info => new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Blue
            NotificationPriority.Success => new SolidColorBrush(Color.FromRgb(76, 175, 80)), // Green
            NotificationPriority.Warning => new SolidColorBrush(Color.FromRgb(255, 193, 7)), // Orange/Yellow
            NotificationPriority.Error => new SolidColorBrush(Color.FromRgb(244, 67, 54)), // Red
            _ => new SolidColorBrush(Color.FromRgb(45, 45, 48))
        };
    }

    /// <summary>
    /// Converting back throws, so this converter only fits one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
