/*
 * Opens HID devices through HidSharp and runs request/response exchanges over them.
 * HidBatteryConnection sends the query packets of a BatteryQueryProfile, reads replies until one
 * passes a validity check, and turns the bytes into a BatteryStatus4. HidFirmwareReader sends one
 * probe packet and reads an ASCII string from the reply. Both constructors open the stream
 * non-exclusively with 300 ms read and write timeouts, so a slow device surfaces as
 * TimeoutException. The profile chosen at creation decides the packets, packet size, byte offsets
 * and which validity rule applies.
 */
using EasyBluetooth.Services;
using HidSharp;
using System;
using System.IO;
using System.Linq;

namespace BatteryProtocol;

/// <summary>
/// HID 通信底层句柄，封装 HidStream 与读写超时配置。
/// </summary>
internal sealed class HidBatteryConnection : IDisposable
{
	private readonly HidDevice hidDevice;
	private readonly HidStream hidStream;
	private readonly BatteryQueryProfile profile;
	private readonly string devicePath;
	private readonly string displayName;
	/// <summary>
	/// Set true once the constructor has opened the stream. It is cleared by Dispose or when a
	/// query hits IOException or ObjectDisposedException, and nothing sets it true again.
	/// </summary>
	private bool isConnected;

	public string DeviceId => devicePath;
	public string DisplayName => displayName;
	public ushort ProductId => (ushort)hidDevice.ProductID;
	public bool IsConnected
	{
		get => isConnected;
		private set => isConnected = value;
	}

	/// <summary>
	/// With three arguments, C# overload resolution picks the overload that has no optional
	/// parameter, so this one is reached only when a variant is passed explicitly.
	/// </summary>
	public static HidBatteryConnection Create(HidDevice device, byte reportId, string displayName, MouseProtocol variant = MouseProtocol.Default)
	{
		return new HidBatteryConnection(device, HeadsetProtocol.CreateProfileForMode(reportId, variant), displayName);
	}

	public static HidBatteryConnection Create(HidDevice device, byte reportId, string displayName)
	{
		return new HidBatteryConnection(device, HeadsetProtocol.CreateChargingProfile(reportId), displayName);
	}

	/// <summary>
	/// Here the profile is chosen from the device's own product ID rather than from a report ID.
	/// </summary>
	public static HidBatteryConnection Create(HidDevice device, string displayName)
	{
		return new HidBatteryConnection(device, HeadsetProtocol.CreateProfileForProduct((ushort)device.ProductID), displayName);
	}

	private HidBatteryConnection(HidDevice device, BatteryQueryProfile profile, string displayName)
	{
		hidDevice = device;
		this.profile = profile;
		this.displayName = displayName;
		this.devicePath = hidDevice.DevicePath;

		OpenConfiguration openConfig = new();
		openConfig.SetOption(OpenOption.Interruptible, true);
		openConfig.SetOption(OpenOption.Exclusive, false);
		openConfig.SetOption(OpenOption.Priority, 10);
		// If Open throws, the exception leaves the constructor and no instance is created, so
		// every instance holds a stream that was opened successfully.
		this.hidStream = device.Open(openConfig);
		// 300 ms bounds each Write and Read; a timeout raises TimeoutException, which
		// QueryBatteryInternal treats as a retry.
		this.hidStream.ReadTimeout = 300;
		this.hidStream.WriteTimeout = 300;
		this.IsConnected = true;
	}

	/// <summary>
	/// 阻塞发送电量查询包并捕获响应。
	/// </summary>
	public byte[] QueryBattery()
	{
		byte[][] queryPackets = profile.QueryPackets;
		// Uses the normal validity rule. A null result means a zero-payload frame came back, the
		// device was lost, or no packet got a valid reply.
		return QueryBatteryInternal(queryPackets, IsValidHidResponse, profile.DeviceTypeName);
	}

