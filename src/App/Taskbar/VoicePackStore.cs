/*
 * Keeps the list of recorded voice packs in one JSON file in the app data directory and mirrors it
 * in a static in-memory list. Every public method first calls EnsureLoaded, which reads the file
 * once, drops records whose audio file is gone and marks the store loaded. A failed read leaves
 * the store unloaded, so the next call tries the read again. AddPack, RemovePack and ClearPacks
 * change the list under the shared lock and then write the whole list back through Save.
 * RemovePack and ClearPacks also delete the audio files that the records point to.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace App.Taskbar
{
    /// <summary>
    /// 语音包元数据管理服务
    /// 负责管理语音包元数据文件，支持添加和删除PCM语音包记录
    /// 静态类，确保线程安全的文件访问
    /// </summary>
    public static class VoicePackStore
    {
        /// <summary>
        /// 元数据文件路径
        /// </summary>
        private static readonly string MetadataFilePath;
        /// <summary>
        /// Static field initializers run before the static constructor body, so this name is
        /// already set when MetadataFilePath is built from it.
        /// </summary>
        private static readonly string MetadataFileName = StringTable.aBx();

        /// <summary>
        /// 文件锁，确保线程安全
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 内存缓存的语音包列表
        /// </summary>
        private static List<VoicePackModel> _voicePacks = new List<VoicePackModel>();

        /// <summary>
        /// 是否已加载数据
        /// </summary>
        private static bool _isLoaded = false;

        /// <summary>
        /// 静态构造函数，初始化元数据文件路径
        /// </summary>
        static VoicePackStore()
        {
            // 将元数据文件存储在应用数据目录
            MetadataFilePath = Path.Combine(AppDataPaths.GetAppDataDirectory(), MetadataFileName);
        }

        #region 私有辅助方法

        /// <summary>
        /// 加载元数据文件（如果尚未加载）
        /// </summary>
        private static void EnsureLoaded()
        {
            // Once loaded, callers skip the lock entirely.
            if (_isLoaded)
            {
                return;
            }

            lock (_lock)
            {
                // Checked again because another thread may have finished loading while this one
                // waited for the lock.
                if (_isLoaded)
                {
                    return;
                }

                try
                {
                    if (File.Exists(MetadataFilePath))
                    {
                        string json = File.ReadAllText(MetadataFilePath);
                        // A file whose content is the JSON literal null gives an empty list
                        // instead of a null one.
                        _voicePacks = JsonSerializer.Deserialize<List<VoicePackModel>>(json) ?? new List<VoicePackModel>();
                        Logger.Info(StringTable.aBY() + _voicePacks.Count + StringTable.aBy(), StringTable.aBZ(), StringTable.aBz());
                    }
                    else
                    {
                        _voicePacks = new List<VoicePackModel>();
                        Logger.Info(StringTable.abA(), StringTable.aBZ(), StringTable.aBz());
                    }

                    // 清理无效记录（PCM文件不存在）
                    _voicePacks = _voicePacks.Where(vp => File.Exists(AppDataPaths.GetAppDataPath(vp.FileName))).ToList();

                    // Set only after both the read and the filter have succeeded.
                    _isLoaded = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(StringTable.aba() + ex.Message, ex, StringTable.aBZ(), StringTable.aBz());
                    _voicePacks = new List<VoicePackModel>();
                    // Left unloaded on failure, so the next call retries the read instead of
                    // keeping an empty list for the whole process.
                    _isLoaded = false;
                }
            }
        }

        /// <summary>
        /// 保存元数据到文件
        /// </summary>
        private static void Save()
        {
            lock (_lock)
            {
                try
                {
                    // The whole list is serialized on every call and replaces the file's previous
                    // contents.
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(_voicePacks, options);
                    File.WriteAllText(MetadataFilePath, json);
                    Logger.Info(StringTable.abB() + _voicePacks.Count + StringTable.aBy(), StringTable.abb(), StringTable.aBz());
                }
                catch (Exception ex)
                {
                    // Write errors are only logged, not rethrown, so callers return normally and
                    // the in-memory list keeps the change even when the file was not updated.
                    Logger.Error(StringTable.abC() + ex.Message, ex, StringTable.abb(), StringTable.aBz());
                }
            }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 添加语音包记录
        /// </summary>
        /// <param name="voicePack">语音包模型（包含已保存的PCM文件名）</param>
        public static void AddPack(VoicePackModel voicePack)
        {
            if (voicePack == null)
            {
                throw new ArgumentNullException(nameof(voicePack));
            }

            EnsureLoaded();

            lock (_lock)
            {
                // An unreadable file is not overwritten with this one record.
                if (!_isLoaded)
                {
                    throw new InvalidOperationException(StringTable.aba());
                }

                // 检查是否已存在相同ID的记录
                var existing = _voicePacks.FirstOrDefault(vp => vp.Id == voicePack.Id);
                // A record with the same Id is replaced: the old one is removed and the new one
                // appended, so a re-added pack moves to the end of the list.
                if (existing != null)
                {
                    _voicePacks.Remove(existing);
                }

                _voicePacks.Add(voicePack);
                // Save takes _lock again on the same thread, which Monitor allows.
                Save();
                Logger.Info(StringTable.abD() + voicePack.Name + StringTable.yU() + voicePack.Id + StringTable.StringAt687(), StringTable.abd(), StringTable.aBz());
            }
        }

        /// <summary>
        /// 获取所有语音包（已加载的记录）
        /// </summary>
        /// <returns>语音包列表的副本</returns>
        public static List<VoicePackModel> GetAllPacks()
        {
            EnsureLoaded();
            // The list is copied but the models are not: callers can reorder or drop entries
            // without touching the cache, while edits to a returned model are seen by the store.
            return new List<VoicePackModel>(_voicePacks);
        }

        /// <summary>
        /// 根据ID获取语音包
        /// </summary>
        /// <param name="id">语音包ID</param>
        /// <returns>找到的语音包模型，未找到返回null</returns>
        public static VoicePackModel FindPackById(string id)
        {
            EnsureLoaded();
            // Ids are compared through their string form, so id must equal Id.ToString() exactly.
            return _voicePacks.FirstOrDefault(vp => vp.Id.ToString() == id);
        }

        /// <summary>
        /// 删除语音包记录并同时删除对应的PCM文件
        /// </summary>
        /// <param name="id">语音包ID</param>
        public static void RemovePack(string id)
        {
            EnsureLoaded();

            lock (_lock)
            {
                var voicePack = _voicePacks.FirstOrDefault(vp => vp.Id.ToString() == id);
                if (voicePack == null)
                {
                    Logger.Warning(StringTable.abE() + id, StringTable.abe(), StringTable.aBz());
                    // An unknown id changes neither the list nor the file.
                    return;
                }

                // 删除对应的PCM/WAV文件
                try
                {
                    string audioPath = AppDataPaths.GetAppDataPath(voicePack.FileName);
                    if (File.Exists(audioPath))
                    {
                        File.Delete(audioPath);
                        Logger.Info(StringTable.abF() + voicePack.FileName, StringTable.abe(), StringTable.aBz());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(StringTable.abf() + ex.Message, ex, StringTable.abe(), StringTable.aBz());
                    // 即使删除文件失败，也继续更新元数据
                }

                // 从列表中移除
                _voicePacks.Remove(voicePack);
                // The file is rewritten without the record whether or not the audio file was
                // deleted.
                Save();
                Logger.Info(StringTable.abG() + voicePack.Name + StringTable.yU() + id + StringTable.StringAt687(), StringTable.abe(), StringTable.aBz());
            }
        }

        /// <summary>
        /// 清空所有语音包记录并删除对应的PCM文件
        /// </summary>
        public static void ClearPacks()
        {
            EnsureLoaded();

            lock (_lock)
            {
                // 删除所有PCM文件
                foreach (var voicePack in _voicePacks)
                {
                    // Each deletion has its own try, so one file that cannot be deleted does not
                    // stop the rest.
                    try
                    {
                        string audioPath = AppDataPaths.GetAppDataPath(voicePack.FileName);
                        if (File.Exists(audioPath))
                        {
                            File.Delete(audioPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(StringTable.abg() + ex.Message, ex, StringTable.abH(), StringTable.aBz());
                    }
                }

                // All records are dropped even when some audio files were left on disk.
                _voicePacks.Clear();
                Save();
                Logger.Info(StringTable.abh(), StringTable.abH(), StringTable.aBz());
            }
        }

        /// <summary>
        /// 获取语音包总数
        /// </summary>
        /// <returns>语音包数量</returns>
        public static int GetPackCount()
        {
            EnsureLoaded();
            // Reads the count after loading; an unreadable file gives 0.
            return _voicePacks.Count;
        }

        #endregion
    }
}
