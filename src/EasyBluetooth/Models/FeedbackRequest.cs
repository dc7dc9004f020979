using System.Text.Json;

namespace EasyBluetooth.Models;

/// <summary>
/// 反馈请求
/// </summary>
public class FeedbackRequest
{
    /// <summary>
    /// 反馈内容
    /// </summary>
    public string description { get; set; } = string.Empty;

    /// <summary>
    /// 截图文件路径
    /// </summary>
    public string? screenshot { get; set; }
    
    /// <summary>
    /// 联系方式
    /// </summary>
    public string? contact { get; set; }
    
    /// <summary>
    /// 应用版本
    /// </summary>
    public string appVersion { get; set; } = string.Empty;
}
