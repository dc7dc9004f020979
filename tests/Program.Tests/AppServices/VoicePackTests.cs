/*
 * Tests voice pack creation and storage. VoicePackConverter turns a WAV file into a stored clip,
 * asking a callback before trimming a too-long clip for free users, while VIP users keep the whole
 * clip. VoicePackStore keeps a pack list file in the app data folder and must not overwrite it
 * when it cannot read it. The tests change the static VIP flag, so the class shares the "App
 * service state" collection.
 */
using App.Controls;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using Localization;
using NAudio.Wave;
using Xunit;

namespace Program.Tests.AppServices;

[Collection("App service state")]
public class VoicePackTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own source file, written
    /// by the constructor and removed by Dispose.
    /// </summary>
    private readonly string _source = Path.Combine(Path.GetTempPath(), $"voice-{Guid.NewGuid():N}.wav");

    public VoicePackTests()
    {
        // Five seconds of 44.1 kHz stereo: over the free limit (3 s), within the VIP one (10 s).
        using var writer = new WaveFileWriter(_source, new WaveFormat(44100, 16, 2));
        // 16-bit stereo takes 4 bytes per frame: 5 × 44100 × 4 = 882000 bytes of silence.
        writer.Write(new byte[5 * 44100 * 4], 0, 5 * 44100 * 4);
    }

    public void Dispose()
    {
        File.Delete(_source);
        // Resets VIP so a status set by one test cannot leak into the others.
        AuthService.SetVipStatus(false, null);
    }

    /// <summary>
    /// Opens the stored file, checks it is 16 kHz mono 16-bit, deletes it, and returns its length
    /// in seconds.
    /// </summary>
    private static double Stored(VoicePackModel pack)
    {
        double seconds;
        using (var stored = new WaveFileReader(AppDataPaths.GetAppDataPath(pack.FileName)))
        {
            Assert.Equal((16000, 1, 16), (stored.WaveFormat.SampleRate, stored.WaveFormat.Channels, stored.WaveFormat.BitsPerSample));
            seconds = stored.TotalTime.TotalSeconds;
        }
        VoicePackConverter.DeleteVoicePackFile(pack.FileName);
        return seconds;
    }

    [Fact]
    public async Task FreeTierTrimsToThreeSecondsOnlyWhenTheUserAgreesAndVipKeepsTheClip()
    {
        var asked = new List<(double Duration, double Max, long MaxSize)>();
        // The callback receives the clip length, the free limit and a size limit; returning true
        // agrees to the trim.
        VoicePackModel trimmed = await VoicePackConverter.CreateVoicePackAsync(_source, (_, duration, max, _, maxSize) =>
        {
            asked.Add((duration, max, maxSize));
            return Task.FromResult(true);
        });
        // The callback is asked once: 5 s of audio against a 3 s limit and 200 KiB.
        Assert.Equal((5.0, 3.0, 200 * 1024L), Assert.Single(asked));
        Assert.Equal(3.0, Stored(trimmed), 2);
        Assert.Equal(Path.GetFileName(_source), trimmed.OriginalFileName);

        // Declining, or passing no callback at all, refuses the over-long clip.
        await Assert.ThrowsAsync<InvalidOperationException>(() => VoicePackConverter.CreateVoicePackAsync(_source, (_, _, _, _, _) => Task.FromResult(false)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => VoicePackConverter.CreateVoicePackAsync(_source));

        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        // With VIP the callback must not be called; if it were, it would throw.
        VoicePackModel whole = await VoicePackConverter.CreateVoicePackAsync(_source, (_, _, _, _, _) => throw new InvalidOperationException("not asked"));
        Assert.Equal(5.0, Stored(whole), 1);
    }

    [Fact]
    public async Task MissingOrUnsupportedFileIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => VoicePackConverter.CreateVoicePackAsync(_source + ".missing.wav"));
        string ogg = Path.ChangeExtension(_source, ".ogg");
        // The same WAV bytes under an .ogg name.
        File.Copy(_source, ogg);
        try
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => VoicePackConverter.CreateVoicePackAsync(ogg));
        }
        finally
        {
            File.Delete(ogg);
        }
    }

    [Fact]
    public void UnreadablePackListIsNotOverwrittenAndIsReadAgainOnceRepaired()
    {
        // The pack list file, named by StringTable.aBx, in the app data folder.
        string file = Path.Combine(AppDataPaths.GetAppDataDirectory(), StringTable.aBx());
        var pack = new VoicePackModel { Name = "a", FileName = "a.pcm" };
        File.WriteAllText(file, "[{");
        try
        {
            // An unreadable list makes AddPack throw and leaves the file as it was.
            Assert.Throws<InvalidOperationException>(() => VoicePackStore.AddPack(pack));
            Assert.Equal("[{", File.ReadAllText(file));

            // Once the file holds an empty list, adding works and FindPackById returns the very
            // same instance.
            File.WriteAllText(file, "[]");
            VoicePackStore.AddPack(pack);
            Assert.Same(pack, VoicePackStore.FindPackById(pack.Id.ToString()));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
