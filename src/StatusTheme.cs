/*
 * Holds a fixed palette of RGB colours for showing test results, with two ways to pick one. It
 * maps a TestStatus value directly, or matches the leading text of a report line against a fixed
 * set of prefixes.
 */
using System;
using System.Drawing;

internal static class StatusTheme
{
    public static readonly Color PassColor = Color.FromArgb(27, 122, 52);

    public static readonly Color WarnColor = Color.FromArgb(179, 92, 0);

    public static readonly Color FailColor = Color.FromArgb(198, 40, 40);

    public static readonly Color InfoColor = Color.FromArgb(38, 38, 38);

    public static readonly Color MutedColor = Color.FromArgb(95, 99, 104);

    public static readonly Color AccentColor = Color.FromArgb(31, 58, 95);

    public static readonly Color BorderColor = Color.FromArgb(176, 176, 176);

    public static Color GetStatusColor(TestStatus status)
    {
        // NotTested shares the warning colour with Warn. Any value not named here falls back to
        // the info colour.
        return status switch
        {
            TestStatus.Pass => PassColor,
            TestStatus.Warn or TestStatus.NotTested => WarnColor,
            TestStatus.Fail => FailColor,
            _ => InfoColor,
        };
    }

    /// <summary>
    /// Leading whitespace is trimmed first, since TrimStart with an empty array trims white space.
    /// The prefixes are then tested in order with case-sensitive ordinal matching, and the first
    /// match wins. Two different prefixes map to the warning colour. Null means no prefix matched,
    /// so the caller keeps its default colour.
    /// </summary>
    public static Color? ParseStatusColor(string line)
    {
        string text = TrimLeading(line, new char[0]);
        if (StartsWithText(text, Module.ag<string>(756731742), StringComparison.Ordinal))
        {
            return PassColor;
        }
        if (StartsWithText(text, Module.ag<string>(236933368), StringComparison.Ordinal))
        {
            return WarnColor;
        }
        if (StartsWithText(text, Module.aj<string>(-1491891633), StringComparison.Ordinal))
        {
            return WarnColor;
        }
        if (StartsWithText(text, Module.ag<string>(-91255971), StringComparison.Ordinal))
        {
            return FailColor;
        }
        if (StartsWithText(text, Module.af<string>(-1539523769), StringComparison.Ordinal))
        {
            return InfoColor;
        }
        return null;
    }

    internal static string TrimLeading(string text, char[] trimChars)
    {
        return text.TrimStart(trimChars);
    }

    internal static bool StartsWithText(string text, string value, StringComparison comparison)
    {
        return text.StartsWith(value, comparison);
    }
}
