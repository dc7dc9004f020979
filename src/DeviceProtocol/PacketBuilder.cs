using System;

namespace DeviceProtocol;

/// <summary>
/// 协议常量定义与查询数据包构建
/// </summary>
internal static class PacketBuilder
{
    /// <summary>
    /// 协议标识值
    /// </summary>
    public const int ProtocolMagic = 12375;
    
    /// <summary>
    /// 短命令代码 (8193)
    /// </summary>
    public const ushort ShortCommandCode = 8193;
    
    /// <summary>
    /// 扩展命令代码 (4113)
    /// </summary>
    public const ushort ExtendedCommandCode = 4113;
    
    /// <summary>
    /// 最小数据包大小（字节）- 确保数据包满足协议最小要求
    /// </summary>
    public const int MinPacketLength = 64;
    
    /// <summary>
    /// 数据包起始字节（14）
    /// </summary>
    public const byte PacketStartByte = 14;
    
    /// <summary>
    /// 超时限制（毫秒）
    /// </summary>
    public const int TimeoutLimit = 250;
    
    /// <summary>
    /// 长超时时间（毫秒）
    /// </summary>
    public const int LongTimeoutMs = 3000;
    
    /// <summary>
    /// 响应批次大小
    /// </summary>
    public const int ResponseBatchSize = 50;
    
    /// <summary>
    /// 短重试次数
    /// </summary>
    public const int ShortRetryCount = 5;
    
    /// <summary>
    /// 中等重试次数
    /// </summary>
    public const int MediumRetryCount = 5;
    
    /// <summary>
    /// 基础重试次数
    /// </summary>
    public const int BaseRetryCount = 6;

    /// <summary>
    /// 查询请求数据包前缀 - 长度 5 字节
    /// 格式：0E A5 0B 01 01
    /// </summary>
    public static ReadOnlySpan<byte> QueryPrefix => new byte[] { 0x0E, 0xA5, 0x0B, 0x01, 0x01 };

    /// <summary>
    /// 响应数据包前缀
    /// </summary>
    public static ReadOnlySpan<byte> ResponsePrefix => new byte[] { 0x0E, 0xA5, 0x0B };

    /// <summary>
    /// 创建标准查询数据包
    /// </summary>
    /// <param name="size">数据包大小（最小值 64 字节，根据协议要求）</param>
    /// <returns>添加了 5 字节头部的字节数组</returns>
    public static byte[] CreateQueryPacket(int size)
    {
        // 确保数据包满足最小大小要求（64字节）
        int length = Math.Max(MinPacketLength, size);
        // A size below 64, zero or negative becomes 64, so the result is never shorter than
        // MinPacketLength. With a size of 100 the packet is 100 bytes, the 5-byte QueryPrefix
        // followed by 95 zero bytes.
        byte[] packet = new byte[length];
        
        // 复制查询前缀到数据包开头（5字节）
        QueryPrefix.CopyTo(packet);
        
        // 数据包的其余部分保持为 0
        return packet;
    }

    /// <summary>
    /// 创建简化的数据包
    /// 仅包含起始字节，不添加额外的数据字段
    /// </summary>
    /// <param name="size">数据包大小（最小值 64 字节）</param>
    /// <returns>仅包含起始字节的字节数组</returns>
    public static byte[] CreateBasePacket(int size)
    {
        // 确保数据包满足最小大小要求
        int length = Math.Max(MinPacketLength, size);
        // Same sizing rule as CreateQueryPacket: any size under 64 gives 64 bytes. Only byte 0 is
        // set to PacketStartByte (0x0E, the same value as the first QueryPrefix byte), and every
        // other byte stays zero.
        byte[] packet = new byte[length];
        
        // 仅设置起始字节（14）
        packet[0] = PacketStartByte;
        
        // 数据包的其余部分保持为 0
        return packet;
    }
}
