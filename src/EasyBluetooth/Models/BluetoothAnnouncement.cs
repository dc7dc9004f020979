namespace EasyBluetooth.Models;

/// <summary>
/// 历史公告数据结构
/// 【C#进阶知识点 - sealed 密封类】
/// sealed 修饰的类不能被继承。表示这个类已经是"最终实现"，
/// 不打算被其他类继承扩展。比如这个公告模型作为数据传输用，不需要继承。
/// </summary>
public sealed class BluetoothAnnouncement
{
    /// <summary>
    /// 【C#进阶知识点 - long 长整型】
    /// long 是 64 位有符号整数，可表示非常大的数字范围。
    /// 公告 ID 数值可能比较大，用 long 而不是 int 更安全。
    /// </summary>
    public long Id { get; set; }

    // 下面各属性都是公告的内容字段，Title=标题，Content=内容，
    // TitleEn/ContentEn=英文版本，LinkUrl=跳转链接，Channel=频道，Level=紧急程度
    // 这些都是 string，只存文字内容。

    /// <summary>
    /// 公告标题
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// 公告内容正文
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// 公告标题英文
    /// </summary>
    public string? TitleEn { get; set; }

    /// <summary>
    /// 公告内容英文
    /// </summary>
    public string? ContentEn { get; set; }

    /// <summary>
    /// 公告跳转链接（点击后打开）
    /// </summary>
    public string? LinkUrl { get; set; }

    /// <summary>
    /// 公告跳转链接英文
    /// </summary>
    public string? LinkUrlEn { get; set; }

    /// <summary>
    /// 公告频道分类（如 notice/announcement 等）
    /// </summary>
    public string? Channel { get; set; }

    /// <summary>
    /// 紧急程度级别（如 important 表示重要公告）
    /// </summary>
    public string? Level { get; set; }

    /// <summary>
    /// 公告发布时间
    /// 【C#进阶知识点 - DateTimeOffset】
    /// DateTimeOffset 是带时区偏移量的日期时间类型，
    /// 比如 DateTime 只有时间值没有时区信息，而 DateTimeOffset 同时包含两者。
    /// 这在跨时区场景下很重要。
    /// </summary>
    public DateTimeOffset? PublishTime { get; set; }

    /// <summary>
    /// 是否为重要公告（Level 等于 "important" 时返回 true）
    /// </summary>
    public bool IsImportant =>
        string.Equals(Level, "important", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 当前语言是中文时使用中文标题，否则使用英文标题
    /// </summary>
    public string GetDisplayTitle(bool preferChinese) =>
        GetDisplayValue(Title, TitleEn, preferChinese);

    /// <summary>
    /// 当前语言是中文时使用中文内容，否则使用英文内容
    /// </summary>
    public string GetDisplayContent(bool preferChinese) =>
        GetDisplayValue(Content, ContentEn, preferChinese);

    /// <summary>
    /// 当前语言是中文时使用中文链接，否则使用英文链接
    /// </summary>
    public string GetDisplayLinkUrl(bool preferChinese) =>
        GetDisplayValue(LinkUrl, LinkUrlEn, preferChinese);

    /// <summary>
    /// 当前候选文本为空时，退一步读取备选语言内容
    /// </summary>
    private static string GetDisplayValue(string? zhValue, string? enValue, bool preferChinese)
    {
        // With Chinese preferred there is no fallback to English: a blank Chinese value yields an
        // empty string even if English text exists.
        if (preferChinese)
        {
            return string.IsNullOrWhiteSpace(zhValue) ? string.Empty : zhValue.Trim();
        }

        // English is used when present; otherwise the Chinese value is the fallback, so a
        // Chinese-only announcement still shows text.
        if (!string.IsNullOrWhiteSpace(enValue))
        {
            return enValue.Trim();
        }

        // Both values blank yields an empty string, never null, so callers need no null check.
        return string.IsNullOrWhiteSpace(zhValue) ? string.Empty : zhValue.Trim();
    }
}
