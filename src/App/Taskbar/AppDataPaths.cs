/*
 * Builds per-user folder paths for the app's data and log files and creates the folders on demand.
 * Each directory getter starts from GetLocalDataRoot, appends one subfolder and makes sure it
 * exists before returning, so a caller can write into the result at once. The root is never
 * created on its own, because creating a subfolder also creates its missing parents.
 */
using System.IO;
using Windows.Storage;

namespace App.Taskbar;

public static class AppDataPaths
{
    public static bool IsPackaged()
    {
        return false;
    }

    public static string GetLocalDataRoot()
    {
        if (IsPackaged())
        {
            return ApplicationData.Current.LocalFolder.Path;
        }
        else
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, Localization.StringTable.kq());
        }
    }

    public static string GetAppDataDirectory()
    {
        string dataRoot = GetLocalDataRoot();
        string logDir = Path.Combine(dataRoot, Localization.StringTable.Yx());
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        return logDir;
    }

    /// <summary>
    /// Only joins the given name onto the data directory; the file itself is not created.
    /// </summary>
    public static string GetAppDataPath(string configFileName)
    {
        return Path.Combine(GetAppDataDirectory(), configFileName);
    }

    public static string GetLogsDirectory()
    {
        string dataRoot = GetLocalDataRoot();
        string logDir = Path.Combine(dataRoot, Localization.StringTable.YY());
        EnsureDirectory(logDir);
        return logDir;
    }

    public static string CreateLogFilePath()
    {
        string logDir = GetLogsDirectory();
        // The timestamp comes from local time (DateTime.Now), not UTC, and sits between a fixed
        // prefix and suffix.
        string fileName = Localization.StringTable.Xl() + DateTime.Now.ToString(Localization.StringTable.XM()) + Localization.StringTable.Xm();
        return Path.Combine(logDir, fileName);
    }

    public static void EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
