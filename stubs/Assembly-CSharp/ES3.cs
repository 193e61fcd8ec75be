// Stands in for the host game (Assembly-CSharp): the save-file API the game ships with (ES3), keeping keys per file in memory.
using System.Collections.Generic;

/// <summary>
/// Keys live only in static memory for the life of the process, unlike ES3, which saves them to
/// files on disk.
/// </summary>
public static class ES3
{
    private static readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>();

    public static void Save<T>(string key, T value, string filePath)
    {
        if (!Files.TryGetValue(filePath, out Dictionary<string, object> file))
        {
            file = new Dictionary<string, object>();
            Files.Add(filePath, file);
        }
        file[key] = value;
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Files.TryGetValue(filePath, out Dictionary<string, object> file) && file.TryGetValue(key, out object value) && value is T typed
            ? typed
            : defaultValue;
    }

    public static bool KeyExists(string key, string filePath)
    {
        return Files.TryGetValue(filePath, out Dictionary<string, object> file) && file.ContainsKey(key);
    }

    public static void DeleteKey(string key, string filePath)
    {
        if (Files.TryGetValue(filePath, out Dictionary<string, object> file)) file.Remove(key);
    }
}
