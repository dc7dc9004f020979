using App.Taskbar;
using EasyBluetooth.Services;
using Localization;
using Windows.Storage;
using AppDataPaths = App.Taskbar.AppDataPaths;

namespace Core;

/// <summary>
/// Provides path helpers and file copy operations for files staged in the app's data folders.
/// </summary>
public static class StagedFiles
{
    #region Constants

    /// <summary>
    /// 2097152 is 2 × 1024 × 1024 bytes. A file of exactly this size still passes, because the
    /// check below uses a strict greater-than.
    /// </summary>
    private const long MaxFileSizeBytes = 2097152L; // 2MB in bytes

    #endregion

    #region Directories

    /// <summary>
    /// Gets the root directory for staged files.
    /// </summary>
    /// <returns>The root directory path.</returns>
    public static string GetRootDirectory()
    {
        // Every directory getter ensures its folder exists on each call, so callers never need to
        // create it first.
        string localRoot = AppDataPaths.GetLocalDataRoot();
        string rootPath = Path.Combine(localRoot, StringTable.Wz());
        AppDataPaths.EnsureDirectory(rootPath);

        return rootPath;
    }

    /// <summary>
    /// Gets the private files directory.
    /// </summary>
    /// <returns>The private files directory.</returns>
    public static string GetPrivateDirectory()
    {
        string privatePath = Path.Combine(GetRootDirectory(), StringTable.GetString63());
        AppDataPaths.EnsureDirectory(privatePath);

        return privatePath;
    }

    /// <summary>
    /// Gets the data files directory.
    /// </summary>
    /// <returns>The data files directory.</returns>
    public static string GetDataDirectory()
    {
        string dataDirectory = Path.Combine(GetRootDirectory(), StringTable.wA());
        AppDataPaths.EnsureDirectory(dataDirectory);

        return dataDirectory;
    }

    /// <summary>
    /// Gets the temporary files directory.
    /// </summary>
    /// <returns>The temporary files directory.</returns>
    public static string GetTempDirectory()
    {
        string tempPath = Path.Combine(GetRootDirectory(), StringTable.wa());
        AppDataPaths.EnsureDirectory(tempPath);

        return tempPath;
    }

    #endregion

    #region File Paths and Operations

    /// <summary>
    /// Builds the path of the staged package file for the specified name.
    /// </summary>
    /// <param name="name">The name to use in the path.</param>
    /// <returns>The complete path of the package file in the private directory.</returns>
    public static string GetSafeFilePath(string name)
    {
        // This name must match the one CopyFileAsync builds, or DeleteFile will not find the
        // copied package.
        return Path.Combine(GetPrivateDirectory(), SanitizeFileName(name) + StringTable.wB());
    }
    /// <summary>
    /// Builds a folder path in the private directory for the specified name.
    /// </summary>
    public static string GetSafeDirectoryPath(string name)
    {
        return Path.Combine(GetPrivateDirectory(), SanitizeFileName(name));
    }
    /// <summary>
    /// Builds the full path to a file in the data directory for the specified name.
    /// </summary>
    public static string GetDataFilePath(string name)
    {
        // The name is combined as given and does not go through SanitizeFileName, unlike the
        // private-directory helpers.
        return Path.Combine(GetDataDirectory(), name);
    }

    /// <summary>
    /// Validates a StorageFile and copies it into the private directory under the specified name.
    /// </summary>
    /// <returns>The stored file name, or null when validation or copying failed.</returns>
    public static async Task<string> CopyFileAsync(StorageFile file, string name)
    {
        try
        {
            // Validation runs before anything is deleted, so a rejected pick leaves any previously
            // staged file untouched.
            var (isValid, errorMessage) = await ValidateFileAsync(file);
            if (!isValid)
            {
                // There is no exception to pass here; the failure reason is carried only in the
                // message.
                Logger.Info(StringTable.bkb() + errorMessage, (Exception)null, StringTable.bkC());
                return null;
            }

            string privateDir = GetPrivateDirectory();
            // This mirrors GetSafeFilePath but reuses privateDir, so the folder is ensured only
            // once.
            string safeFileName = SanitizeFileName(name) + StringTable.wB();
            string targetPath = Path.Combine(privateDir, safeFileName);

            // If the target file already exists, delete it first.
            if (File.Exists(targetPath))
                File.Delete(targetPath);

            // Copy the external file to the private directory.
            using (var sourceStream = await file.OpenStreamForReadAsync())
            using (var destinationStream = File.Create(targetPath))
            {
                await sourceStream.CopyToAsync(destinationStream);
            }

            Logger.Info(StringTable.bkc() + targetPath, StringTable.bkC());

            // Only the file name is returned, not the full path. CopyNamedFileAsync returns a full
            // path instead.
            return safeFileName;
        }
        catch (Exception ex)
        {
            Logger.Info(StringTable.bkD() + ex.Message, ex, StringTable.bkC());
            // A null name makes SanitizeFileName throw, and that exception is caught here and
            // turned into a null result.
            return null;
        }
    }

