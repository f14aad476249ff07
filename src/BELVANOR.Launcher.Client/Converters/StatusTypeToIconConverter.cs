using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.Converters;

public class StatusTypeToIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and unlisted values get the info icon, the same as Info, so the icon slot is
        // never blank.
        if (value is not StatusType statusType)
            return "ℹ️";

        // Return Unicode emoji icons
        return statusType switch
        {
            StatusType.Info => "ℹ️",
            StatusType.Warning => "⚠️",      // Warning sign
            StatusType.Error => "❌",        // X mark
            StatusType.Success => "✅",      // Check mark
            _ => "ℹ️"
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
