using Localization;

namespace Core;

/// <summary>
/// In-memory cache of battery levels keyed by id, loaded lazily through the read
/// callback and written back as a whole through the write callback.
///
/// <para>The stored time is the reading's capture time, and a sample only
/// replaces an older one for the same key.</para>
///
/// <para>Stored data that cannot be read is handed to the backup callback
/// before the next write replaces it.</para>
/// </summary>
internal sealed class LevelCache
{
    private Func<string?> _read;
    private Action<string> _write, _backup, _warn;
    private readonly object _sync;
    private readonly Dictionary<string, LevelSample> _samples;
    private bool _loaded, _readFailed, _dirty, _warned;
    private string? _unreadableJson;

    public LevelCache(
        Func<string?> read, Action<string> write,
        Action<string> backup, Action<string> warn)
    {
        _read = read;
        _write = write;
        _backup = backup;
        _warn = warn;
        _sync = new();
        _samples = new(StringComparer.OrdinalIgnoreCase);
    }

    private void ReportFailure(Exception exception)
    {
        if (_warned)
            return;

        _warned = true;
        _warn(StringTable.wx() + exception.GetType().Name + StringTable.Pz() + exception.Message);
    }

    private void EnsureLoaded(bool reload = false)
    {
        // After a first load, only Set asks for a reload, and only when the last read threw; Get
        // never retries.
        if (_loaded && (!reload || !_readFailed))
            return;

        _loaded = true;
        string? json;
        try
        {
            json = _read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // While reads fail, Set skips writing, so an empty cache never overwrites stored data
            // it could not read.
            _readFailed = true;
            this.ReportFailure(ex);
            return;
        }
        _readFailed = false;
        if (string.IsNullOrWhiteSpace(json))
            return;

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new System.Text.Json.JsonException(StringTable.wY());

            foreach (var property in document.RootElement.EnumerateObject())
            {
                var entry = property.Value;
                if (string.IsNullOrWhiteSpace(property.Name)
                    || entry.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !entry.TryGetProperty(StringTable.wy(), out var levelElement)
                    || levelElement.ValueKind != System.Text.Json.JsonValueKind.Number
                    || !levelElement.TryGetInt32(out int level)
                    || level is < 0 or > 100
                    || !entry.TryGetProperty(StringTable.wZ(), out var timeElement)
                    || timeElement.ValueKind != System.Text.Json.JsonValueKind.String
                    || !timeElement.TryGetDateTimeOffset(out var sampleTime)
                    || sampleTime == default)
                {
                    // One bad entry marks the whole source for backup, but the valid entries are
                    // still loaded.
                    _unreadableJson = json;
                    continue;
                }

                // Duplicate keys differing only in case collapse into one entry, and the newest
                // time wins.
                if (!_samples.TryGetValue(property.Name, out var existing) || existing.SampleTime < sampleTime)
                    _samples[property.Name] = new(level, sampleTime);
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Preserve the exact unreadable source before this cache's next write
            // replaces it. Newer readings still win.
            _unreadableJson = json;
            this.ReportFailure(ex);
        }
    }

    /// <summary>The cached sample for this exact key, or null if none is
    /// recorded.</summary>
    public LevelSample? Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        lock (_sync)
        {
            this.EnsureLoaded();
            return _samples.TryGetValue(key, out var sample) ? sample : null;
        }
    }

    /// <summary>
    /// <para>Stores a level for this key at the reading's capture time, keeping
    /// the newer sample, and writes the whole cache back. Blank keys,
    /// out-of-range levels and default times are ignored.</para>
    /// </summary>
    public void Set(string key, int level, DateTimeOffset sampleTime)
    {
        if (string.IsNullOrWhiteSpace(key) || level is < 0 or > 100
            || sampleTime == default)
            return;

        lock (_sync)
        {
            this.EnsureLoaded(true);

            if (!_samples.TryGetValue(key, out var existing) || existing.SampleTime < sampleTime)
            {
                // The time is stored in UTC, so later string comparisons and writes use one
                // offset.
                _samples[key] = new(level, sampleTime.ToUniversalTime());
                _dirty = true;
            }

            // A sample that is not newer still triggers a write if an earlier write failed and
            // left the cache dirty.
            if (!_dirty || _readFailed) return;

            try
            {
                if (_unreadableJson is not null)
                {
                    // The unreadable text is backed up once, before the first overwrite; if the
                    // backup throws, nothing is written and a later Set retries.
                    _backup(_unreadableJson);
                    _unreadableJson = null;
                }

                using var stream = new MemoryStream();
                using (var json = new System.Text.Json.Utf8JsonWriter(stream))
                {
                    json.WriteStartObject();
                    foreach (var item in _samples)
                    {
                        json.WriteStartObject(item.Key);
                        json.WriteNumber(StringTable.wy(), item.Value.Level);
                        json.WriteString(StringTable.wZ(), item.Value.SampleTime);
                        json.WriteEndObject();
                    }
                    json.WriteEndObject();
                }
                _write(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
                _dirty = false;
                // A successful write rearms the warning, so the next failure is reported again.
                this._warned = false;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                this.ReportFailure(ex);
            }
        }
    }

    public void CopyEntries(string fromKey, string toKey)
    {
        // Each suffix is copied separately, and each copy goes through Set, so an older sample
        // never replaces a newer one at the target.
        foreach (string item in new[] { StringTable.hx(), StringTable.wz(), StringTable.XA(), StringTable.Xa() })
        {
            var sample = this.Get(fromKey + item);
            if (sample is not null)
                this.Set(toKey + item, sample.Level, sample.SampleTime);
        }
    }

    internal sealed record LevelSample(int Level, DateTimeOffset SampleTime);
}
