/*
 * Fixed product descriptors whose constructor is private, so instances come only from the three
 * factory methods.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 购买商品信息
/// </summary>
public sealed class PurchaseProduct
{
    public int ServerType { get; }
    public string Title { get; }
    public string OrderBody { get; }

    private PurchaseProduct(int serverType, string title, string orderBody)
    {
        ServerType = serverType;
        Title = title;
        OrderBody = orderBody;
    }

    /// <summary>
    /// Server types 1 and 2 match PurchaseNavigation's VipServerType and Addon24GServerType, while
    /// Pro uses 0, which has no constant there.
    /// </summary>
    public static PurchaseProduct Vip() => new(1, "会员", "会员购买");

    public static PurchaseProduct Addon24G() => new(2, "2.4G扩展包", "2.4G扩展包购买");
    
    /// <summary>
    /// Pro 解锁
    /// </summary>
    public static PurchaseProduct Pro() => new(0, "EasyBluetooth Pro", "EasyBluetooth Pro");
}
