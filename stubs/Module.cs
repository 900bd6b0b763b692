// Stand-in for the hidden texts: the build that produced these files hid every text behind these
// methods, and this stand-in returns a placeholder instead, its own name, a space and the key.
using System.Globalization;

internal static class Module
{
    internal static T af<T>(int key)
    {
        return (T)(object)("af " + key.ToString(CultureInfo.InvariantCulture));
    }

    internal static T ag<T>(int key)
    {
        return (T)(object)("ag " + key.ToString(CultureInfo.InvariantCulture));
    }

    internal static T ah<T>(int key)
    {
        return (T)(object)("ah " + key.ToString(CultureInfo.InvariantCulture));
    }

    internal static T ai<T>(int key)
    {
        return (T)(object)("ai " + key.ToString(CultureInfo.InvariantCulture));
    }

    internal static T aj<T>(int key)
    {
        return (T)(object)("aj " + key.ToString(CultureInfo.InvariantCulture));
    }
}
