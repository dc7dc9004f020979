using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.Models;

/// <summary>
/// 语音规则模型
/// 定义在特定触发条件下播放的语音提示
/// </summary>
public partial class VoiceRuleModel : ObservableObject
{
    /// <summary>
    /// 关联设备 ID
    /// </summary>
    [ObservableProperty]
    private string? _deviceId;

    /// <summary>
    /// 触发事件类型
    /// </summary>
    [ObservableProperty]
    private EventType _eventType;

    /// <summary>
    /// 触发阈值(如电量百分比)
    /// </summary>
    [ObservableProperty]
    private int[] _thresholds = [];

    /// <summary>
    /// 语音包 ID 列表
    /// </summary>
    [ObservableProperty]
    private string[] _voicePackIds = [];

    /// <summary>
    /// 规则优先级(数值越高优先级越高)
    /// </summary>
    [ObservableProperty]
    private int _priority;

    /// <summary>
    /// 规则是否启用
    /// </summary>
    [ObservableProperty]
    private bool _enabled = true;

    /// <summary>
    /// 播放模式
    /// </summary>
    [ObservableProperty]
    private VoicePlayMode _playMode;

    /// <summary>
    /// 随机/顺序模式下当前执行到的条目索引
    /// </summary>
    [ObservableProperty]
    private int _currentIndex;

    /// <summary>
    /// 初始化默认语音规则模型
    /// </summary>
    public VoiceRuleModel()
    {
        // The parameterless constructor leaves rules disabled; a rule only speaks once the config
        // loader sets Enabled explicitly.
        EventType = EventType.BatteryLow;
        Enabled = false; // Default to false, must be overridden by config loader
    }

    /// <summary>
    /// 创建默认低电量播报规则
    /// </summary>
    /// <returns>初始化后的语音规则模型</returns>
    public static VoiceRuleModel CreateDefaultLowBatteryRule()
    {
        // Default rule: applies to any device (null DeviceId), fires at 20 percent battery, has no
        // voice packs yet and stays disabled until configuration enables it.
        return new VoiceRuleModel
        {
            DeviceId = null,
            EventType = EventType.BatteryLow,
            Thresholds = [20],
            VoicePackIds = [],
            Priority = 0,
            Enabled = false, // Default to false, must be overridden by config loader
            PlayMode = VoicePlayMode.Single,
            CurrentIndex = 0,
        };
    }
}
