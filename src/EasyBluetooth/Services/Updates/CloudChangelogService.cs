/*
 * Downloads the changelog JSON over HTTP and parses it. On success it writes the downloaded text
 * to changelog.json under the local data root, and TryLoadCachedAsync reads that same file back.
 * Both methods return null instead of throwing for the failures they catch, so a caller can try a
 * refresh and fall back to the cache.
 */
using System.Text.Json;
using App.Taskbar;

namespace EasyBluetooth.Services.Updates;

/// <summary>
/// Downloads the changelog and keeps the last good copy in the local data folder.
/// </summary>
public sealed class CloudChangelogService
{
    /// <summary>
    /// One static client is shared by every instance, with a 15-second timeout.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly UpdateConfigurationService _configuration;

    public CloudChangelogService(UpdateConfigurationService configuration)
    {
        _configuration = configuration;
    }

    private static string CachePath => Path.Combine(AppDataPaths.GetLocalDataRoot(), "changelog.json");

    /// <summary>Downloads and caches the changelog; null when none is configured or on any failure.</summary>
    public async Task<ChangelogRoot?> TryRefreshCacheAsync(CancellationToken cancellationToken = default)
    {
        string url = _configuration.GetChangelogUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // A cancellation escapes the filter below only when the caller's token requested it. An
        // HttpClient timeout also throws OperationCanceledException but leaves the token unset, so
        // it is logged and null is returned.
        try
        {
            string json = await HttpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            ChangelogRoot? root = JsonSerializer.Deserialize<ChangelogRoot>(json);
            // A document without a "releases" list is rejected before the write, so it never
            // replaces the last good cached copy.
            if (root?.Releases == null)
            {
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // The raw downloaded text is stored, not a re-serialized object, and only after
            // parsing has succeeded.
            await File.WriteAllTextAsync(CachePath, json, cancellationToken).ConfigureAwait(false);
            return root;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            Logger.Warn("Changelog refresh failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The cached changelog; null when there is none or it cannot be read.</summary>
    public async Task<ChangelogRoot?> TryLoadCachedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return null;
            }
            await using FileStream stream = File.OpenRead(CachePath);
            return await JsonSerializer.DeserializeAsync<ChangelogRoot>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
