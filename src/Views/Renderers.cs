using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Quaverex.App.Views;

/// <summary>
/// Small value converters the markup binds through.
///
/// They are deliberately dumb — pure functions of <c>(value, parameter)</c>, no
/// state, no service lookups — so they can never throw mid-render and they stay
/// trivially unit-testable.
/// </summary>
public sealed class BoolToVisibility : IValueConverter
{
    /// <summary>Invert the result (used to hide a control).</summary>
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a bool, including null, counts as false, so a binding that has not
        // resolved yet hides the control.
        var on = value is bool b && b;
        if (Invert) on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Visible when the bound string has content, so an empty log isn't shown.</summary>
public sealed class HasTextToVisibility : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value counts as content whenever it is not null; an empty string counts as
        // none.
        var has = value is string s ? s.Length > 0 : value is not null;
        if (Invert) has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>The favorite star: a filled star when on, an outline when off.</summary>
public sealed class FavGlyph : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? "\uF4CE" : "\uF4D2";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Picks a volume glyph that mirrors the level, and the muted glyph when
/// muted or at zero. Values: the level, then the muted flag.
/// </summary>
public sealed class VolumeGlyph : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The values are read by position and each one is checked for length and type, so a short
        // or unresolved binding shows the muted glyph instead of throwing.
        var muted = values.Length > 1 && values[1] is bool b && b;
        var level = values.Length > 0 && values[0] is double d ? d : 0;
        if (muted || level <= 0)    return "\uF581";
        // The level is assumed to be on a 0 to 100 scale: 20 gets the low glyph, 50 the middle
        // one, and 80 or above the full one.
        if (level < 35)             return "\uF57F";
        if (level < 80)             return "\uF580";
        return "\uF57E";
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
