using System.Text.Json;
using Localization;

namespace Core;

/// <summary>
/// Recovery wrapper for JSON files that back user settings and durable state. It
/// preserves readable values first, quarantines unreadable data, and refuses
/// normal writes once the file can no longer be trusted.
/// </summary>
internal sealed class JsonFileStore(string path, Action<string> warning)
{
    private enum LoadState
    {
        Missing,
        Loaded,
        Corrupt,
        Failed
    }

    private readonly string _path = path, _backupPath = path + StringTable.wl();
    private readonly Action<string> _warning = warning;
    private bool _saveBlocked;

    /// <summary>
    /// Loads readable settings. If the primary file is unreadable, a readable backup
    /// is used instead; saves stay blocked while the primary could not be quarantined.
    /// </summary>
    internal Dictionary<string, JsonElement> Load()
    {
        var primaryState = this.ReadFile(_path, out var values);
        
        // A readable primary is returned as is and leaves any earlier save block untouched; only
        // the recovery paths below set it.
        if (primaryState == LoadState.Loaded) return values!;
        
        var backupState = this.ReadFile(_backupPath, out var backupValues);
        // Quarantine happens before checking the backup, so an unreadable primary is copied aside
        // even when the backup cannot help.
        var shouldQuarantineOriginalOnRecoverySave = this.TryQuarantine(_path, primaryState);

        if (backupState == LoadState.Loaded)
        {
            // A backup is usable only if the bad primary was also preserved; otherwise the next
            // save could overwrite the only copy of the unreadable primary.
            this._saveBlocked = !shouldQuarantineOriginalOnRecoverySave;

            if (shouldQuarantineOriginalOnRecoverySave)
            {
                // The settings are already loaded from the healthy backup. Persisting
                // them frees the primary name before future saves attempt a rollback
                // backup of that name. Keep the in-memory values if this repair fails.
                try
                {
                    // No rollback copy is requested here, because the primary being replaced is
                    // the unreadable file, and keeping it would overwrite the healthy backup.
                    this.WriteFile(backupValues!, preserveOriginalAsBackup: false);
                    this._warning(StringTable.wM());
                }
                catch (Exception ex)
                {
                    this.LogFailure(StringTable.wm(), ex);
                }
            }

            return backupValues!;
        }

        // Reaching here means the backup is missing, corrupt or failed; a missing one counts as
        // preserved because there is nothing to lose.
        var backupExisted = this.TryQuarantine(_backupPath, backupState);

        // Saves stay blocked unless both files were either absent, readable or copied aside;
        // failing either copy keeps the blocked state.
        _saveBlocked = !shouldQuarantineOriginalOnRecoverySave || !backupExisted;

        // Two missing files are a normal first run and produce no warning.
        if (primaryState != LoadState.Missing || backupState != LoadState.Missing) this._warning(StringTable.wN() + (_saveBlocked ? StringTable.wn() : StringTable.Lk()));

        // An empty ordinal dictionary matches the key comparison used by Reset and by
        // deserialization.
        return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    }

    /// <summary>Atomically replaces current settings and updates the rollback copy.</summary>
    internal void Save(Dictionary<string, JsonElement> values)
    {
        this.EnsureSaveAllowed();

        // The primary is reread before every save, because it may have changed or become
        // unreadable since Load.
        var state = this.ReadFile(_path, out _);

        // A locked or unreadable primary cannot be copied aside reliably, so the save is refused
        // instead of overwriting it.
        if (state == LoadState.Failed) throw new IOException(StringTable.wO());
        if (!this.TryQuarantine(_path, state)) throw new IOException(StringTable.wo());

        // Only a readable primary becomes the rollback copy; a quarantined one must not replace
        // the backup.
        this.WriteFile(values, preserveOriginalAsBackup: state == LoadState.Loaded);
    }

    /// <summary>
    /// Deletes the rollback copy and replaces the settings with the given values,
    /// or with an empty set. Refused while saves are blocked.
    /// </summary>
    internal void Reset(Dictionary<string, JsonElement>? preservedValues = null)
    {
        this.EnsureSaveAllowed();

        // The old backup is removed first, so that it cannot later be restored over the reset
        // values.
        File.Delete(_backupPath);
        this.WriteFile(preservedValues ?? new(StringComparer.Ordinal), preserveOriginalAsBackup: false);
    }

