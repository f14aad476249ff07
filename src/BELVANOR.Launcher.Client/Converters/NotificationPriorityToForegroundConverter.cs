/*
 * Supplies the text brush for notification messages, so the text stands out against the coloured
 * backgrounds chosen by the background converter.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BELVANOR.Launcher.Core.State;

namespace BELVANOR.Launcher.Client.Converters;

public class NotificationPriorityToForegroundConverter : IValueConverter
{
    /// <summary>
    /// The value is ignored, so null and unknown input get the same white, and each call builds a
    /// new brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // All priorities use white text for our custom colored backgrounds
        return new SolidColorBrush(Colors.White);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
