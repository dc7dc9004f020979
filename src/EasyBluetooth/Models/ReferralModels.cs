using System.Text.Json.Serialization;

namespace EasyBluetooth.Models;

/// <summary>
/// 普通响应包装类
/// 用于普通业务接口返回
///
/// 【C#进阶知识点 - string.Empty vs null】
/// string.Empty 是空字符串 ""，和 null 不同。null 表示"没有值"，而 "" 是一个有值的空字符串。
/// 用空字符串做初始化更安全，避免后续操作遇到 null 的意外情况。
/// </summary>
public sealed class ApiEnvelope<T>
{
    // 错误码：0 通常表示成功，非 0 表示失败
    public int Code { get; set; }

    // 响应消息文本，默认用空字符串而非 null，避免空值问题
    public string Message { get; set; } = string.Empty;

    // 真正的业务数据，类型由泛型 T 决定（比如 List<ReferralInviteDto>、ReferralDashboardDto 等）
    public T? Data { get; set; }
}

/// <summary>
/// 统一后的操作结果模型
/// 【C#进阶知识点 - init 只读属性】
/// `init` 是一种特殊的属性访问器，只能在对象初始化时（构造函数或 new 表达式）赋值一次，
/// 之后就变成只读的了。比如下面创建对象时写 `new ApiOperationResult { Success = true, Data = data }`，
/// 创建后 Success 就不能再改了。这比 `{ get; set; }` 更安全，因为数据不会被意外修改。
/// </summary>
public sealed class ApiOperationResult<T>
{
    /// <summary>
    /// Success and SessionInvalid are independent flags; a failed result may also carry Data passed
    /// to Fail.
    /// </summary>
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public T? Data { get; init; }

    /// <summary>
    /// Set only through Fail, so an Ok result always has it false.
    /// </summary>
    public bool SessionInvalid { get; init; }

    /// <summary>
    /// HttpStatusCode and ServerCode stay null unless Fail is given them, which separates transport
    /// errors from server codes.
    /// </summary>
    public int? HttpStatusCode { get; init; }

    public int? ServerCode { get; init; }

    /// <summary>
    /// 创建成功结果，未提供消息时使用空字符串
    /// </summary>
    public static ApiOperationResult<T> Ok(T data, string? message = null) =>
        new()
        {
            Success = true,
            Data = data,
            Message = message ?? string.Empty
        };

    /// <summary>
    /// 创建失败结果
    ///
    /// 【C#进阶知识点 - 静态工厂方法】
    /// `public static ApiOperationResult<T> Fail(...)` 是一个静态方法（不依赖对象实例），
    /// 它返回一个创建好的对象，这种模式叫"工厂方法"。好处是外部调用更简洁：
    /// `ApiOperationResult<string>.Fail("error")` 比写一堆 new + 属性赋值清晰得多。
    /// </summary>
    public static ApiOperationResult<T> Fail(
        string message,
        bool sessionInvalid = false,
        T? data = default,
        int? httpStatusCode = null,
        int? serverCode = null) =>
        new()
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(message) ? "请求失败，请稍后重试" : message,
            SessionInvalid = sessionInvalid,
            HttpStatusCode = httpStatusCode,
            ServerCode = serverCode,
            Data = data
        };
}

/// <summary>
/// 分页响应模型
/// 对应后端分页接口统一返回结构
/// </summary>
public sealed class PagedResponse<T>
{
    /// <summary>
    /// Starts as an empty list, so a missing Records field deserializes to no items rather than
    /// null.
    /// </summary>
    public List<T> Records { get; set; } = [];

    public long Total { get; set; }

    public long Size { get; set; }

    public long Current { get; set; }
}

/// <summary>
/// 推荐活动公开状态 DTO
///
/// 【C#初学者必看】
/// 【什么是 DTO（Data Transfer Object，数据传输对象）】
/// DTO 就是"专门用来在前端和后端之间搬运数据"的类。
/// 它只有属性（get/set），没有任何复杂逻辑。这样可以让前端和后端的数据结构解耦——
/// 即使后端改了字段名或添加了新字段，只要 DTO 这边保持兼容即可。
/// 推荐活动公开状态数据传输对象，包含活动状态、绑定开关等
/// </summary>
public sealed class ReferralPublicStatusDto
{
    public bool Visible { get; set; }

    public bool BindingEnabled { get; set; }

    public string? CampaignStatus { get; set; }
}

/// <summary>
/// 绑定推荐码结果 DTO
/// 表示绑定操作的结果
/// </summary>
public sealed class ReferralBindOutcomeDto
{
    /// <summary>
    /// Requested and Success are separate, so a bind that was never attempted can be told apart
    /// from one that failed.
    /// </summary>
    public bool Requested { get; set; }

    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// 推荐绑定信息 DTO
/// 包含绑定 ID、绑定时间、状态等
/// </summary>
public sealed class ReferralBindingDto
{
    public long Id { get; set; }

    public string Status { get; set; } = string.Empty;

    public DateTime? BoundAt { get; set; }

    public DateTime? QualifiedAt { get; set; }

    public DateTime? InvalidatedAt { get; set; }
}

/// <summary>
/// 推荐仪表盘 DTO
/// 推荐活动的核心数据，包括推荐码、邀请数、奖励状态等
/// 用于"推荐活动"页面展示
/// </summary>
public sealed class ReferralDashboardDto
{
    public bool ModuleEnabled { get; set; }

