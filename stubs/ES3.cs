// Stand-in for Easy Save 3, the game's save library: a small key-value store, one file per save name
// in the working folder, values kept as invariant text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public static class ES3
{
    static string PathOf(string filePath) => filePath + ".es3";

    static Dictionary<string, string> Read(string filePath) =>
        File.Exists(PathOf(filePath))
            ? File.ReadAllLines(PathOf(filePath)).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
            : new Dictionary<string, string>();

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        var all = Read(filePath);
        all[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllLines(PathOf(filePath), all.Select(p => p.Key + "=" + p.Value));
    }
}
