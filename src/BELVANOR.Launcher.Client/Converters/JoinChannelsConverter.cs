/*
 * Turns an array of update channels into one comma-separated label for display, and never writes
 * anything back to the source.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using BELVANOR.Contracts;

namespace BELVANOR.Launcher.Client.Converters;

public class JoinChannelsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is UpdateChannel[] channels)
        {
            // Each channel is shown through its ToString, so two channels A and B become "A, B".
            return string.Join(", ", channels.Select(c => c.ToString()));
        }
        // Null or any value that is not an UpdateChannel array shows as "Public", while an empty
        // array gives an empty string instead.
        return "Public";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
