namespace EasyBluetooth.Models;

/// <summary>
/// 会员定价方案模型
/// </summary>
public class PricingPlan
{
    /// <summary>
    /// 方案标题
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// 价格
    /// </summary>
    public double Price { get; set; }

    /// <summary>
    /// 时长（天）
    /// </summary>
    public int Duration { get; set; }

    /// <summary>
    /// 单位价格描述，例如 "¥0.5/天"
    /// </summary>
    public string UnitPriceDesc { get; set; } = "";

    /// <summary>
    /// 是否推荐
    /// </summary>
    public bool IsRecommended { get; set; }

}
