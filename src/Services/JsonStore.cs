using System;
using System.IO;
using System.Text.Json;

namespace Branetor.Services;

// Small JSON files in the data folder. A missing or unreadable file reads as null,
// and a failed save is logged rather than thrown.
internal static class JsonStore
{
    public static T? Load<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;

            // A file that contains just "null" also comes back as null. Callers treat that the
            // same as a missing file.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't read " + Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    public static void Save<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes over the file directly. A failure partway through can leave a file that later
            // loads as null.
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't save " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }
}