	private byte[] QueryBatteryInternal(byte[][] queryPackets, Func<byte[], byte[], bool> responsePredicate, string deviceTypeName)
	{
		// Packets are tried in order, each with up to three sends. A packet whose replies all fail
		// the check is dropped after a single send (see the break below), and the next packet is
		// tried.
		foreach (var queryPacket in queryPackets)
		{
			int retries = 3;
			while (retries > 0)
			{
				// A fresh zeroed buffer of the profile's packet size is used for each attempt, so
				// bytes from an earlier read cannot reach the next check.
				var buffer = new byte[profile.PacketSize];
				Array.Fill<byte>(buffer, 0);

				try
				{
					this.hidStream.Write(queryPacket);
					Logger.LogSubtle($"[{displayName}] 发送查询 ({deviceTypeName}): {HeadsetProtocol.ToHexString(queryPacket)}", LogCategoryNames.BatterySpy);

					this.hidStream.Read(buffer);

					string rawResponse = HeadsetProtocol.ToHexString(buffer.Take(20).ToArray());
					Logger.LogSubtle($"[{displayName}] 收到响应: {rawResponse}", LogCategoryNames.BatterySpy);

					// Checked before the predicate: a standard frame is returned as-is so
					// ReadBatteryStatus can report it as a placeholder status.
					if (HeadsetProtocol.IsStandardFrame(buffer))
					{
						Logger.LogSubtle($"[{displayName}] 设备超时 (0x1002)，可能未唤醒", LogCategoryNames.BatterySpy);
						return buffer;
					}

					// A zero-payload frame ends the whole query with null, and the remaining
					// packets are not tried.
					if (HeadsetProtocol.IsZeroPayloadFrame(buffer))
					{
						Logger.LogSubtle($"[{displayName}] 收到错误响应 (找不到硬件)", LogCategoryNames.BatterySpy);
						return null;
					}

					if (responsePredicate(buffer, queryPacket))
					{
						return buffer;
					}

					int i;
					// The first reply may be unrelated traffic, so up to five more reads are
					// tried. A timeout in one of these reads counts as a retry and resends the
					// packet.
					for (i = 0; i < 5; i++)
					{
						Array.Fill<byte>(buffer, 0);
						this.hidStream.Read(buffer);

						string nextRaw = HeadsetProtocol.ToHexString(buffer.Take(20).ToArray());
						Logger.LogSubtle($"[{displayName}] 读取额外响应[{i + 1}]: {nextRaw}", LogCategoryNames.BatterySpy);

						if (responsePredicate(buffer, queryPacket))
						{
							Logger.LogSubtle($"[{displayName}] 在额外响应中找到有效数据 (尝试{i + 1})", LogCategoryNames.BatterySpy);
							return buffer;
						}
					}

					Logger.LogSubtle($"[{displayName}] 所有响应都不匹配 ({i})", LogCategoryNames.BatterySpy);
				}
				catch (IOException ioEx)
				{
					Logger.LogSubtle($"[{displayName}] IO异常: {ioEx.Message}", LogCategoryNames.BatterySpy);
					this.IsConnected = false;
					return null;
				}
				catch (TimeoutException)
				{
					// Only timeouts use up retries; after three, the while loop ends and the next
					// packet is tried.
					retries--;
					Logger.LogSubtle($"[{displayName}] 超时，剩余重试: {retries}, 数据: {HeadsetProtocol.ToHexString(queryPacket)}", LogCategoryNames.BatterySpy);
					continue;
				}
				catch (ObjectDisposedException)
				{
					Logger.LogSubtle($"[{displayName}] 设备已释放", LogCategoryNames.BatterySpy);
					this.IsConnected = false;
					return null;
				}
				// Reached when no reply matched, so this packet is not sent again.
				break;
			}
		}
		return null;
	}

	private bool IsValidHidResponse(byte[] response, byte[] sentPacket)
	{
		// A missing reply, or one shorter than three bytes, fails, because index 2 is read below.
		if (response == null || response.Length < 3)
			return false;

		// Mouse profiles need 0xCC as the first byte. Other kinds accept either 0x00 or an echo of
		// the sent packet's first byte. All kinds then require 0x12 and the profile's sub-command;
		// for example, a sent 0x03… packet passes with reply 03 12 <SubCommand>.
		return profile.Kind switch
		{
			ProfileKind.Mouse => response[0] == 0xCC && response[1] == 0x12 && response[2] == profile.SubCommand,
			_ => (response[0] == sentPacket[0] || response[0] == 0x00)
				&& response[1] == 0x12
				&& response[2] == profile.SubCommand,
		};
	}

