using System.Diagnostics;
using System.Globalization;
using System.Text;
using App.Taskbar;

namespace EasyBluetooth.Services;

/// <summary>
/// A category reaches the log as its name through the default branch of Format.
/// </summary>
public enum LogCategory
{
    General,
    Lifecycle,
}

/// <summary>
/// The program's log: each call appends one timestamped line (level, category or caller, source
/// file and line, message and exception) to the log file in the app-data logs folder.
/// The extra arguments follow the call shapes used across the program: an Exception, a
/// LogCategory, caller and file names, and a line number, in any of those positions.
/// </summary>
public static class Logger
{
    /// <summary>
    /// This lock serializes file appends across threads and guards the one-time creation of the
    /// path.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One file per process: the path is created at the first write and reused afterwards.
    /// </summary>
    private static string? logFilePath;

    /// <summary>
    /// All of these aliases differ only in the level they pass; the argument handling is the same.
    /// </summary>
    public static void Log(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void Info(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void Information(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void LogInfo(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void LogInformation(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void LogUpdateCheck(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void Write(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void WriteLine(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);
    public static void WriteInfo(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("INFO", message, arg1, arg2, arg3, arg4);

    public static void Debug(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void LogDebug(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void WriteDebug(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void Syndiag(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void Diag(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void LogMuted(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void LogSubtle(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("DEBUG", message, arg1, arg2, arg3, arg4);
    public static void Trace(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("TRACE", message, arg1, arg2, arg3, arg4);

    public static void Warn(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("WARN", message, arg1, arg2, arg3, arg4);
    public static void Warning(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("WARN", message, arg1, arg2, arg3, arg4);
    public static void LogWarning(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("WARN", message, arg1, arg2, arg3, arg4);
    public static void LogNotice(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("WARN", message, arg1, arg2, arg3, arg4);

    public static void Error(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("ERROR", message, arg1, arg2, arg3, arg4);
    public static void LogError(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("ERROR", message, arg1, arg2, arg3, arg4);
    public static void LogException(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("ERROR", message, arg1, arg2, arg3, arg4);
    public static void WriteError(string? message, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null) => Write("ERROR", message, arg1, arg2, arg3, arg4);

    /// <summary>
    /// The line is written synchronously, and an already-completed task is returned.
    /// </summary>
    public static Task VerboseAsync(string? message)
    {
        Write("TRACE", message, null, null, null, null);
        return Task.CompletedTask;
    }

    public static string GetAppDataPath(string fileName) => AppDataPaths.GetAppDataPath(fileName);

    public static void OpenLogFolder()
    {
        // UseShellExecute lets the shell open a folder path, which cannot be started as an
        // executable.
        Process.Start(new ProcessStartInfo(AppDataPaths.GetLogsDirectory()) { UseShellExecute = true });
    }

    /// <summary>The line as written to the log file, without the trailing newline.</summary>
    internal static string Format(DateTime time, string level, string? message, params object?[] args)
    {
        // Format(t, "INFO", "hi", LogCategory.General, "Foo.cs", 42) gives "<t> [INFO] [General
        // Foo.cs:42] hi".
        var line = new StringBuilder();
        // A fixed invariant format keeps timestamps sortable whatever the UI culture is.
        line.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" [").Append(level).Append(']');
        Exception? exception = null;
        var context = new List<string>();
        int? lineNumber = null;
        foreach (object? arg in args)
        {
            switch (arg)
            {
                case null:
                    break;
                // Only the last Exception is kept, and earlier ones are dropped.
                case Exception ex:
                    exception = ex;
                    break;
                // Any int is taken as the line number, so an int passed as data becomes the ":n"
                // suffix. A later int replaces an earlier one.
                case int number:
                    lineNumber = number;
                    break;
                default:
                    // Arguments whose text is empty are skipped, so they add no stray spaces to
                    // the bracket.
                    string text = Convert.ToString(arg, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (text.Length > 0)
                    {
                        context.Add(text);
                    }
                    break;
            }
        }

        // The bracket appears only when there is context or a line number; a line number alone
        // gives "[:42]".
        if (context.Count > 0 || lineNumber.HasValue)
        {
            line.Append(" [").Append(string.Join(' ', context));
            if (lineNumber.HasValue)
            {
                line.Append(':').Append(lineNumber.Value.ToString(CultureInfo.InvariantCulture));
            }
            line.Append(']');
        }

        // A null message appends nothing, so the line then ends with a space.
        line.Append(' ').Append(message);
        if (exception != null)
        {
            // The exception's ToString includes its type, stack trace and inner exceptions.
            line.Append(" | ").Append(exception);
        }
        return line.ToString();
    }

    private static void Write(string level, string? message, object? arg1, object? arg2, object? arg3, object? arg4)
    {
        // The time is local (DateTime.Now), not UTC.
        string line = Format(DateTime.Now, level, message, arg1, arg2, arg3, arg4);
        // Debug output comes before the file write, so the line still appears there when the file
        // cannot be written.
        System.Diagnostics.Debug.WriteLine(line);
        // IO and access failures drop the line from the file and are not rethrown. Any other
        // exception reaches the caller.
        try
        {
            lock (Sync)
            {
                // The path is created inside the lock, so concurrent first writers share one file.
                logFilePath ??= AppDataPaths.CreateLogFilePath();
                // The file is opened and closed for every line, so nothing is held open between
                // writes.
                File.AppendAllText(logFilePath, line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
