/*
 * Downloads announcements from a configured endpoint and accepts either a wrapped response or a
 * bare JSON array. A successful parse is mirrored into a local cache file, and a second file keeps
 * the ids of dismissed announcements. Both files sit under the local application data folder, and
 * every file read and write takes one static lock. Errors are absorbed: fetching returns null,
 * loaders return empty collections and writers do nothing. The paths, lock and cache are static,
 * so all instances share the same files.
 */
using System.Text.Json;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using Localization;

namespace Localization2;

public sealed class AnnouncementRepository
{
    private readonly UpdateConfigurationService _configuration;
    private readonly HttpClient _httpClient;

    public AnnouncementRepository(UpdateConfigurationService configuration)
    {
        _configuration = configuration;
        _httpClient = new HttpClient();
    }

    public async Task<IReadOnlyList<BluetoothAnnouncement>?> FetchAsync(CancellationToken cancellationToken = default)
    {
        // A blank endpoint returns null without any request and leaves the cache as it is.
        var endpoint = _configuration.GetBluetoothAnnouncementsUrl();
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return null;
        }

        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
            // A non-success status throws here and is caught below. The caller gets null and the
            // previous cache stays in place.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var remoteAnnouncements = ParseAnnouncements(content);
            // Null means the body could not be parsed or the wrapped code was not 200, and the
            // cache is then left alone. A blank body parses to an empty list and does overwrite
            // the cache.
            if (remoteAnnouncements is null)
            {
                return null;
            }
            SaveCache(remoteAnnouncements);
            return remoteAnnouncements;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, because `catch (Exception)` catches
            // `OperationCanceledException`. It is logged and yields null instead of propagating.
            Logger.Warn(StringTable.Coa() + ex.Message, StringTable.CoB(), StringTable.Cob());
            return null;
        }
    }

    /// <summary>
    /// Returns the last saved list. A missing file, blank content or invalid JSON all yield an
    /// empty list.
    /// </summary>
    public IReadOnlyList<BluetoothAnnouncement> LoadCachedAnnouncements()
    {
        try
        {
            var content = ReadFile(_announcementCachePath);
            if (string.IsNullOrWhiteSpace(content))
            {
                return [];
            }

            var items = JsonSerializer.Deserialize<List<BluetoothAnnouncement>>(content, _jsonOptions);
            return items ?? [];
        }
        catch
        {
            return [];
        }
    }

    public HashSet<long> LoadDismissedIds()
    {
        try
        {
            var content = ReadFile(_notifiedIdsPath);
            if (string.IsNullOrWhiteSpace(content))
            {
                return [];
            }
            var items = JsonSerializer.Deserialize<List<long>>(content, _jsonOptions) ?? [];
            // Non-positive ids are dropped and duplicates collapse into the set.
            return items.Where(x => x > 0).ToHashSet();
        }
        catch
        {
            return [];
        }
    }

    public bool IsDismissed(long announcementId)
    {
        if (announcementId <= 0)
        {
            return false;
        }
        // The dismissed-ids file is read again on every call.
        return LoadDismissedIds().Contains(announcementId);
    }

    public void MarkDismissed(long announcementId)
    {
        try
        {
            if (announcementId <= 0)
            {
                return;
            }

            var notified = LoadDismissedIds();
            // `Add` returns false for an id already stored, so repeat dismissals skip the write.
            if (!notified.Add(announcementId))
            {
                return;
            }

            // Sorting the ids ascending makes the file content independent of hash-set order.
            var content = JsonSerializer.Serialize(notified.OrderBy(x => x).ToList(), _jsonOptions);
            WriteFile(_notifiedIdsPath, content);
        }
        catch
        {
        }
    }

    private static void SaveCache(List<BluetoothAnnouncement> announcements)
    {
        try
        {
            var content = JsonSerializer.Serialize(announcements ?? [], _jsonOptions);
            WriteFile(_announcementCachePath, content);
            // The timestamp is updated only after the write succeeds. If `WriteFile` throws, the
            // catch skips this line.
            AppSettings.AnnouncementCacheUpdatedAtUtcUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch
        {
        }
    }

    private static List<BluetoothAnnouncement>? ParseAnnouncements(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return [];
        }

        try
        {
            // The wrapped shape is tried first. If it deserializes, its `Code` alone decides the
            // result, and the bare-array parse is not tried. A bare array cannot deserialize into
            // this object type and throws, which falls through to the second attempt.
            var standardResponse = JsonSerializer.Deserialize<ApiResponse<List<BluetoothAnnouncement>>>(content, _jsonOptions);
            if (standardResponse is not null)
            {
                return standardResponse.Code == 200 && standardResponse.Data is not null
                    ? standardResponse.Data
                    : null;
            }
        }
        catch
        {
        }

        try
        {
            // A body holding just the JSON literal null yields null here.
            return JsonSerializer.Deserialize<List<BluetoothAnnouncement>>(content, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static string ReadFile(string path)
    {
        try
        {
            lock (_syncRoot)
            {
                // Holding the same lock as `WriteFile` keeps a read from running while a write is
                // in progress within this process.
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void WriteFile(string path, string content)
    {
        lock (_syncRoot)
        {
            // `CreateDirectory` creates any missing parent folders and does nothing if the folder
            // already exists.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Exceptions are not caught here. Both callers wrap this call in their own try blocks.
            File.WriteAllText(path, content ?? string.Empty);
        }
    }

    private static readonly object _syncRoot = new();
    /// <summary>
    /// Both path segments come from `StringTable`, and each file path is combined from this
    /// directory.
    /// </summary>
    private static readonly string _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.kq(), StringTable.GetString78());
    private static readonly string _announcementCachePath = Path.Combine(_dataDirectory, StringTable.bGq());
    private static readonly string _notifiedIdsPath = Path.Combine(_dataDirectory, StringTable.bGR());
    /// <summary>
    /// Case-insensitive matching lets JSON property names in any casing bind to the model
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>
/// Response envelope in which `Code` 200 together with non-null `Data` counts as success.
/// </summary>
public sealed class ApiResponse<T>
{
    public int Code { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
}
