// Stand-in for the hidden texts: the build that produced these files hid every text behind these
// methods, and this stand-in returns a placeholder instead, its own name, a space and the key.
using System.Globalization;

internal static class Module
{
    internal static T af<T>(int key)
    {
        return Placeholder<T>("af", key);
    }

    internal static T ag<T>(int key)
    {
        return Placeholder<T>("ag", key);
    }

    internal static T ah<T>(int key)
    {
        return Placeholder<T>("ah", key);
    }

    internal static T ai<T>(int key)
    {
        return Placeholder<T>("ai", key);
    }

    internal static T aj<T>(int key)
    {
        return Placeholder<T>("aj", key);
    }

    private static T Placeholder<T>(string name, int key)
    {
        return (T)(object)(name + " " + key.ToString(CultureInfo.InvariantCulture));
    }
}
