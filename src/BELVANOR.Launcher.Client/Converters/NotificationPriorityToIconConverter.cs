/*
 * Picks an emoji for a notification priority, with one symbol for each named priority and the info
 * symbol as the fallback.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BELVANOR.Launcher.Core.State;

namespace BELVANOR.Launcher.Client.Converters;

public class NotificationPriorityToIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, a value that is not a priority and an unlisted enum value all get the same symbol
        // as Info, so the icon slot is never blank.
        if (value is not NotificationPriority priority)
            return "ℹ️";

        // Return Unicode emoji icons
        return priority switch
        {
            NotificationPriority.Info => "ℹ️",
            NotificationPriority.Success => "✅",
            NotificationPriority.Warning => "⚠️",
            NotificationPriority.Error => "❌",
            _ => "ℹ️"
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
