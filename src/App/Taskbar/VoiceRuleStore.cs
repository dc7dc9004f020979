/*
 * Holds the voice rules in a lazily loaded list backed by one JSON file, behind a single shared
 * instance; each rule is keyed by device id and event type. Every public method takes the instance
 * lock and calls EnsureInitialized, which runs Load until a load succeeds. A failed load sets
 * _loadFailed, leaves the list empty, and makes Save refuse to write until a later load succeeds
 * or ClearRules resets the flag. AddRule checks the VIP limits, replaces any rule with the same
 * key, saves, and raises BaseThresholdChanged when the general rule's first threshold changes.
 * Load also drops stored rules that exceed fixed hard limits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;

namespace App.Taskbar
{
    /// <summary>
    /// 语音管理服务
    /// 负责语音规则的CRUD操作和持久化
    /// </summary>
    public class VoiceRuleStore
    {
        #region 单例

        /// <summary>
        /// Lazy's default mode runs the private constructor at most once, even when several threads
        /// read Instance at the same time.
        /// </summary>
        private static readonly Lazy<VoiceRuleStore> _instance = new Lazy<VoiceRuleStore>(() => new VoiceRuleStore());

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static VoiceRuleStore Instance => _instance.Value;

        #endregion

        #region 事件

        /// <summary>
        /// 基准阈值变更事件
        /// </summary>
        public event Action<int> BaseThresholdChanged;

        #endregion

        #region 字段

        /// <summary>
        /// Load replaces this list as a whole; every read and write of it happens while _lock is
        /// held.
        /// </summary>
        private List<VoiceRuleModel> _rules = new List<VoiceRuleModel>();
        private readonly object _lock = new object();
        private readonly string _filePath; // 语音规则配置文件路径
        /// <summary>
        /// Becomes true only after a load that did not fail, so an unreadable file is read again on
        /// the next call.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// While true, Save throws, so an empty list from a failed read is never written over the
        /// file.
        /// </summary>
        private bool _loadFailed = false;

        #endregion

        #region 构造函数

        /// <summary>
        /// 私有构造函数，防止外部实例化
        /// </summary>
        private VoiceRuleStore()
        {
            // 初始化文件路径
            _filePath = Path.Combine(AppDataPaths.GetAppDataDirectory(), StringTable.abI());
            Logger.Info(StringTable.abi() + _filePath, StringTable.abJ(), StringTable.abj());
        }

        #endregion

        #region 初始化

        /// <summary>
        /// 确保已初始化（延迟加载）
        /// </summary>
        private void EnsureInitialized()
        {
            // Once initialized, callers skip the lock and the file read.
            if (_isInitialized) return;
            lock (_lock)
            {
                if (_isInitialized) return;
                Load();
                // Leaving the flag false after a failure makes the next public call run Load
                // again.
                _isInitialized = !_loadFailed;
            }
        }

        #endregion

        #region 持久化

        /// <summary>
        /// 从文件加载规则
        /// </summary>
        private void Load()
        {
            try
            {
                // Cleared first so a retry that succeeds also clears an earlier failure.
                _loadFailed = false;
                if (!File.Exists(_filePath))
                {
                    // A missing file is not a failure: the store starts empty and the first Save
                    // creates the file.
                    Logger.Info(StringTable.abK(), StringTable.abk(), StringTable.abj());
                    _rules = new List<VoiceRuleModel>();
                    return;
                }

                string json = File.ReadAllText(_filePath);
                // Case-insensitive matching lets property names in the file differ in letter case
                // from the model's.
                var loaded = JsonSerializer.Deserialize<List<VoiceRuleModel>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // The JSON literal null deserializes to null and is handled as an empty list.
                if (loaded != null)
                {
                    // 过滤掉语音包数量超过限制的规则（防止序列化异常的旧数据）
                    _rules = loaded.Where(r => ValidateRuleLimits(r)).ToList();
                    // A stored rule without a Thresholds list is read as one with no thresholds.
                    _rules.ForEach(r => r.Thresholds ??= []);
                    Logger.Info(StringTable.abL() + _rules.Count + StringTable.abl(), StringTable.abk(), StringTable.abj());
                }
                else
                {
                    _rules = new List<VoiceRuleModel>();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.abM() + ex.Message, ex, StringTable.abk(), StringTable.abj());
                _rules = new List<VoiceRuleModel>();
                _loadFailed = true;
            }
        }

        /// <summary>
        /// 验证规则是否符合数量限制
        /// </summary>
        private bool ValidateRuleLimits(VoiceRuleModel rule)
        {
            // 语音包数量限制（固定为30）
            if (rule.VoicePackIds != null && rule.VoicePackIds.Length > 30)
            {
                // For example, a stored rule with 31 voice pack ids is dropped and one with 30 is
                // kept; this cap does not depend on VIP status.
                Logger.Warning(StringTable.abm() + rule.VoicePackIds.Length + StringTable.abN() + 30 + StringTable.abn(), StringTable.abO(), StringTable.abj());
                return false;
            }
            // 阈值数量限制（固定为6）
            if (rule.Thresholds != null && rule.Thresholds.Length > 6)
            {
                // For example, a rule with 7 thresholds is dropped, while 6 pass.
                Logger.Warning(StringTable.abo() + rule.Thresholds.Length + StringTable.abN() + 6 + StringTable.abn(), StringTable.abO(), StringTable.abj());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取所有规则（只读访问）
        /// </summary>
        public List<VoiceRuleModel> GetAllRules()
        {
            lock (_lock)
            {
                EnsureInitialized();
                // A copy of the list, so callers can change it without affecting the store; the
                // rule objects themselves are shared.
                return _rules.ToList();
            }
        }

        /// <summary>
        /// 获取某设备的规则（设备ID匹配或null表示通用）
        /// </summary>
        public List<VoiceRuleModel> GetRulesForDevice(string deviceId)
        {
            lock (_lock)
            {
                EnsureInitialized();
                // A rule applies when it is enabled and either general (null DeviceId) or for this
                // device. OrderByDescending is stable, so rules of equal Priority keep their list
                // order.
                return _rules.Where(r => r.Enabled && (r.DeviceId == null || r.DeviceId == deviceId))
                             .OrderByDescending(r => r.Priority)
                             .ToList();
            }
        }

        /// <summary>
        /// 获取某事件类型的所有规则（已排序）
        /// </summary>
        public List<VoiceRuleModel> GetRulesForEvent(EventType eventType)
        {
            lock (_lock)
            {
                EnsureInitialized();
                // Filters only by event type, so disabled rules and rules for every device are
                // included.
                return _rules.Where(r => r.EventType == eventType)
                             .OrderByDescending(r => r.Priority)
                             .ToList();
            }
        }

        /// <summary>
        /// 获取精确匹配的规则（deviceId + eventType）
        /// </summary>
        public VoiceRuleModel FindRule(string deviceId, EventType eventType)
        {
            lock (_lock)
            {
                EnsureInitialized();
                // Exact match: a null deviceId finds only the general rule, and a device id does
                // not fall back to the general rule.
                return _rules.FirstOrDefault(r => r.DeviceId == deviceId && r.EventType == eventType);
            }
        }

        /// <summary>
        /// 添加或更新规则
        /// </summary>
        public void AddRule(VoiceRuleModel rule)
        {
            lock (_lock)
            {
                // EnsureInitialized takes _lock again on the same thread, which Monitor allows.
                EnsureInitialized();

                // VIP限制检查（必须在同步状态下）
                if (!ValidateVipLimits(rule, out string errorMessage))
                {
                    Logger.Error(StringTable.abP() + errorMessage, null, StringTable.abp(), StringTable.abj());
                    // The check runs before any change, so a rejected rule leaves both the list
                    // and the file untouched.
                    throw new InvalidOperationException(errorMessage);
                }

                // 记录更新前的基准阈值（用于判断是否需要联动）
                int? oldBaseThreshold = null;
                // Rules are matched by the pair of DeviceId and EventType, the same key used by
                // FindRule and RemoveRule.
                var existing = _rules.FirstOrDefault(r =>
                    r.DeviceId == rule.DeviceId && r.EventType == rule.EventType);
                // An existing rule is always replaced; its base threshold is read only when it
                // has one.
                if (existing != null)
                {
                    if (existing.Thresholds != null && existing.Thresholds.Length > 0)
                        oldBaseThreshold = existing.Thresholds[0];
                    // Removed before the add so each (DeviceId, EventType) pair keeps one rule.
                    _rules.Remove(existing);
                    Logger.Info(StringTable.abQ() + rule.DeviceId + StringTable.abq() + rule.EventType, StringTable.abp(), StringTable.abj());
                }
                else
                {
                    Logger.Warning(StringTable.abR() + rule.DeviceId + StringTable.abq() + rule.EventType, StringTable.abp(), StringTable.abj());
                }

                // The new rule is appended, so a replaced rule moves to the end of the list.
                _rules.Add(rule);
                // Save rethrows write errors, so the caller sees a failed write.
                Save();

                // 若是通用规则且基准阈值发生变化，触发联动回调
                if (rule.DeviceId == null && rule.Thresholds.Length > 0)
                {
                    int newBaseThreshold = rule.Thresholds[0];
                    // 如果oldBaseThreshold有值且与新值不同，或者之前没有规则（oldBaseThreshold为null），则触发
                    if (!oldBaseThreshold.HasValue || oldBaseThreshold.Value != newBaseThreshold)
                    {
                        Logger.Info(StringTable.abr() + oldBaseThreshold + StringTable.Kd() + newBaseThreshold, StringTable.abp(), StringTable.abj());
                        // 异步触发事件，避免阻塞当前线程
                        Task.Run(() => BaseThresholdChanged?.Invoke(newBaseThreshold));
                    }
                }
            }
        }

        /// <summary>
        /// 验证VIP限制
        /// </summary>
        /// <param name="rule">待添加/更新的规则</param>
        /// <param name="errorMessage">错误信息（如果验证失败）</param>
        /// <returns>是否通过验证</returns>
        private bool ValidateVipLimits(VoiceRuleModel rule, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Non-VIP users may attach 1 voice pack and VIP users 10; for example, a non-VIP rule
            // with 2 ids is rejected.
            int voicePackLimit = AuthService.IsVip ? 10 : 1;
            if (rule.VoicePackIds != null && rule.VoicePackIds.Length > voicePackLimit)
            {
                errorMessage = AuthService.IsVip
                    ? StringTable.abt() + 10 + StringTable.abU()
                    : StringTable.abS() + 1 + StringTable.abs() + 10 + StringTable.abT();
                return false;
            }

            // Thresholds follow the same pattern: 1 for non-VIP, 6 for VIP, which matches the hard
            // cap in ValidateRuleLimits.
            int thresholdLimit = AuthService.IsVip ? 6 : 1;
            if (rule.Thresholds != null && rule.Thresholds.Length > thresholdLimit)
            {
                errorMessage = AuthService.IsVip
                    ? StringTable.abt() + 6 + StringTable.abv()
                    : StringTable.abS() + 1 + StringTable.abu() + 6 + StringTable.abV();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 删除规则
        /// </summary>
        public void RemoveRule(string deviceId, EventType eventType)
        {
            lock (_lock)
            {
                EnsureInitialized();
                var rule = _rules.FirstOrDefault(r => r.DeviceId == deviceId && r.EventType == eventType);
                // A missing rule leaves the file untouched and logs nothing.
                if (rule != null)
                {
                    _rules.Remove(rule);
                    Save();
                    Logger.Info(StringTable.abW() + deviceId + StringTable.abq() + eventType, StringTable.abw(), StringTable.abj());
                }
            }
        }

        /// <summary>
        /// 保存规则到文件
        /// </summary>
        private void Save()
        {
            // Refuses to write after a failed load, so the unreadable file is not replaced by an
            // empty or partial list.
            if (_loadFailed)
                throw new InvalidOperationException(StringTable.abM());
            try
            {
                string json = JsonSerializer.Serialize(_rules, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(_filePath, json);
                Logger.Info(StringTable.abX() + _filePath, StringTable.abx(), StringTable.abj());
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.abY() + ex.Message, ex, StringTable.abx(), StringTable.abj());
                // Rethrown after logging so AddRule, RemoveRule and ClearRules report the failure
                // to their callers.
                throw;
            }
        }

        /// <summary>
        /// 清空所有规则（谨慎使用）
        /// </summary>
        public void ClearRules()
        {
            // Called before taking the lock because EnsureInitialized takes the lock itself.
            EnsureInitialized();
            lock (_lock)
            {
                _rules.Clear();
                // Clearing is meant to overwrite the file, so an unreadable one does not block it.
                _loadFailed = false;
                // Writes an empty JSON array to the file.
                Save();
                Logger.Warning(StringTable.aby(), StringTable.abZ(), StringTable.abj());
            }
        }

        /// <summary>
        /// 重新加载规则文件（用于热更新）
        /// </summary>
        public void ReloadRules()
        {
            lock (_lock)
            {
                // Forces Load to run again; if it fails, the list is empty and saves stay blocked
                // until a later load succeeds or ClearRules runs.
                _isInitialized = false;
                EnsureInitialized();
                Logger.Info(StringTable.abz(), StringTable.aCA(), StringTable.abj());
            }
        }

        #endregion
    }
}
