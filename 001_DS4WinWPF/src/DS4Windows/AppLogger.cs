namespace DS4Windows;

/// <summary>
/// Messages for the main window's log, each also appended to appdatapath/Logs/nexus.log.
/// </summary>
internal static class AppLogger
{
    /// <summary>Raised with each message and whether it is a warning.</summary>
    public static event Action<string, bool> GuiLog;

    /// <summary>
    /// A temporary message is only shown; it is not written to the log file.
    /// </summary>
    internal static void LogToGui(string message, bool warning, bool temporary = false)
    {
        GuiLog?.Invoke(message, warning);
        if (temporary) return;
        try
        {
            var folder = Path.Combine(Global.appdatapath, "Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "nexus.log"), $"{DateTimeOffset.Now:O} {(warning ? "WARNING" : "INFO")} {message}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The message was shown; a log file that cannot be written must not fail the caller.
        }
    }
}
