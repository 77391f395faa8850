using System.IO;

namespace PriveLix;

/// <summary>
/// Diagnostics log in %LOCALAPPDATA%\PriveLix\privelix.log, beside the consent file and client id,
/// so the uninstall run removes it with the folder.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLix", "privelix.log");

    public static void Line(string message)
    {
        // Logging must never break the job that logs, so every failure is swallowed. The lock keeps
        // lines from the game-detection timer and the UI thread from interleaving.
        try
        {
            lock (Gate)
            {
                // The folder may not exist yet on first run, or again after an uninstall run.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
