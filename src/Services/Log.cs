using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// A single plain-text log in the data folder.
///
/// Best effort: a logging failure never becomes an app failure.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath =>
        Path.Combine(AppSettings.DataFolder, "Logs", "branetor.log");

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception ex) =>
        Write("ERROR", $"{message}{Environment.NewLine}{ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps lines from concurrent threads from interleaving and the size check
            // from racing the delete.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Keep the file from growing without bound.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
