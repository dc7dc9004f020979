/*
 * Plays audio files through one lazily created MediaPlayer kept in static fields shared by every
 * caller. EnsurePlayer builds the player and attaches ended and failed handlers that clear
 * IsPlaying and _currentFile and raise PlaybackStateChanged with false. Play maps a relative path
 * under the app data folder, while PlayFromPath takes a full path; both record the path in
 * _currentFile. Pause, Resume and TogglePlayPause use IsPlaying and _currentFile to choose between
 * pausing, resuming and loading a new file. Dispose drops the player, and the next call that needs
 * one creates a fresh one.
 */
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Storage;
using System;
using EasyBluetooth.Services;

namespace App.Controls
{
    public class VoicePlayer
    {
        private static MediaPlayer? _player;
        private static bool _initialized;
        /// <summary>
        /// Holds the exact string given to Play (relative) or PlayFromPath (full); comparisons are
        /// plain string equality, so one file given in the two forms counts as two different files.
        /// </summary>
        private static string? _currentFile;

        /// <summary>
        /// Raised from the MediaEnded and MediaFailed handlers, always with false; starting,
        /// pausing or resuming does not raise it, so listeners must read IsPlaying for those
        /// changes.
        /// </summary>
        public static event Action<bool>? PlaybackStateChanged;
        public static bool IsPlaying { get; private set; }
        /// <summary>
        /// Checking both _initialized and _player means a player cleared by Dispose is rebuilt,
        /// while an existing one is reused, so the handlers below are attached once per player and
        /// do not pile up.
        /// </summary>
        private static void EnsurePlayer()
        {
            if (_initialized && _player != null)
                return;

            // AutoPlay is off so assigning Source only loads the media; sound starts only on an
            // explicit Play call.
            _player = new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.Media,
                Volume = 1.0,
                IsLoopingEnabled = false,
                AutoPlay = false
            };

            _player.MediaEnded += (s, e) =>
            {
                Logger.Info("[VoicePlayer] Playback ended");
                IsPlaying = false;
                _currentFile = null;
                PlaybackStateChanged?.Invoke(false);
            };

            _player.MediaFailed += (s, e) =>
            {
                Logger.Info($"[VoicePlayer] Play failed: {e.ErrorMessage}", (Exception?)null);
                Logger.Info($"[VoicePlayer] Extended error: {e.ExtendedErrorCode}", (Exception?)null);
                IsPlaying = false;
                _currentFile = null;
                PlaybackStateChanged?.Invoke(false);
            };

            _initialized = true;
            Logger.Info("[VoicePlayer] MediaPlayer initialized");
        }

        #region Playback Methods

        /// <summary>
        /// Play audio from a file path.
        /// </summary>
        public static void Play(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Logger.Warn("[VoicePlayer] Play called with null/empty path");
                return;
            }