    public string? CampaignStatus { get; set; }

    public string? InviteCode { get; set; }

    public string? BindingStatus { get; set; }

    public string? DiscountStatus { get; set; }

    /// <summary>
    /// EffectiveInviteCount and UnallocatedInviteCount are reported by the server; the client does
    /// not derive one from the other.
    /// </summary>
    public int EffectiveInviteCount { get; set; }

    public int UnallocatedInviteCount { get; set; }

    public bool FullyOwned { get; set; }

    public bool CanBindInviteCode { get; set; }

    public string? BindUnavailableMessage { get; set; }

    /// <summary>
    /// Either reward may be null when the server omits it, so callers must check before reading
    /// progress.
    /// </summary>
    public ReferralRewardStateDto? VipReward { get; set; }

    public ReferralRewardStateDto? Addon24GReward { get; set; }
}

/// <summary>
/// 推荐奖励状态 DTO
/// 记录某个服务类型的奖励进度
/// </summary>
public sealed class ReferralRewardStateDto
{
    public int ServerType { get; set; }

    public int RequiredCount { get; set; }

    public string? Status { get; set; }

    public bool Owned { get; set; }

    public bool Redeemable { get; set; }
}

/// <summary>
/// 推荐邀请 DTO
/// 记录每一条推荐邀请的详细信息（脱敏手机号、状态、时间等）
/// </summary>
public sealed class ReferralInviteDto
{
    public string MaskedPhone { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public DateTime? BoundAt { get; set; }

    public DateTime? QualifiedAt { get; set; }

    public DateTime? InvalidatedAt { get; set; }

    /// <summary>
    /// Null when the invite has not been allocated to any reward.
    /// </summary>
    public int? AllocatedRewardServerType { get; set; }
}

/// <summary>
/// 价格报价 DTO
/// 展示某个服务类型某段时长的原价、优惠金额和实际支付金额
/// </summary>
public sealed class PriceQuoteDto
{
    public int ServerType { get; set; }

    public int Duration { get; set; }

    /// <summary>
    /// PriceVersion is echoed in the order response so the quoted and charged prices can be
    /// matched.
    /// </summary>
    public string PriceVersion { get; set; } = string.Empty;

    /// <summary>
    /// Amounts are decimal so currency values keep exact cents, e.g. 30.00 list minus 5.00 discount
    /// gives 25.00 payable.
    /// </summary>
    public decimal ListPrice { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal PayableAmount { get; set; }

    public string? PromotionType { get; set; }
}

/// <summary>
/// 创建订单 V2 响应 DTO
/// </summary>
public sealed class CreateOrderV2ResponseDto
{
    /// <summary>
    /// CodeUrl and QrcodeUrl are both optional; a caller must handle either being null.
    /// </summary>
    public string OrderId { get; set; } = string.Empty;

    public string PriceVersion { get; set; } = string.Empty;

    // 扫码支付链接
    public string? CodeUrl { get; set; }

    // 二维码图片地址（部分渠道返回）
    public string? QrcodeUrl { get; set; }

    public decimal ListPrice { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal PayableAmount { get; set; }
}

/// <summary>
/// 创建订单 V2 请求 DTO
/// 只携带服务类型和时长
/// </summary>
public sealed class CreateOrderV2RequestDto
{
    public int ServerType { get; set; }

    public int Duration { get; set; }
}

/// <summary>
/// 支付订单状态 DTO
/// 用于判断订单是否已经支付成功
/// </summary>
public sealed class PaymentOrderStatusDto
{
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// Status and Paid are reported separately; Paid is the direct flag for payment success.
    /// </summary>
    public int Status { get; set; }

    public int ServerType { get; set; }

    public bool Paid { get; set; }

    public DateTime? PaidAt { get; set; }
}

/// <summary>
/// 推荐奖励 DTO
/// 记录奖励对应的服务类型、所需推荐人数和状态
/// </summary>
public sealed class ReferralRewardDto
{
    public string Id { get; set; } = string.Empty;

    // 奖励对应的服务类型
    public int ServerType { get; set; }

    // 兑换奖励需要的推荐人数门槛
    public int RequiredCount { get; set; }

    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// 创建订单请求 DTO
///
/// 【C#初学者必看】
/// 【什么是构造函数（constructor）】
/// 构造函数是在创建对象时自动调用的一个特殊方法，名字和类名一样。
/// 如果不写构造函数，C# 会自动生成一个不做任何事的"默认构造函数"。
/// 例如 `new CreateOrderRequest()` 会调用这个默认构造函数，之后再给各个属性赋值。
/// </summary>
public class CreateOrderRequest
{
    /// <summary>
    /// Property names are lower case and no naming policy or attribute is shown, so they serialize
    /// exactly as written; renaming them changes the JSON sent.
    /// </summary>
    public int serverType { get; set; }

    /// <summary>
    /// totalFee is a double, unlike the decimal amounts in the V2 DTOs, so values such as 0.1 are
    /// not exact.
    /// </summary>
    public double totalFee { get; set; }

    public int duration { get; set; }

    public string userId { get; set; } = string.Empty;

    public string body { get; set; } = string.Empty;

    public string attach { get; set; } = string.Empty;
}