	private bool IsValidChargingStateResponse(byte[] response, byte[] sentPacket)
	{
		// Needs more than five bytes because TryQueryLegacyChargingState reads byte 5, and byte 0
		// must echo the sent packet exactly.
		return response != null && response.Length > 5 && response[0] == sentPacket[0] && response[1] == 0x12 && response[2] == 0x08;
	}

	private bool? TryQueryLegacyChargingState()
	{
		// Runs a second full query exchange on the same stream using the headset packets, so a
		// mouse read with this option costs extra round trips.
		byte[] response = this.QueryBatteryInternal(HeadsetProtocol.BuildHeadsetQueryPackets(), IsValidChargingStateResponse, "charging-state");
		if (response == null || HeadsetProtocol.IsStandardFrame(response) || HeadsetProtocol.IsExtendedFrame(response) || HeadsetProtocol.IsZeroPayloadFrame(response))
			return null;

		// Only exactly 0x01 counts as charging. Any other value gives false, and a failed query
		// gives null, which ReadBatteryStatus treats as not charging.
		return response[5] == 0x01;
	}

	/// <summary>
	/// 发送查询包并解析电量与充电状态。
	/// </summary>
	public BatteryStatus4? ReadBatteryStatus()
	{
		byte[] response = this.QueryBattery();
		if (response == null)
			return null;

		// A standard frame, or an extended frame on a mouse, yields a placeholder status with
		// level -1 and the third flag true rather than null.
		if (HeadsetProtocol.IsStandardFrame(response))
			return new BatteryStatus4(-1, false, true, -1, -1, -1);

		if (profile.Kind == ProfileKind.Mouse && HeadsetProtocol.IsExtendedFrame(response))
			return new BatteryStatus4(-1, false, true, -1, -1, -1);

		int minimumResponseLength = GetMinimumResponseLength(response);
		if (response.Length < minimumResponseLength)
			return null;

		// The reply is validated against the first query packet, whichever packet produced it.
		if (!IsValidHidResponse(response, profile.QueryPackets[0]))
			return null;

		int powerValue;

		int resultP1 = -1;
		int resultP2 = -1;
		int resultP3 = -1;

		if (profile.Kind == ProfileKind.KeyboardLegacy)
		{
			// When the reply's first byte is 0x00, legacy keyboards may read the level from an
			// alternate offset; GetMinimumResponseLength has already ensured that offset lies
			// inside the buffer.
			if (response[0] == 0x00 && profile.AlternateBatteryLevelOffsetWhenReportIdZero.HasValue)
			{
				powerValue = response[profile.AlternateBatteryLevelOffsetWhenReportIdZero.Value];
			}
			else
			{
				powerValue = response[profile.BatteryLevelOffset];
			}
		}
		else if (profile.HasMultiBatteryDetail)
		{
			if (!HeadsetProtocol.TryParseLevels(response, out BatteryLevels dualBatteries))
				return null;

			resultP1 = dualBatteries.LeftBattery;
			resultP2 = dualBatteries.RightBattery;
			resultP3 = dualBatteries.CaseBattery;

			// The summary level is built from the left and right values only; the case level is
			// kept separately in the status.
			powerValue = HeadsetProtocol.MinNonNegative(resultP1, resultP2);
		}
		else
		{
			powerValue = response[profile.BatteryLevelOffset];
		}

		bool isCharging;

		if (profile.Kind == ProfileKind.Mouse)
		{
			isCharging = false;
			if (profile.QueryHeadsetChargingState)
			{
				bool? charging = TryQueryLegacyChargingState();
				isCharging = charging == true;
			}
		}
		else
		{
			// Any non-zero byte at this offset means charging.
			isCharging = response[profile.ChargingStateOffset] > 0;
		}

		// Bytes read directly are 0–255, so only the multi-battery branch can produce a negative
		// level and a null result.
		if (powerValue < 0) return null;

		return new BatteryStatus4(powerValue, isCharging, false, resultP1, resultP2, resultP3);
	}