    /// <summary>
    /// Copies a StorageFile to the temporary directory, using the given base name and the original file extension.
    /// </summary>
    public static async Task<string> CopyNamedFileAsync(StorageFile file, string baseName)
    {
        // Unlike CopyFileAsync, this copy runs no type or size validation.
        try
        {
            // Determine the temporary folder path
            string tempDir = GetTempDirectory();
            // Build a safe filename by combining baseName (sanitized for illegal characters) with the original file extension
            string safeFileName = SanitizeFileName(baseName) + Path.GetExtension(file.Name);
            // Combine directory and filename to create the destination path
            string destinationPath = Path.Combine(tempDir, safeFileName);

            // If a file with the same name already exists in the target path, delete it first
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            // Copy the selected file to the temporary folder without modifying its content
            using (var sourceStream = await file.OpenStreamForReadAsync())
            using (var destinationStream = File.Create(destinationPath))
            {
                await sourceStream.CopyToAsync(destinationStream);
            }

            Logger.Info(StringTable.bkd() + destinationPath, StringTable.bkE());

            // Callers get the absolute destination path, not just the name.
            return destinationPath;
        }
        catch (Exception ex)
        {
            Logger.Info(StringTable.bke() + ex.Message, ex, StringTable.bkE());
            return null;
        }
    }

    /// <summary>
    /// Deletes the staged package file for the specified name if it exists.
    /// </summary>
    public static void DeleteFile(string name)
    {
        // A null name throws inside GetSafeFilePath, and the catch below only logs it.
        try
        {
            // Get the file's full path for the given name.
            string savePath = GetSafeFilePath(name);

            // Check if the file exists at the specified path.
            if (File.Exists(savePath))
            {
                // If it exists, delete the file.
                File.Delete(savePath);

                // Log a message indicating that the file was deleted.
                Logger.Info(StringTable.wb() + savePath, StringTable.wC());
            }
        }
        catch (Exception ex)
        {
            // Log any unexpected errors encountered when file removal failed
            Logger.Info(StringTable.wD() + ex.Message, ex, StringTable.wC());
        }
    }

