using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.Models;

/// <summary>
/// 语音包数据模型 - 用于语音播报功能
/// </summary>
public partial class VoicePackModel : ObservableObject
{
    /// <summary>
    /// 语音包唯一标识
    /// </summary>
    [ObservableProperty]
    private Guid _id = Guid.NewGuid();
    
    /// <summary>
    /// 语音包显示名称
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;
    
    /// <summary>
    /// 存储的文件名 (如: voice_12345.mp3)
    /// </summary>
    [ObservableProperty]
    private string _fileName = string.Empty;
    
    /// <summary>
    /// 原始文件名
    /// </summary>
    [ObservableProperty]
    private string _originalFileName = string.Empty;
    
    /// <summary>
    /// 音频时长(秒)
    /// </summary>
    [ObservableProperty]
    private double _duration;
    
    /// <summary>
    /// 文件大小(字节)
    /// </summary>
    [ObservableProperty]
    private long _fileSize;
    
    /// <summary>
    /// 创建时间
    /// </summary>
    [ObservableProperty]
    private DateTime _createdAt = DateTime.Now;
    
    /// <summary>
    /// 格式化的文件大小显示
    /// </summary>
    public string FormattedFileSize
    {
        get
        {
            // Thresholds use 1024 bytes per KB: 1536 gives "1.5 KB", 1048576 gives "1.0 MB".
            if (FileSize < 1024)
                return $"{FileSize} B";
            if (FileSize < 1024 * 1024)
                return $"{FileSize / 1024.0:F1} KB";
            // Everything from 1 MB up, including gigabyte sizes, is shown in MB.
            return $"{FileSize / (1024.0 * 1024):F1} MB";
        }
    }
    
    /// <summary>
    /// 格式化的时长显示
    /// </summary>
    public string FormattedDuration
    {
        get
        {
            // Always one decimal place: 2.34 gives "2.3秒"; the separator follows the current
            // culture.
            return $"{Duration:F1}秒";
        }
    }
}
