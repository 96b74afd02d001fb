using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Bravibex.App.Converters;

/// <summary>A resource key (a brush or an icon's geometry) → the application's resource of that key, or null.</summary>
public sealed class ResourceLookupConverter : IValueConverter
{
    public static readonly ResourceLookupConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key && Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var resource)
            ? resource
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A fraction (first value) times a length (second value): a bar's width or height within its track.</summary>
public sealed class FractionWidthConverter : IMultiValueConverter
{
    public static readonly FractionWidthConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count >= 2 && values[0] is double fraction && values[1] is double length
            ? Math.Max(0, Math.Min(1, fraction) * length)
            : 0d;
}

/// <summary>True when the value is the string given as the parameter: marks the chosen range button.</summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public static readonly StringEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value as string, parameter as string, StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
