/*
 * Loads and saves a generic per-device state object as indented JSON, one file per device address
 * and profile id. The file name is a SHA-256 hex hash of the trimmed "address:profileId" text,
 * placed under a "WaveAudioStore" folder in the local data root. Loading never fails on a missing
 * or unreadable file; it returns a fresh state instead, and only cancellation escapes. Saving
 * writes a temp file first and then swaps it into place, so the previous store survives a failed
 * write, and the exception is rethrown after cleanup.
 */
using System.Text;
using System.Text.Json;
using System.Threading;
using App.Taskbar;
using EasyBluetooth.Services;

namespace Core;

public sealed partial class ProfileStorage
{
    public async Task<ProfileState<TProfile, TState>> LoadAsync<TProfile, TState>(
        string deviceAddress,
        string profileId,
        CancellationToken cancellationToken = default)
        where TProfile : class
        where TState : class
    {
        var filePath = GetStoreFilePath(deviceAddress, profileId);
        // A missing file yields a fresh state: empty SelectedProfileId, null brightness and state,
        // and an empty Profiles list.
        if (!File.Exists(filePath))
        {
            return new ProfileState<TProfile, TState>();
        }

        try
        {
            await using var input = File.OpenRead(filePath);
            // A file holding only the JSON literal null deserializes to null, so it also falls
            // back to a fresh state.
            return await JsonSerializer.DeserializeAsync<ProfileState<TProfile, TState>>(
                       input,
                       SerializerOptionsValue,
                       cancellationToken)
                   .ConfigureAwait(false) ?? new ProfileState<TProfile, TState>();
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of being treated as a damaged store.
            throw;
        }
        catch (Exception ex)
        {
            // Any other read or parse failure is logged and swallowed, so a corrupt file reads as
            // an empty store until the next save overwrites it.
            Logger.LogWarning(
                $"WaveAudioSessionService failed to load store. StorePath={filePath}, Error={ex.Message}");
            return new ProfileState<TProfile, TState>();
        }
    }

    public async Task SaveAsync<TProfile, TState>(
        string deviceAddress,
        string profileId,
        ProfileState<TProfile, TState> stateToSave,
        CancellationToken cancellationToken = default)
        where TProfile : class
        where TState : class
    {
        if (stateToSave == null)
        {
            throw new ArgumentNullException(nameof(stateToSave));
        }

        var filePath = GetStoreFilePath(deviceAddress, profileId);
        var directoryPath = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // on every save.
            Directory.CreateDirectory(directoryPath);
        }

        // The real file is touched only after serialization has fully finished, so an exception
        // mid-write leaves the old content in place.
        var tempFilePath = filePath + ".tmp";

        try
        {
            await using (var output = File.Create(tempFilePath))
            {
                await JsonSerializer.SerializeAsync(output, stateToSave, SerializerOptionsValue, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (File.Exists(filePath))
            {
                // File.Replace needs an existing destination and File.Move fails when one exists,
                // which is why the two cases are split; the null backup path keeps no backup copy.
                File.Replace(tempFilePath, filePath, null);
            }
            else
            {
                File.Move(tempFilePath, filePath);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cleanup is best effort: an error while deleting the temp file is ignored so the
            // original exception is still rethrown. On cancellation this block is skipped and the
            // temp file stays, to be overwritten by the next File.Create.
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch
            {
            }

            Logger.LogWarning(
                $"WaveAudioSessionService failed to save store. StorePath={filePath}, Error={ex.Message}");
            throw;
        }
    }

    private static string GetStoreFilePath(string deviceAddress, string profileId)
    {
        // Null, empty and whitespace-only values all throw here, before any path is built.
        if (string.IsNullOrWhiteSpace(deviceAddress))
        {
            throw new ArgumentException("typeName cannot be empty.", nameof(deviceAddress));
        }

        if (string.IsNullOrWhiteSpace(profileId))
        {
            throw new ArgumentException("WhisperTargetDeviceId cannot be empty.", nameof(profileId));
        }

        var rootDirectory = Path.Combine(AppDataPaths.GetLocalDataRoot(), "WaveAudioStore");
        // Example: address "AA:BB " and profile " p1" become "AA:BB:p1", hashed to 64 lowercase
        // hex characters plus ".json". The colon-free fixed-length name is valid on the file
        // system and stable for the same inputs.
        var stableName = ComputeSha256(deviceAddress.Trim() + ":" + profileId.Trim());
        return Path.Combine(rootDirectory, stableName + FileExtension);
    }

    private static string ComputeSha256(string value)
    {
        var valueBytes = System.Text.Encoding.UTF8.GetBytes(value);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(valueBytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private const string FileExtension = ".json";

    /// <summary>
    /// Apart from indentation these are default options, so property names are written as declared
    /// and matched case-sensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptionsValue = new()
    {
        WriteIndented = true
    };
}

/// <summary>
/// The whole object is what one store file holds; the caller picks the profile and state types.
/// </summary>
public sealed class ProfileState<TProfile, TState>
    where TProfile : class
    where TState : class
{
    public string SelectedProfileId { get; set; } = string.Empty;
    public int? LastNonZeroBrightnessPercent { get; set; }
    public TState? LastKnownState { get; set; }
    public List<TProfile> Profiles { get; set; } = [];
}