    // A locked or temporarily unreadable file is not treated as "defaults":
    // it is reported as a failure rather than as missing.
    private LoadState ReadFile(string filePath, out Dictionary<string, JsonElement>? values)
    {
        values = null;

        try
        {
            using var stream = File.OpenRead(filePath);

            values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream);

            // A JSON null literal deserializes to null; it is turned into a JsonException so that
            // it counts as corrupt, not missing.
            return values is null ? throw new JsonException(StringTable.wP()) : LoadState.Loaded;
        }
        catch (FileNotFoundException) { return LoadState.Missing; }
        catch (DirectoryNotFoundException) { return LoadState.Missing; }
        catch (JsonException ex) { this.LogFailure(StringTable.wp() + (filePath == _path ? StringTable.wq() : StringTable.wQ()) + StringTable.wR(), ex); return LoadState.Corrupt; }
        catch (Exception ex) { this.LogFailure(StringTable.wr() + (filePath == _path ? StringTable.wq() : StringTable.wQ()) + StringTable.wR(), ex); return LoadState.Failed; }
    }

    private bool TryQuarantine(string filePath, LoadState state)
    {
        // Missing and readable files need no rescue before overwriting.
        if (state is LoadState.Missing or LoadState.Loaded) return true;

        try
        {
            // The UTC time and a new GUID keep each quarantine name unique, so repeated failures
            // never overwrite an earlier copy.
            string quarantinePath = filePath + StringTable.Lk() + DateTime.UtcNow.ToString(StringTable.wS()) + StringTable.Lk() + Guid.NewGuid().ToString(StringTable.iD()) + StringTable.ws();
            
            // File.Copy without overwrite throws if the name exists, which is reported as a failed
            // quarantine.
            File.Copy(filePath, quarantinePath);
            _warning(StringTable.wT() + (filePath == _path ? StringTable.wq() : StringTable.wQ()) + StringTable.wt());
            
            return true;
        }
        catch (Exception ex)
        {
            this.LogFailure(StringTable.wU(), ex);
            return false;
        }
    }

    // Writes to a temporary file first, then swaps it in; the previous file becomes
    // the rollback copy when requested.
    private void WriteFile(Dictionary<string, JsonElement> values, bool preserveOriginalAsBackup)
    {
        var directory = Path.GetDirectoryName(this._path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        string tempPath = _path + StringTable.Lk() + Guid.NewGuid().ToString(StringTable.iD()) + StringTable.wu();

        try
        {
            // CreateNew with FileShare.None makes sure the temporary file is fresh and written by
            // this call only.
            using (FileStream fileStream = new(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fileStream, values);
                // Flushing to disk before the swap keeps a crash from leaving a renamed but empty
                // or partial settings file.
                fileStream.Flush(flushToDisk: true);
            }

            // File.Replace swaps in one step and can keep the previous file as the backup;
            // File.Move is used for a first write because Replace needs an existing target.
            if (File.Exists(_path)) File.Replace(tempPath, _path, preserveOriginalAsBackup ? _backupPath : null);
            else File.Move(tempPath, _path);
        }
        finally
        {
            // After a successful swap the temporary file no longer exists, so this delete mostly
            // cleans up after a failed write.
            try { File.Delete(tempPath); } catch (Exception cleanupException) { this.LogFailure(StringTable.wV(), cleanupException); }
        }
    }

    private void EnsureSaveAllowed()
    {
        // Better to retry a save later than discard a recovered profile.
        if (_saveBlocked) throw new IOException(StringTable.wv());
    }

    private void LogFailure(string message, Exception exception)
    {
        _warning($"{StringTable.wW()}{message}{StringTable.ww()}{exception.GetType().Name}{StringTable.LH()}{exception.HResult.ToString(StringTable.StringAt653())}{StringTable.Lk()}");
    }
}
