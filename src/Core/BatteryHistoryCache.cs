/*
 * Keeps a per-device battery history (level, connected flag, time) in memory and in one JSON file
 * per device, and answers time-window queries over it. RecordSampleAsync and LinkAliasAsync change
 * a history, and GetHistoryAsync reads one; all three take a per-key SemaphoreSlim, load the
 * shared in-memory HistoryFile through LoadFileAsync, and write it back with SaveFileAsync. Ids
 * are first resolved through an alias map, so a device seen under several ids builds one history.
 * Stored samples stay in ascending time order, because ShouldRecord and PruneInPlace both rely on
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using Windows.Storage;

namespace Core
{
    /// <summary>
    /// Persists per-device battery history samples (level + connected state) to JSON files.
    ///
    /// File layout:
    ///   • One JSON file per device key (SHA-1 hash of the key), stored in a
    ///     BatteryHistory folder inside LocalFolder.
    ///   • Samples older than 30 days are pruned when a sample is recorded or histories are merged.
    ///
    /// Deduplication:
    ///   • A new sample is dropped when it is older than the last stored one or
    ///     arrives less than 5 minutes after it.
    /// </summary>
    public sealed class BatteryHistoryCache
    {
        /// <summary>
        /// Written into each newly created HistoryFile; files read from disk keep whatever version
        /// they stored.
        /// </summary>
        private const int CurrentFileVersion = 1;
        /// <summary>
        /// Name of the subfolder under the local folder that holds the history files.
        /// </summary>
        private const string FolderName = "BatteryHistory";
        /// <summary>
        /// Largest time gap between two samples for which CleanSpikes treats an upward jump as an
        /// anomaly.
        /// </summary>
        private static readonly TimeSpan AnomalyImpossibleDropMaxSpan = TimeSpan.FromMinutes(30);
        /// <summary>
        /// PruneInPlace drops samples older than now minus this span.
        /// </summary>
        private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(30);
        /// <summary>
        /// Minimum gap after the last stored sample when neither level nor connection changed.
        /// </summary>
        private static readonly TimeSpan TrendMinSampleInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Minimum gap used by ShouldRecord when the level or the connected flag differs from the
        /// last sample.
        /// </summary>
        private static readonly TimeSpan TrendMinSampleIntervalImportant = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 0 until the first history-folder lookup; then set to 1 through Interlocked.Exchange, so
        /// the root-folder migration runs at most once per process.
        /// </summary>
        private static int sMigrationDone;

        /// <summary>
        /// One SemaphoreSlim(1, 1) per canonical key, so loads, changes and saves for one device
        /// run one at a time; the keys ignore case, like the other two maps.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In-memory HistoryFile per key. Callers change these shared objects directly, so they
        /// must hold that key's semaphore while doing so.
        /// </summary>
        private readonly ConcurrentDictionary<string, HistoryFile> _loaded = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an alias id to the id it was merged into; ResolveAlias follows these links, which
        /// can form chains.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Merges the history stored under <paramref name="aliasDeviceId"/> into the history of
        /// <paramref name="canonicalDeviceId"/> and forwards later calls for the alias to the canonical id.
        /// </summary>
        public async Task LinkAliasAsync(string aliasDeviceId, string canonicalDeviceId)
        {
            // Empty ids and an alias equal to its target, ignoring case, need no merge.
            if (string.IsNullOrWhiteSpace(aliasDeviceId) || string.IsNullOrWhiteSpace(canonicalDeviceId)
                || aliasDeviceId.Equals(canonicalDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Resolving the target first makes the new link point to the end of any chain. If
                // that end is the alias itself, linking would create a cycle, so the method
                // returns.
                canonicalDeviceId = ResolveAlias(null, canonicalDeviceId);
                if (aliasDeviceId.Equals(canonicalDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Avoid deadlocks when two merges run concurrently: always lock the keys in sorted order.
                string[] keysInOrder = new[] { aliasDeviceId, canonicalDeviceId }
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Both semaphores are added to the map before either is awaited. The alias lock is
                // keyed by the raw alias id, which is also the key RecordSampleAsync locks while
                // that id is still unlinked.
                SemaphoreSlim lockA = _locks.GetOrAdd(keysInOrder[0], _ => new SemaphoreSlim(1, 1));
                SemaphoreSlim lockB = _locks.GetOrAdd(keysInOrder[1], _ => new SemaphoreSlim(1, 1));

                await lockA.WaitAsync().ConfigureAwait(false);
                try
                {
                    await lockB.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // The alias history stays on disk and in the cache; only the canonical
                        // history gains its samples.
                        HistoryFile aliasFile = await LoadFileAsync(aliasDeviceId).ConfigureAwait(false);
                        HistoryFile canonicalFile = await LoadFileAsync(canonicalDeviceId).ConfigureAwait(false);

                        if (aliasFile.Samples.Count > 0)
                        {
                            // Samples identical in time, level and connection are kept once, then
                            // all are sorted by time, which restores the order ShouldRecord and
                            // PruneInPlace depend on.
                            canonicalFile.Samples = canonicalFile.Samples
                                .Concat(aliasFile.Samples)
                                .DistinctBy(sample => (sample.Timestamp, sample.BatteryLevel, sample.IsConnected))
                                .OrderBy(sample => sample.Timestamp)
                                .ToList();

                            PruneInPlace(canonicalFile, DateTimeOffset.Now);
                            await SaveFileAsync(canonicalDeviceId, canonicalFile).ConfigureAwait(false);
                        }

                        // The link is registered even when the alias had no samples, so later
                        // calls for the alias go to the canonical history.
                        _aliases[aliasDeviceId] = canonicalDeviceId;
                    }
                    finally
                    {
                        lockB.Release();
                    }
                }
                finally
                {
                    lockA.Release();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so callers never see an exception from a
                // merge.
                Logger.LogError($"[BATTERY-HISTORY] Failed to merge alias: {ex.Message}");
            }
        }

        /// <summary>Records a battery history sample, handling alias remapping and deduplication.</summary>
        public async Task RecordSampleAsync(string? aliasDeviceId, string deviceId, int batteryLevel, string connectionStatus)
        {
            try
            {
                // Normalised so the log line and IsConnectedStatus get a non-null string.
                if (connectionStatus == null)
                {
                    connectionStatus = string.Empty;
                }
                // Hidden devices are never persisted.
                if (!string.IsNullOrEmpty(deviceId) && AppSettings.IsHiddenDevice(deviceId))
                {
                    // The hidden-device check is skipped for an empty deviceId; ResolveAlias then
                    // uses aliasDeviceId as the key.
                    return;
                }
                // Reject MAC-address-shaped placeholder IDs that some paired
                // devices surface in place of a real device id.
                if (DeviceIdentity.LooksLikeMacPlaceholder(deviceId))
                {
                    return;
                }
                // Guard against implausible values coming from devices that do not actually publish battery.
                if (batteryLevel < 0 || batteryLevel > 100)
                {
                    // Both 0 and 100 are valid; for example -1 or 101 is dropped without logging.
                    return;
                }

                string canonicalKey = ResolveAlias(aliasDeviceId, deviceId);
                bool isConnected = IsConnectedStatus(connectionStatus);
                DateTimeOffset now = DateTimeOffset.Now;
                // The timestamp is taken before the lock wait, so ShouldRecord compares the time
                // of the reading, not the time the lock was granted.
                var sample = new BatteryHistorySample { Timestamp = now, BatteryLevel = batteryLevel, IsConnected = isConnected };

                SemaphoreSlim semaphore = _locks.GetOrAdd(canonicalKey, _ => new SemaphoreSlim(1, 1));
                await semaphore.WaitAsync().ConfigureAwait(false);
                // The alias is resolved again after the lock is taken. If LinkAliasAsync remapped
                // it meanwhile, this semaphore guards the wrong history, so it is released before
                // the call repeats with the new key.
                if (!string.Equals(canonicalKey, ResolveAlias(aliasDeviceId, deviceId), StringComparison.OrdinalIgnoreCase))
                {
                    // The alias was linked while waiting; retry against the new canonical key.
                    semaphore.Release();
                    await RecordSampleAsync(aliasDeviceId, deviceId, batteryLevel, connectionStatus).ConfigureAwait(false);
                    return;
                }

                try
                {
                    HistoryFile file = await LoadFileAsync(canonicalKey).ConfigureAwait(false);

                    // Returning here still releases the semaphore through the finally block.
                    if (!ShouldRecord(file, sample))
                    {
                        return;
                    }

                    file.Samples.Add(sample);
                    // Pruning uses the same "now" as the sample, so the new sample itself is
                    // always inside the window.
                    PruneInPlace(file, now);
                    await SaveFileAsync(canonicalKey, file).ConfigureAwait(false);
                    Logger.Log($"[BATTERY-HISTORY] Recorded sample for {aliasDeviceId}/{deviceId ?? string.Empty}: level={batteryLevel}% connected={isConnected} status={connectionStatus}, samples={file.Samples.Count}");
                }
                finally
                {
                    semaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // All failures, including load and save errors, are logged and swallowed.
                Logger.LogError($"[BATTERY-HISTORY] Failed to record sample for {aliasDeviceId}/{deviceId ?? string.Empty}: level={batteryLevel} status={connectionStatus}, error={ex.Message}");
            }
        }

        /// <summary>Returns the samples of a device within the requested time window, ordered by time.</summary>
        public async Task<IReadOnlyList<BatteryHistorySample>> GetHistoryAsync(string? aliasDeviceId, string deviceId, DateTimeOffset from, DateTimeOffset? to = null)
        {
            // Reads take the same per-key lock as writes, so no query sees a half-changed sample
            // list.
            string lockKey = ResolveAlias(aliasDeviceId, deviceId);
            SemaphoreSlim semaphore = _locks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                HistoryFile file = await LoadFileAsync(lockKey).ConfigureAwait(false);
                // Both window bounds are inclusive; with no end given, the window ends at the
                // current time.
                DateTimeOffset windowEnd = to ?? DateTimeOffset.Now;
                // Spikes are cleaned over the full history before filtering, so the first sample
                // in the window is checked against its predecessor even when that one lies before
                // "from".
                List<BatteryHistorySample> ordered = file.Samples.OrderBy(sample => sample.Timestamp).ToList();
                (List<BatteryHistorySample> cleaned, int junkRemoved) = CleanSpikes(ordered);
                List<BatteryHistorySample> visible = cleaned
                    .Where(sample => sample.Timestamp >= from && sample.Timestamp <= windowEnd)
                    .OrderBy(sample => sample.Timestamp)
                    .ToList();
                Logger.Log($"[BATTERY-HISTORY] GetSamplesAsync: device={aliasDeviceId}/{deviceId ?? string.Empty} requestedFrom={from:u} requestedTo={windowEnd:u} rawSamples={ordered.Count} visibleSamples={visible.Count} junkSpikesRemoved={junkRemoved}");
                // Corrected values exist only in the returned list; the stored samples are not
                // changed.
                return visible;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Replaces implausible upward jumps (more than 10 points while disconnected within
        /// 30 minutes) with the previous level.
        /// </summary>
        private static (List<BatteryHistorySample> cleaned, int junkRemoved) CleanSpikes(List<BatteryHistorySample> samples)
        {
            // With two samples or fewer, the input list itself is returned unchanged with a count
            // of 0.
            if (samples.Count > 2)
            {
                List<BatteryHistorySample> cleaned = new(samples.Count);
                int junkRemoved = 0;
                cleaned.Add(samples[0]);
                for (int i = 1; i < samples.Count; i++)
                {
                    // Comparing against the last cleaned sample flattens a whole run of spikes.
                    // For example, 40% at 10:00, then 60% at 10:10 and 61% at 10:20, all
                    // disconnected: 60 is more than 40 + 10 within 30 minutes, so it becomes 40,
                    // and 61 is then compared with that 40 and also becomes 40.
                    BatteryHistorySample earlier = cleaned[^1];
                    BatteryHistorySample later = samples[i];
                    TimeSpan span = later.Timestamp - earlier.Timestamp;
                    // A connected sample (charging) or one reading exactly 100 is never treated as
                    // a spike.
                    bool impossibleInstantJump = later.BatteryLevel > earlier.BatteryLevel + 10
                        && !later.IsConnected
                        && later.BatteryLevel < 100
                        && span <= AnomalyImpossibleDropMaxSpan;
                    if (impossibleInstantJump)
                    {
                        // A new sample object replaces the spike, so the cached stored sample is
                        // not changed.
                        cleaned.Add(new BatteryHistorySample
                        {
                            Timestamp = later.Timestamp,
                            BatteryLevel = earlier.BatteryLevel,
                            IsConnected = later.IsConnected
                        });
                        junkRemoved++;
                    }
                    else
                    {
                        cleaned.Add(later);
                    }
                }
                return (cleaned, junkRemoved);
            }

            return (samples, 0);
        }

        /// <summary>
        /// Matching is case-insensitive substring search against localized status texts from
        /// StringTable.
        /// </summary>
        private static bool IsConnectedStatus(string? connectionStatus)
        {
            if (string.IsNullOrWhiteSpace(connectionStatus))
            {
                return false;
            }
            // The four negative markers are checked first, so a status that contains both a
            // negative and a positive marker counts as disconnected.
            if (connectionStatus.Contains(StringTable.Qx(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.QY(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.Qy(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.QZ(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Any of these eleven markers means connected; a status that contains none counts as
            // disconnected.
            return connectionStatus.Contains(StringTable.Qz(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qA(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qa(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qB(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qb(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qC(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qc(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qD(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qd(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qE(), StringComparison.OrdinalIgnoreCase)
                || connectionStatus.Contains(StringTable.qe(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldRecord(HistoryFile file, BatteryHistorySample sample)
        {
            // The last sample is taken as the newest, which holds because the list is kept sorted.
            BatteryHistorySample? lastSample = file.Samples.Count > 0
                ? file.Samples[file.Samples.Count - 1]
                : null;
            if (lastSample is null)
            {
                return true;
            }

            // Example: last sample at 10:00; a new one at 10:03 is dropped (gap 3 min), one at
            // 10:05 is kept, and one at 09:58 is dropped as out of order.
            TimeSpan gap = sample.Timestamp - lastSample.Timestamp;
            if (gap < TimeSpan.Zero)
            {
                // Clock skew or out-of-order sample — discard to protect history integrity.
                return false;
            }

            bool stateChanged = sample.BatteryLevel != lastSample.BatteryLevel
                || sample.IsConnected != lastSample.IsConnected;

            TimeSpan requiredGap = stateChanged
                ? TrendMinSampleIntervalImportant
                : TrendMinSampleInterval;

            return gap >= requiredGap;
        }

        /// <summary>Removes the leading samples that are older than the retention window.</summary>
        private static void PruneInPlace(HistoryFile file, DateTimeOffset now)
        {
            // Example: with now on day 40, the cutoff is day 10; samples from days 5, 8 and 12
            // lose the first two.
            DateTimeOffset cutoff = now - RetentionWindow;
            if (file.Samples.Count == 0)
            {
                return;
            }

            int removeCount = 0;
            for (int i = 0; i < file.Samples.Count; i++)
            {
                // The scan stops at the first sample at or after the cutoff, so it only trims the
                // oldest prefix and assumes ascending order.
                if (!(file.Samples[i].Timestamp < cutoff))
                {
                    break;
                }
                removeCount++;
            }

            if (removeCount > 0)
            {
                file.Samples.RemoveRange(0, removeCount);
            }
        }

        /// <summary>
        /// After the first load a key is served from memory; the disk is not read again for it,
        /// even if its file changes.
        /// </summary>
        private async Task<HistoryFile> LoadFileAsync(string deviceId)
        {
            if (_loaded.TryGetValue(deviceId, out HistoryFile? cached))
            {
                return cached;
            }

            HistoryFile file = await ReadFileAsync(deviceId).ConfigureAwait(false);
            _loaded[deviceId] = file;
            return file;
        }

        /// <summary>Resolves <paramref name="aliasDeviceId"/> to its canonical id by walking the alias map.
        /// Returns the input unchanged when no alias is registered.</summary>
        private string ResolveAlias(string? aliasDeviceId, string deviceId)
        {
            // deviceId takes precedence; aliasDeviceId is only the key when deviceId is null or
            // empty.
            string resolved = string.IsNullOrEmpty(deviceId) ? aliasDeviceId! : deviceId!;
            // After 16 hops, as in a cyclic chain, the loop stops at whatever id it has reached.
            int maxHops = 16; // Guard against cyclic registration chains.
            while (maxHops-- > 0 && _aliases.TryGetValue(resolved, out string? next))
            {
                resolved = next!;
            }
            return resolved;
        }

        /// <summary>Computes the file name for a device key from the SHA-1 hex of the key.</summary>
        private static string ComputeFileKey(string deviceId, bool exactCasing = false)
        {
            using SHA1 sha1 = SHA1.Create();
            // The hash uses the key's UTF-8 bytes, upper-cased as the case-insensitive caches
            // match it, so every casing of one id saves to the same file.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(exactCasing ? deviceId : deviceId.ToUpperInvariant());
            // SHA-1 gives 20 bytes, so the name holds 40 upper-case hex characters between the
            // StringTable prefix and suffix.
            byte[] hash = sha1.ComputeHash(bytes);
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }
            return $"{StringTable.qf()}{sb}{StringTable.qG()}";
        }

        /// <summary>Returns the app's local data folder, ensuring it exists.</summary>
        private static string ResolveLocalFolder()
        {
            try
            {
                // Any exception here, including from ApplicationData.Current, sends control to the
                // fallback below.
                string localFolder = ApplicationData.Current.LocalFolder.Path;
                if (!Directory.Exists(localFolder))
                {
                    Directory.CreateDirectory(localFolder);
                }
                return localFolder;
            }
            catch
            {
                // Fallback for unpackaged scenarios (where ApplicationData may throw).
                string fallbackRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Fallback path: a StringTable-named subfolder of the user's LocalApplicationData.
                string localFolder = Path.Combine(fallbackRoot, StringTable.kq());
                if (!Directory.Exists(localFolder))
                {
                    Directory.CreateDirectory(localFolder);
                }
                return localFolder;
            }
        }

        /// <summary>Returns the history folder inside the local folder, ensuring it exists.</summary>
        private static string ResolveHistoryFolder()
        {
            // Runs on every file-path lookup, so the folders are recreated if they were deleted
            // while the app ran.
            string localFolder = ResolveLocalFolder();
            string folderPath = Path.Combine(localFolder, FolderName);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // One-time migration of history files that older versions kept in the local folder root.
            MigrateLegacyRootFilesIfNeeded(localFolder, folderPath);

            return folderPath;
        }

        private static void MigrateLegacyRootFilesIfNeeded(string localFolder, string historyDir)
        {
            // Exchange returns the old value: only the first caller sees 0 and continues, and
            // every later caller sees 1 and returns, even if that first attempt failed.
            if (Interlocked.Exchange(ref sMigrationDone, 1) == 1)
            {
                return; // Already attempted this process run.
            }
            try
            {
                // Only files directly in the local folder that match the StringTable pattern are
                // considered.
                foreach (string file in Directory.EnumerateFiles(localFolder, StringTable.qH(), SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        string destPath = Path.Combine(historyDir, fileName);
                        // If no copy exists in the history folder, the file is moved there.
                        if (!File.Exists(destPath))
                        {
                            File.Move(file, destPath);
                            continue;
                        }
                        // If both copies exist, the one written more recently by UTC time is kept,
                        // and the root copy is deleted in either case.
                        DateTime legacyModified = File.GetLastWriteTimeUtc(file);
                        DateTime destModified = File.GetLastWriteTimeUtc(destPath);
                        if (legacyModified > destModified)
                        {
                            File.Copy(file, destPath, overwrite: true);
                        }
                        File.Delete(file);
                    }
                    catch
                    {
                        // Skip files that cannot be moved right now.
                    }
                }
            }
            catch
            {
                // Migration is best-effort; failures are non-fatal.
            }
        }

        /// <summary>
        /// Every call goes through ResolveHistoryFolder, so the migration has run before any
        /// history file is read or written.
        /// </summary>
        private static string ResolveFilePath(string fileName)
        {
            string historyDir = ResolveHistoryFolder();
            return Path.Combine(historyDir, fileName);
        }

        private static async Task<HistoryFile> ReadFileAsync(string deviceId)
        {
            try
            {
                // The upper-cased key is tried first; an exact-casing name is only looked for when
                // that file is absent.
                string fileName = ComputeFileKey(deviceId);
                string filePath = ResolveFilePath(fileName);
                if (!File.Exists(filePath))
                {
                    // Files saved before the key was upper-cased are named from the id's own casing.
                    filePath = ResolveFilePath(ComputeFileKey(deviceId, exactCasing: true));
                }
                if (!File.Exists(filePath))
                {
                    // A missing file gives an empty, unsaved history; nothing is written until a
                    // sample or merge saves it.
                    return new HistoryFile { Version = CurrentFileVersion, Key = deviceId, Samples = new List<BatteryHistorySample>() };
                }

                string json = await File.ReadAllTextAsync(filePath);
                // Settings match SaveFileAsync (camelCase), so saved files read back with the same
                // property names.
                HistoryFile? file = JsonSerializer.Deserialize<HistoryFile>(json, SerializerOptions());
                if (file is null)
                {
                    file = new HistoryFile { Version = CurrentFileVersion, Key = deviceId, Samples = new List<BatteryHistorySample>() };
                }

                // A file without a key or sample list is repaired in memory, so callers can rely
                // on both being non-null.
                if (file.Key is null)
                {
                    file.Key = deviceId;
                }
                if (file.Samples is null)
                {
                    file.Samples = new List<BatteryHistorySample>();
                }
                return file;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[BATTERY-HISTORY] Load failed for {deviceId}, error={ex.Message}");
                // Read or parse errors are logged and give an empty history for this key.
                return new HistoryFile { Version = CurrentFileVersion, Key = deviceId, Samples = new List<BatteryHistorySample>() };
            }
        }

        private static async Task SaveFileAsync(string deviceId, HistoryFile file)
        {
            // Saving always uses the upper-cased name; a file found under the exact-casing name is
            // written again under the upper-cased one, and the old file stays where it is.
            string fileName = ComputeFileKey(deviceId);
            string filePath = ResolveFilePath(fileName);
            string json = JsonSerializer.Serialize(file, SerializerOptions());
            // The whole file is rewritten on every save; the caller's semaphore keeps writes for
            // one key apart.
            await File.WriteAllTextAsync(filePath, json);
        }

        private static JsonSerializerOptions SerializerOptions()
        {
            // A new options object is built on each call; camelCase names and compact output
            // define the on-disk format.
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
        }

        /// <summary>Container written to/read from disk per device.</summary>
        private sealed class HistoryFile
        {
            /// <summary>
            /// Set to CurrentFileVersion when a history is created here; a loaded file keeps its
            /// stored value.
            /// </summary>
            public int Version { get; set; }

            /// <summary>
            /// The key given when the history was created, or the lookup key if the file had none;
            /// it is stored only and does not decide the file name.
            /// </summary>
            public string? Key { get; set; }

            /// <summary>
            /// Kept in ascending time order by RecordSampleAsync and LinkAliasAsync.
            /// </summary>
            public List<BatteryHistorySample> Samples { get; set; } = new();
        }
    }
}