    /// <summary>
    /// Validates and copies the icon StorageFile objects into the data directory.
    /// </summary>
    public static async Task<bool> CopyFilesAsync(StorageFile icon, StorageFile lowResIcon, StorageFile midResIcon, StorageFile highResIcon, StorageFile completeResIcon)
    {
        try
        {
            // The name array and the file array must keep the same order. FindStatusFile relies on
            // the same slot names.
            string dataDir = GetDataDirectory();
            // Define icon file names in the same order as the files.
            var iconNames = new string[] {
                StringTable.wh(),
                StringTable.wH(),
                StringTable.wg(),
                StringTable.wG(),
                StringTable.wf()
            };
            // StorageFile array for the icons
            StorageFile[] iconStorageFiles = { icon, lowResIcon, midResIcon, highResIcon, completeResIcon };

            // Validate and copy all the icons in order
            for (int i = 0; i < iconNames.Length; i++)
            {
                // Skip if the icon file is null
                if (iconStorageFiles[i] == null)
                    continue;

                // Create the path to the target file
                string targetPath = Path.Combine(dataDir, iconNames[i]);

                // Validate the file type and size
                var (sizeValid, sizeMessage) = await ValidateFileAsync(iconStorageFiles[i]);
                // The loop stops at the first invalid icon and returns false. Icons copied earlier
                // in the loop stay in place.
                if (!sizeValid)
                {
                    Logger.Info(StringTable.bkF() + iconNames[i] + StringTable.bJS() + sizeMessage, (Exception)null, StringTable.bkf());
                    return false;
                }

                // Delete any existing file at the target path
                if (File.Exists(targetPath))
                    File.Delete(targetPath);

                // Copy the content (raw byte streams)
                using (var sourceStream = await iconStorageFiles[i].OpenStreamForReadAsync())
                using (var destinationStream = File.Create(targetPath))
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }

                // Log successful copy
                Logger.Info(StringTable.bkG() + targetPath, StringTable.bkf());
            }

            // Null slots are skipped, so a true result can leave older files in those slots
            // unchanged.
            return true;
        }
        catch (Exception ex)
        {
            Logger.Info(StringTable.bkg() + ex.Message, ex, StringTable.bkf());
            return false;
        }
    }

    /// <summary>
    /// Deletes the files contained in the data directory.
    /// </summary>
    public static void ClearDataFiles()
    {
        try
        {
            // Get the data directory path.
            string dataDir = GetDataDirectory();

            // Check if the data directory exists at the specified path.
            if (Directory.Exists(dataDir))
            {
                // Get the list of files in the directory.
                string[] files = Directory.GetFiles(dataDir);

                // Delete each file.
                foreach (var file in files)
                {
                    // Only top-level files are deleted and subfolders are kept. If one delete
                    // throws, the remaining files are left and no count is logged.
                    File.Delete(file);
                }

                // Log a message indicating that all files were deleted.
                Logger.Info($"{StringTable.wd()}{files.Length}{StringTable.wE()}", StringTable.we());
            }
        }
        catch (Exception ex)
        {
            // Log any unexpected errors encountered when file removal failed
            Logger.Info(StringTable.wF() + ex.Message, ex, StringTable.we());
        }
    }

    #endregion

    #region Icon Lookup

    /// <summary>
    /// Returns the path to the icon file in the data directory that fits the provided size, or null if it does not exist.
    /// </summary>
    public static string FindStatusFile(int size)
    {
        // Arms are tested top to bottom, so each bound only covers sizes the earlier arms did not.
        // For example, 10 maps to the fourth slot name, 60 to the second slot, and 80 or more to
        // the first slot. Negative sizes map to the last slot.
        string fileName = size switch
        {
            < 0 => StringTable.wf(),
            < 20 => StringTable.wG(),
            < 50 => StringTable.wg(),
            < 80 => StringTable.wH(),
            _ => StringTable.wh()
        };

        string fullPath = Path.Combine(GetDataDirectory(), fileName);

        // There is no fallback to another size. If the chosen slot was never copied, the result is
        // null even when other icons exist.
        return File.Exists(fullPath) ? fullPath : null;
    }

    #endregion

    #region Utility Path

    /// <summary>
    /// Removes the temporary directory with its contents and recreates it empty.
    /// </summary>
    public static void ClearTempDirectory()
    {
        try
        {
            // Get the temporary directory path.
            string tempDir = GetTempDirectory();

            // Check if the temporary directory exists at the specified path.
            if (Directory.Exists(tempDir))
            {
                // Delete the directory and all its contents.
                Directory.Delete(tempDir, recursive: true);
                // Ensure the temporary directory exists again after deletion.
                AppDataPaths.EnsureDirectory(tempDir);
                // Log a message indicating that the directory and all its contents were deleted.
                Logger.Info(StringTable.wI(), StringTable.wi());
            }
        }
        catch (Exception ex)
        {
            // Log any unexpected errors encountered when temp folder removal failed
            Logger.Info(StringTable.wJ() + ex.Message, ex, StringTable.wi());
        }
    }

    // Safely converts characters that cannot be used in filenames.
    private static string SanitizeFileName(string name)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        // Each invalid character becomes a separator, so two invalid characters in a row yield the
        // replacement text twice. A name with no invalid characters comes back unchanged.
        return string.Join(StringTable.wj(), name.Split(invalidChars));
    }

    #endregion

    #region Support

    /// <summary>
    /// FileType is lowercased before lookup and compared exactly, so each entry must be lowercase
    /// in the same form FileType reports, including its leading dot.
    /// </summary>
    private static readonly string[] AllowedExtensions =
    {
        StringTable.wB(),
        StringTable.wK(),
        StringTable.wk(),
        StringTable.wL()
    };

    /// <summary>
    /// Checks the file type against the allowed extensions and the file size against the size limit.
    /// </summary>
    public static async Task<(bool isValid, string errorMessage)> ValidateFileAsync(StorageFile file)
    {
        // Check the file type.
        string fileType = file.FileType.ToLowerInvariant();
        // The message lists every allowed extension joined together, so adding an entry here also
        // changes the error text.
        if (!AllowedExtensions.Contains(fileType))
            return (false, StringTable.bkH() + string.Join(StringTable.VY(), AllowedExtensions));

        // Verify the file size.
        var properties = await file.GetBasicPropertiesAsync();
        // Size is unsigned, so it is compared to the long limit without any negative case.
        if (properties.Size > MaxFileSizeBytes)
            return (false, $"{StringTable.bkh()}{(properties.Size / 1024 / 1024).ToString(StringTable.mH())}{StringTable.bkI()}");

        // A null message signals success, and callers only read it when isValid is false.
        return (true, null); // validation complete
    }

    #endregion
}
