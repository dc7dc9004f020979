/*
 * Turns an MP3, WAV, M4A or WMA file into a 16 kHz mono 16-bit PCM WAV voice pack, saves it in the
 * app data folder and returns a VoicePackModel describing it. CreateVoicePackAsync checks the
 * file, opens it with LoadAudioFile, then passes the stream through ConvertSampleFormat for
 * channel mixing and resampling, and writes the result into an in-memory WAV. Duration and size
 * limits depend on AuthService.IsVip. When the source is over a limit, the optional callback must
 * confirm a trim or the call fails. DeleteVoicePackFile removes a saved file by the generated name
 * kept in the model.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Properties;

namespace Core;

/// <summary>
/// 语音包音频处理工具
/// </summary>
public static class VoicePackConverter
{
    /// <summary>
    /// 目标采样率
    /// </summary>
    private const int TargetSampleRate = 16000;

    /// <summary>
    /// 目标位深度
    /// </summary>
    private const int TargetBitsPerSample = 16;

    /// <summary>
    /// 目标声道数（单声道）
    /// </summary>
    private const int TargetChannels = 1;

    /// <summary>
    /// 最大音频时长（秒）
    /// </summary>
    private const double MaxDurationSeconds = 3.0;

    /// <summary>
    /// 最大文件大小（字节）
    /// </summary>
    private const long MaxFileSizeBytes = 200 * 1024;

    /// <summary>
    /// VIP最大音频时长（秒）
    /// </summary>
    private const double VipMaxDurationSeconds = 10.0;

    /// <summary>
    /// VIP最大文件大小（字节）
    /// </summary>
    private const long VipMaxFileSizeBytes = 1024 * 1024;

    /// <summary>
    /// 支持的音频格式
    /// </summary>
    private static readonly string[] SupportedExtensions = [".mp3", ".wav", ".m4a", ".wma"];

    /// <summary>
    /// 验证文件是否为支持的音频格式
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <returns>如果是支持的格式返回true，否则返回false</returns>
    public static bool IsSupportedAudioFile(string filePath)
    {
        // A null or empty path, or one that does not exist on disk, is rejected before the
        // extension is looked at.
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        if (!File.Exists(filePath))
        {
            return false;
        }

        // Lowercasing makes the match case-insensitive, so a name ending in .MP3 is accepted.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return SupportedExtensions.Contains(extension);
    }

    /// <summary>
    /// 处理音频文件，生成VoicePackModel
    /// </summary>
    /// <param name="filePath">原始音频文件路径</param>
    /// <param name="trimConfirmCallback">裁剪确认回调（询问用户是否裁剪）</param>
    /// <returns>处理结果，包含VoicePackModel</returns>
    /// <exception cref="InvalidOperationException">音频处理失败</exception>
    public static async Task<VoicePackModel> CreateVoicePackAsync(string filePath, BatteryProbeDelegate? trimConfirmCallback = null)
    {
        // Unsupported or missing files fail here, before any work moves to the thread pool.
        if (!IsSupportedAudioFile(filePath))
        {
            throw new InvalidOperationException(Strings.VoicePack.FileNotExist);
        }

        // Decoding, conversion and the file write run inside Task.Run so the caller is not
        // blocked; the lambda is async only because the trim callback is awaited.
        return await Task.Run(async () =>
        {
            // 检测用户是否为VIP
            var isVip = AuthService.IsVip;
            // 根据VIP身份使用不同的时长和大小限制
            var maxDuration = isVip ? VipMaxDurationSeconds : MaxDurationSeconds;
            // Non-VIP users get 3 s and 200 KB (204800 bytes), VIP users get 10 s and 1 MB
            // (1048576 bytes).
            var maxFileSize = isVip ? VipMaxFileSizeBytes : MaxFileSizeBytes;

            var shouldTrim = false;
            var fileName = Path.GetFileName(filePath);

            double originalDurationSeconds;
            byte[] wavBytes;
            try
            {
                // 1. 读取音频文件
                var reader = LoadAudioFile(filePath);
                if (reader == null)
                {
                    throw new InvalidOperationException(Strings.VoicePack.AudioUnknownFormat);
                }

                Logger.Info($"{Strings.VoicePack.AudioOriginalParams}{reader.WaveFormat.SampleRate}Hz/{reader.WaveFormat.Channels}ch/{reader.WaveFormat.BitsPerSample}bit)");

                // Duration is read from the source stream before conversion, and it decides
                // whether a trim is needed.
                originalDurationSeconds = reader.TotalTime.TotalSeconds;
                Logger.Info($"{Strings.VoicePack.AudioDuration}{originalDurationSeconds:F2}{Strings.VoicePack.Seconds})");

                // 2. 转换为16kHz单声道16bit PCM WAV
                var sampleProvider = ConvertSampleFormat(reader);

                var wavStream = new MemoryStream();
                var targetFormat = new WaveFormat(TargetSampleRate, TargetBitsPerSample, TargetChannels);
                // The writer's format must match the bytes ToWaveProvider16 produces later (16000
                // Hz, 16-bit, one channel), because those bytes are written unchanged.
                var waveWriter = new WaveFileWriter(wavStream, targetFormat);

                // 检查是否需要裁剪，如果需要则询问用户
                var needsTrim = originalDurationSeconds > maxDuration;
                // The estimated output size is seconds times 32000 bytes, without the WAV header.
                // A 5 s clip gives 160000 bytes (156 KB) and 3 s gives 96000, so under the non-VIP
                // limits only the duration check can trip.
                var originalSizeBytes = (long)(originalDurationSeconds * TargetSampleRate * 2); // 16bit单声道
                var needsTrimBySize = originalSizeBytes > maxFileSize;

                if (needsTrim || needsTrimBySize)
                {
                    // 标记需要裁剪
                    shouldTrim = true;

                    // 询问用户是否裁剪
                    var trimReason = needsTrim && needsTrimBySize
                        ? Strings.VoicePack.TrimReasonBoth
                        : needsTrim
                            ? Strings.VoicePack.TrimReasonDuration
                            : Strings.VoicePack.TrimReasonSize;

                    Logger.Warning($"{Strings.VoicePack.TrimRequired}{trimReason}{Strings.VoicePack.TrimOriginalDuration}{originalDurationSeconds:F2}{Strings.VoicePack.TrimMaxDuration}{maxDuration:F2}{Strings.VoicePack.TrimEstimatedSize}{originalSizeBytes / 1024}{Strings.VoicePack.TrimMaxSize}{maxFileSize / 1024}KB)");

                    // 如果没有回调，视为取消
                    var trimConfirmed = false;
                    if (trimConfirmCallback != null)
                    {
                        // The callback gets the reason text, the source and allowed durations, and
                        // the estimated and allowed sizes. It must return true to go on; a null
                        // callback counts as a refusal.
                        trimConfirmed = await trimConfirmCallback(trimReason, originalDurationSeconds, maxDuration, originalSizeBytes, maxFileSize);
                    }

                    if (!trimConfirmed)
                    {
                        // Streams are released here because the throw below skips the disposals at
                        // the end of the try block. The catch below then wraps this exception, so
                        // its message gains the conversion-failed prefix.
                        waveWriter.Dispose();
                        wavStream.Dispose();
                        reader.Dispose();
                        Logger.Info(Strings.VoicePack.TrimCancelled);
                        throw new InvalidOperationException(Strings.VoicePack.TrimCancelledByUser);
                    }

                    Logger.Info(Strings.VoicePack.TrimConfirmed);
                }

                // 使用较小的缓冲区以便更精确地控制时长
                var buffer = new byte[32000]; // 16kHz * 16bit * 1ch / 8 = 32KB per second
                long totalBytesWritten = 0;
                // The byte cap uses the same 32000 bytes per second: 3 s allows 96000 bytes and 10
                // s allows 320000.
                var maxBytesAllowed = (long)(maxDuration * TargetSampleRate * 2); // 16bit单声道

                int sampleCount;
                // ToWaveProvider16 turns the float samples back into 16-bit PCM bytes, so each
                // Read fills the buffer with at most one second of audio.
                var waveProvider = sampleProvider.ToWaveProvider16();

                // Without a confirmed trim there is no cap, and the loop runs until the source is
                // used up; a Read may return fewer bytes than the buffer holds.
                while ((sampleCount = waveProvider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // 检查是否超过最大时长
                    if (shouldTrim && totalBytesWritten + sampleCount > maxBytesAllowed)
                    {
                        // 只写入剩余允许的字节数
                        sampleCount = (int)(maxBytesAllowed - totalBytesWritten);
                        // 确保字节数是2的倍数（16bit = 2字节）
                        sampleCount = sampleCount - (sampleCount % 2);
                        // For a 3.5 s non-VIP clip, three full reads reach exactly 96000 bytes.
                        // The fourth read would pass the cap, so the remainder is 0 and the loop
                        // stops without writing.
                        if (sampleCount <= 0)
                        {
                            break;
                        }
                        // Only the bytes up to the cap are written, rounded down to an even count
                        // so that no half sample remains, and the loop then ends.
                        waveWriter.Write(buffer, 0, sampleCount);
                        Logger.Info($"{Strings.VoicePack.AudioTrimmed}{maxDuration:F2}{Strings.VoicePack.Seconds})");
                        break;
                    }

                    waveWriter.Write(buffer, 0, sampleCount);
                    totalBytesWritten += sampleCount;
                }

                // Disposing the writer first lets it fill in the WAV header lengths before the
                // bytes are copied out of the memory stream.
                waveWriter.Dispose();
                wavBytes = wavStream.ToArray();
                wavStream.Dispose();
                reader.Dispose();

                Logger.Info($"{Strings.VoicePack.AudioConvertSuccess}{wavBytes.Length}{Strings.VoicePack.Bytes}/{wavBytes.Length / 1024}KB)");
            }
            catch (Exception ex)
            {
                Logger.Error($"{Strings.VoicePack.AudioConvertFailed}{ex.Message}", ex);
                // Any failure in the block, including load errors and the user's refusal to trim,
                // reaches the caller as InvalidOperationException with the original as the inner
                // exception.
                throw new InvalidOperationException($"{Strings.VoicePack.AudioConvertFailed}{ex.Message}", ex);
            }

            // 3. 验证文件大小是否符合要求
            if (wavBytes.Length > maxFileSize)
            {
                // This check uses the real byte length after any trim, header included.
                var limitText = isVip ? Strings.VoicePack.Limit1MB : Strings.VoicePack.Limit200KB;
                // The limit is shown in KB below 1048576 bytes and in MB otherwise, so 204800
                // prints as 200KB and 1048576 as 1MB.
                throw new InvalidOperationException($"{Strings.VoicePack.FileTooLarge}{(maxFileSize < 1048576 ? $"{maxFileSize / 1024}KB" : $"{maxFileSize / 1048576}MB")}: {limitText}，{Strings.VoicePack.Current}{wavBytes.Length / 1024}KB");
            }

            // 计算实际时长
            var actualDuration = (double)wavBytes.Length / (TargetSampleRate * 2);
            // The actual duration logged here divides the whole WAV length, header included, by
            // 32000 bytes per second.
            Logger.Info($"{Strings.VoicePack.AudioProcessComplete}{originalDurationSeconds:F2}{Strings.VoicePack.Seconds} -> {actualDuration:F2}{Strings.VoicePack.Seconds} ({Strings.VoicePack.LimitText}{maxDuration:F2}{Strings.VoicePack.Seconds})");

            // 4. 创建VoicePackModel
            var voicePackModel = new VoicePackModel
            {
                Name = Path.GetFileNameWithoutExtension(fileName),
                FileName = $"{Guid.NewGuid()}.wav",
                OriginalFileName = fileName,
                Duration = actualDuration,
                FileSize = wavBytes.Length
            };

            // 5. 保存到本地文件
            var fullPath = AppDataPaths.GetAppDataPath(voicePackModel.FileName);
            // The GUID-based FileName keeps saved files apart even when two sources share a name,
            // while Name and OriginalFileName keep the user's file name. WriteAllBytes replaces
            // any file already at that path.
            File.WriteAllBytes(fullPath, wavBytes);

            Logger.Info($"{Strings.VoicePack.AudioSaved}{voicePackModel.FileName}{Strings.VoicePack.SavedDurationLabel}{voicePackModel.FormattedDuration}{Strings.VoicePack.SavedSizeLabel}{voicePackModel.FormattedFileSize}{Strings.VoicePack.StringAt687}");

            return voicePackModel;
        });
    }

    /// <summary>
    /// 加载音频文件
    /// 支持 MP3、WAV、M4A（AAC）、WMA等格式
    /// </summary>
    /// <param name="filePath">音频文件路径</param>
    /// <returns>音频数据流</returns>
    private static WaveStream LoadAudioFile(string filePath)
    {
        // Only the extensions listed in SupportedExtensions have a reader, and the default branch
        // throws for anything else.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        try
        {
            switch (extension)
            {
                // MP3 frames are decoded with the Windows ACM codec through the decompressor
                // factory passed to Mp3FileReaderBase.
                case ".mp3":
                    // MP3使用ACM解压器解码
                    return new Mp3FileReaderBase(filePath, waveFormat => new AcmMp3FrameDecompressor(waveFormat));
                case ".wav":
                    return new WaveFileReader(filePath);
                case ".m4a":
                case ".wma":
                    // M4A/WMA使用MediaFoundationReader
                    try
                    {
                        // A Media Foundation failure is logged as a warning and replaced by the
                        // CannotReadAudio message. The outer catch then logs it again as an error
                        // before rethrowing.
                        return new MediaFoundationReader(filePath);
                    }
                    catch (Exception readerEx)
                    {
                         Logger.Warning($"MediaFoundationReader Failed: {readerEx.Message}");
                         throw new InvalidOperationException(Strings.VoicePack.CannotReadAudio);
                    }
                default:
                    throw new InvalidOperationException($"{Strings.VoicePack.UnsupportedAudioFormat}{extension}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"{Strings.VoicePack.LoadAudioFileFailed}{ex.Message}", ex);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// 转换采样格式为16kHz单声道16bit PCM
    /// </summary>
    /// <param name="reader">原始音频数据流</param>
    /// <returns>转换后的采样提供者</returns>
    private static ISampleProvider ConvertSampleFormat(WaveStream reader)
    {
        var sourceFormat = reader.WaveFormat;
        var targetFormat = new WaveFormat(TargetSampleRate, TargetChannels);

        Logger.Info($"{Strings.VoicePack.AudioSourceFormat}{sourceFormat.SampleRate}Hz/{sourceFormat.Channels}ch)");
        Logger.Info($"{Strings.VoicePack.AudioTargetFormat}{targetFormat.SampleRate}Hz/{targetFormat.Channels}ch)");

        // Processing continues on 32-bit float samples, so mixing and resampling can be chained.
        var sampleProvider = reader.ToSampleProvider();

        // 1. 多声道转单声道（如果需要），保持原始音量
        if (sourceFormat.Channels != TargetChannels)
        {
            // Left and right are added into one channel at full gain, so the resampler after this
            // step handles a single channel.
            sampleProvider = new StereoToMonoSampleProvider(sampleProvider)
            {
                LeftVolume = 1.0f,
                RightVolume = 1.0f
            };
            Logger.Info(Strings.VoicePack.AudioToMono);
        }

        // 2. 重采样到16kHz
        if (sampleProvider.WaveFormat.SampleRate != TargetSampleRate)
        {
            // The rate is read from the current provider, which still carries the source rate
            // after mixing; a 44100 Hz source is brought to 16000 Hz by the WDL resampler.
            sampleProvider = new WdlResamplingSampleProvider(sampleProvider, TargetSampleRate);
            Logger.Info($"{Strings.VoicePack.AudioResampled}{sampleProvider.WaveFormat.SampleRate}Hz)");
        }

        // The result is float mono at 16 kHz, and the caller converts it to 16-bit bytes.
        return sampleProvider;
    }

    /// <summary>
    /// 删除语音包文件
    /// </summary>
    public static void DeleteVoicePackFile(string fileName)
    {
        try
        {
            // fileName is resolved in the same app data folder used when saving, and a missing
            // file is skipped silently.
            var fullPath = AppDataPaths.GetAppDataPath(fileName);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                Logger.Info($"{Strings.VoicePack.Delete_DeletedFile}{fileName}");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and rethrown, so the caller still sees the failure.
            Logger.Error($"{Strings.VoicePack.Delete_Error}{ex.Message}", ex);
            throw;
        }
    }
}