            try
            {
                EnsurePlayer();

                // _currentFile later keeps this relative form, not the full path.
                string fullPath = global::App.Taskbar.AppDataPaths.GetAppDataPath(filePath);
                Logger.Info($"[VoicePlayer] Relative path: {filePath}");
                Logger.Info($"[VoicePlayer] Full path: {fullPath}");
                
                // A missing file returns without touching IsPlaying or _currentFile, so whatever
                // was playing before keeps its state.
                if (!System.IO.File.Exists(fullPath))
                {
                    Logger.Info($"[VoicePlayer] File not found: {fullPath}", (Exception?)null);
                    return;
                }

                // Log the file size
                var fileInfo = new System.IO.FileInfo(fullPath);
                Logger.Info($"[VoicePlayer] File size: {fileInfo.Length} bytes");

                // The WinRT file lookup is awaited synchronously, so Play blocks its caller until
                // the StorageFile is obtained.
                var file = StorageFile.GetFileFromPathAsync(fullPath).GetAwaiter().GetResult();
                var source = MediaSource.CreateFromStorageFile(file);
                
                _player!.Source = source;
                Logger.Info($"[VoicePlayer] Volume: {_player.Volume}, AudioCategory: {_player.AudioCategory}");
                _player.Play();
                
                // IsPlaying turns true as soon as playback is requested; if the media then fails
                // to load, MediaFailed resets it to false.
                IsPlaying = true;
                _currentFile = filePath;
                Logger.Info($"[VoicePlayer] Play started: {filePath}");
            }
            catch (Exception ex)
            {
                // Flags are cleared here, but PlaybackStateChanged is not raised on this path.
                Logger.Info($"[VoicePlayer] Play failed: {ex.Message}", ex);
                Logger.Info($"[VoicePlayer] Stack: {ex.StackTrace}", (Exception?)null);
                IsPlaying = false;
                _currentFile = null;
            }
        }

        /// <summary>
        /// Pause playback.
        /// </summary>
        public static void Pause()
        {
            // _currentFile is kept so Resume can continue the same media from where it paused.
            if (_player != null && IsPlaying)
            {
                _player.Pause();
                IsPlaying = false;
                Logger.Info("[VoicePlayer] Paused");
            }
        }

        /// <summary>
        /// Resume playback.
        /// </summary>
        public static void Resume()
        {
            // Requiring _currentFile makes this do nothing after Stop, Dispose, the end of
            // playback or a failure; a new Play is needed then.
            if (_player != null && !IsPlaying && _currentFile != null)
            {
                _player.Play();
                IsPlaying = true;
                Logger.Info("[VoicePlayer] Resumed");
            }
        }

        /// <summary>
        /// Toggle play/pause for the specified file.
        /// </summary>
        public static bool TogglePlayPause(string filePath)
        {
            // Example: while A plays, toggling A pauses and returns false; toggling A again
            // resumes and returns true; toggling B calls Play(B) and returns true. True means
            // playback was requested, even if Play then finds no file.
            if (IsPlaying && _currentFile == filePath)
            {
                Pause();
                return false;
            }
            else
            {
                // After Stop or the end of playback _currentFile is null, so the same file is
                // loaded again from the start through Play.
                if (_currentFile != filePath)
                {
                    Play(filePath);
                }
                else
                {
                    Resume();
                }
                return true;
            }
        }

        /// <summary>
        /// Check if a specific file is currently playing.
        /// </summary>
        public static bool IsPlayingFile(string filePath)
        {
            return IsPlaying && _currentFile == filePath;
        }

        /// <summary>
        /// Play audio from a full path (for single-file publish).
        /// </summary>
        public static void PlayFromPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                Logger.Warn("[VoicePlayer] PlayFromPath called with null/empty path");
                return;
            }

            try
            {
                EnsurePlayer();

                if (!System.IO.File.Exists(fullPath))
                {
                    Logger.Info($"[VoicePlayer] File not found: {fullPath}", (Exception?)null);
                    return;
                }

                // Like Play, this sets IsPlaying and _currentFile (here to the full path), so
                // Pause, Resume and TogglePlayPause see audio started here.
                var file = StorageFile.GetFileFromPathAsync(fullPath).GetAwaiter().GetResult();
                var source = MediaSource.CreateFromStorageFile(file);

                _player!.Source = source;
                _player.Play();
                IsPlaying = true;
                _currentFile = fullPath;
                Logger.Info($"[VoicePlayer] Playing from path: {fullPath}");
            }
            catch (Exception ex)
            {
                // Unlike Play, this catch leaves IsPlaying and _currentFile as they were.
                Logger.Info($"[VoicePlayer] Play failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Stop playback completely.
        /// </summary>
        public static void Stop()
        {
            if (_player != null)
            {
                // Only pauses the player; clearing _currentFile is what makes later Resume calls
                // do nothing.
                _player.Pause();
                IsPlaying = false;
                _currentFile = null;
                Logger.Info("[VoicePlayer] Stopped");
            }
        }

        /// <summary>
        /// Set the playback volume (0.0 to 1.0).
        /// </summary>
        public static void SetVolume(double volume)
        {
            // Creating the player here lets the volume be set before any playback; a player
            // rebuilt after Dispose starts at 1.0 again.
            EnsurePlayer();
            
            // Out-of-range values are clamped, not rejected: 1.5 becomes 1 and -0.2 becomes 0.
            if (volume < 0) volume = 0;
            if (volume > 1) volume = 1;
            
            _player!.Volume = volume;
            Logger.Info($"[VoicePlayer] Volume set to {volume:P0}");
        }

        /// <summary>
        /// Release all resources.
        /// </summary>
        public static void Dispose()
        {
            if (_player != null)
            {
                // Resetting _initialized together with _player makes the next EnsurePlayer build a
                // new player with fresh handlers.
                _player.Dispose();
                _player = null;
                _initialized = false;
                IsPlaying = false;
                _currentFile = null;
                Logger.Info("[VoicePlayer] Disposed");
            }
        }

        #endregion
    }
}
