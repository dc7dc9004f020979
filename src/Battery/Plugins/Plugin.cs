/*
 * Declares a plugin that publishes a fixed manifest and hands out an HID battery provider, along
 * with the constants and the builder for the 20-byte battery query.
 */
using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Battery.Plugins
{
    /// <summary>
    /// HONOR 成员组件蓝牙插件
    /// 提供成员组件（电池电量）读取能力
    /// </summary>
    public sealed class BatteryPlugin2 : PluginBase
    {
        /// <summary>
        /// Static and readonly, so the StringTable calls run once, when the class is first used,
        /// and every instance returns this same object.
        /// </summary>
        public static readonly PluginManifest DefaultMetadata = new()
        {
            Id = StringTable.GetPluginId(),
            BrandName = StringTable.GetBrandName(),
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.GetDescription(),
            DescriptionEn = StringTable.GetDescriptionEn(),
            SupportedDevices = [StringTable.GetSupportedDevice()],
            Author = StringTable.GetAuthor()
        };

        /// <summary>
        /// Explicit interface implementation, so Metadata is only reachable through a PluginBase
        /// reference.
        /// </summary>
        PluginManifest PluginBase.Metadata => DefaultMetadata;

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Returns a new provider on each call; nothing is cached.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider2();
    }
}

namespace App.Codecs
{
    /// <summary>
    /// 成员组件读取所需的常量
    /// </summary>
    internal static class BatteryProtocol2
    {
        public const int PrimaryCode = 13652;
        public const int SecondaryCode = 0xFA09;
        public const int PacketLength = 20;
        public const int MaxLevel = 250;
        public const int TimeoutMs = 4000;
        public const int ChannelIndex = 2;
        public const int RetryCount = 6;
        public const int StepIndex = 7;

        public static ReadOnlySpan<byte> BatteryQueryPrefix => new byte[] { 0x13, 0x05, 0x01, 0x00 };
        public static ReadOnlySpan<byte> FinalResponseHeader => new byte[] { 0x13, 0x0A, 0x01, 0x00, 0x04, 0x05 };
        public const byte ReadOpcode = 0x01;
        public const byte ConfigOpcode = 0x11;
        public const byte QueryOpcode = 0x19;

        public static byte[] BuildBatteryQuery() // 成员组件读取指令：13 05 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 19
        {
            // Length 20 matches PacketLength, and bytes that are not set stay zero.
            var query = new byte[20];
            BatteryQueryPrefix.CopyTo(query);
            // The opcode goes in the last byte, index 19, after the four prefix bytes copied to
            // indices 0 to 3.
            query[19] = QueryOpcode;
            return query;
        }
    }
}
