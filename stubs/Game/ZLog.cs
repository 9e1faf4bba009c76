// Stand-in for the game's ZLog and its string hash extension: log lines to the console, a hash stable across runs.
using System;

public static class ZLog
{
    public static void Log(object o) { Console.WriteLine(o); }
    public static void LogWarning(object o) { Console.WriteLine("Warning: " + o); }
}

public static class StringExtensionMethods
{
    // 32-bit FNV-1a over the UTF-16 code units.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            var h = 2166136261u;
            foreach (var c in s) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}