	private int GetMinimumResponseLength(byte[] response)
	{
		// Grows to cover each optional offset that is set; for example, BatteryLevelOffset 6 and
		// RightBatteryLevelOffset 8 give a minimum length of 9.
		int minimumResponseLength = profile.BatteryLevelOffset + 1;
		if (profile.Kind == ProfileKind.KeyboardLegacy
			&& response[0] == 0
			&& profile.AlternateBatteryLevelOffsetWhenReportIdZero.HasValue)
		{
			minimumResponseLength = Math.Max(minimumResponseLength, profile.AlternateBatteryLevelOffsetWhenReportIdZero.Value + 1);
		}

		if (profile.RightBatteryLevelOffset.HasValue)
			minimumResponseLength = Math.Max(minimumResponseLength, profile.RightBatteryLevelOffset.Value + 1);
		if (profile.CaseBatteryLevelOffset.HasValue)
			minimumResponseLength = Math.Max(minimumResponseLength, profile.CaseBatteryLevelOffset.Value + 1);

		return minimumResponseLength;
	}

	public void Dispose()
	{
		// Exceptions from closing are swallowed so Dispose never throws, and IsConnected is
		// cleared either way.
		try { hidStream?.Dispose(); } catch { }
		IsConnected = false;
	}
}

/// <summary>
/// 接收器信息读取器：发送查询包并解析返回的 ASCII 文本。
/// </summary>
internal sealed class HidFirmwareReader : IDisposable
{
	private readonly HidDevice hidDevice;
	private readonly HidStream hidStream;

	public string DeviceId => hidDevice.DevicePath;

	public HidFirmwareReader(HidDevice device)
	{
		hidDevice = device;
		OpenConfiguration openConfig = new();
		openConfig.SetOption(OpenOption.Interruptible, true);
		openConfig.SetOption(OpenOption.Exclusive, false);
		openConfig.SetOption(OpenOption.Priority, 10);
		hidStream = device.Open(openConfig);
		hidStream.ReadTimeout = 300;
		hidStream.WriteTimeout = 300;
	}

	/// <summary>
	/// 发送查询报文并解析返回的 ASCII 文本。
	/// </summary>
	public string ReadFirmwareVersion()
	{
		try
		{
			// 1. 发送查询包（64字节）
			byte[] sendBuffer = new byte[64];
			// ProbePacket is copied into a zero-padded 64-byte buffer; a probe longer than 64
			// bytes would make Array.Copy throw and end in the catch below.
			Array.Copy(HeadsetProtocol.ProbePacket, sendBuffer, HeadsetProtocol.ProbePacket.Length);
			hidStream.Write(sendBuffer);

			Logger.LogSubtle($"序列号查询包发送: {HeadsetProtocol.ToHexString(sendBuffer.Take(20).ToArray())}", LogCategoryNames.BatterySpy);

			// 2. 读取返回报文
			byte[] recvBuffer = new byte[64];
			hidStream.Read(recvBuffer);

			Logger.LogSubtle($"序列号响应报文: {HeadsetProtocol.ToHexString(recvBuffer.Take(20).ToArray())}", LogCategoryNames.BatterySpy);

			if (recvBuffer.Length < 17)
			{
				Logger.LogSubtle($"序列号返回缺少字段，长度: {recvBuffer.Length}", LogCategoryNames.BatterySpy);
				return null;
			}

			// 3. 解析 ASCII 文本（偏移5处提取12字节）
			byte[] snBytes = new byte[12];
			// The text is the 12 bytes at offsets 5 through 16. ASCII decoding turns bytes above
			// 0x7F into '?' and keeps zero bytes as NUL characters in the string.
			Array.Copy(recvBuffer, 5, snBytes, 0, 12);
			string sn = System.Text.Encoding.ASCII.GetString(snBytes);

			Logger.LogSubtle($"解析出该接收器序列号: {sn}", LogCategoryNames.BatterySpy);
			return sn;
		}
		catch (Exception ex)
		{
			// Any failure, including a read or write timeout, is logged and reported as null.
			Logger.LogSubtle($"读取序列号发生异常: {ex.Message}", LogCategoryNames.BatterySpy);
			return null;
		}
	}
	public void Dispose()
	{
		try { hidStream?.Dispose(); } catch { }
	}
}
