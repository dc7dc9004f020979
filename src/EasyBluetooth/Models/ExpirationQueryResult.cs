/*
 * Wraps an expiration query's outcome: code 200 with null data means no record exists.
 */
namespace EasyBluetooth.Models;

public sealed record ExpirationQueryResult(int Code, string Message, bool DataIsNull, string Timestamp, string UserId, string ExpireTime, string Sign)
{
    public bool IsOk => Code == 200;
    public bool HasData => IsOk && !DataIsNull;
    public bool IsNoRecord => IsOk && DataIsNull;
}
