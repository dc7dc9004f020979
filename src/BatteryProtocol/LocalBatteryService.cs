/*
 * Holds fixed lookup tables of USB product IDs and matches a device either by product ID or by a
 * substring of its HID interface path. Each DeviceDefinition row binds a PID to a display name, a
 * path pattern, a report ID, a device type and protocol options. DeviceCatalog2 keeps these rows
 * in two arrays searched linearly, plus a plain PID list. The finders return the first row whose
 * PID matches and whose IsWireless flag is set, or null. The Get…ProductIds methods build
 * de-duplicated PID arrays in table order. Every field is set once during type initialisation, and
 * the methods keep no other state.
 */
using System.Collections.Generic;

namespace BatteryProtocol
{
	/// <summary>
	/// 统一型号类
	/// </summary>
	internal readonly record struct DeviceDefinition(
		ushort Pid,
		string Name,
		string PathPattern,
		byte ReportId,
		DeviceType2 DeviceType,
		bool IsWireless = true,
		MouseProtocol MouseProtocolVariant = MouseProtocol.Default);

	/// <summary>
	/// 设备型号库
	/// </summary>
	internal static class DeviceCatalog2
	{
		/// <summary>
		/// The two primary PIDs are the only values IsSupportedProduct accepts; neither appears as
		/// a row in either definition table.
		/// </summary>
		public const ushort PrimaryProductIdA = 0x1ACE;
		public const ushort PrimaryProductIdB = 0x1AD0;
		/// <summary>
		/// Lower-case substrings searched for in device paths; IsMatchingInterfacePath lowercases
		/// the path first, so these must stay lower-case or they will never match.
		/// </summary>
		public const string InterfacePatternCol03 = "mi_02&col03";
		public const string InterfacePatternCol02 = "mi_02&col02";

		/// <summary>
		/// The same two values as the constants above, in array form.
		/// </summary>
		public static readonly ushort[] PrimaryProductIds = new ushort[] { PrimaryProductIdA, PrimaryProductIdB };

		/// <summary>
		/// Every row here is a keyboard with report ID 3 and IsWireless left at its default of
		/// true. Most rows use the col03 pattern; 0x18A0 uses col02 and 0x18B4 uses the bthenum
		/// pattern. Lookups return the first matching row, so order matters only if a PID is ever
		/// listed twice.
		/// </summary>
		private static readonly DeviceDefinition[] WirelessDefinitions = new DeviceDefinition[]
		{
			new DeviceDefinition(0x1960, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18A0, "G810", InterfacePatternCol02, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x197F, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A00, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A02, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A01, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A72, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A70, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B0C, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B0A, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x197D, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x197B, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1845, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1877, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18CD, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A1A, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A18, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18E5, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18E3, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1958, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B16, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1C0C, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A68, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A66, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x195E, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x195C, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A59, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A57, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A88, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18E1, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1949, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1947, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1847, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18B4, "G810", "bthenum", 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x185B, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A94, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A92, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B67, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B63, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1846, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1908, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1906, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1979, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1977, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1910, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A9B, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A03, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1898, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x19F4, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A8D, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1AF5, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1AF3, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1A30, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1854, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1869, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1866, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x19B6, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1822, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1837, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x184A, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x183D, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x8502, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1807, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x17E0, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x18C6, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1ABE, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1C5A, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B4C, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B6E, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B2C, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x8854, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B22, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
			new DeviceDefinition(0x1B23, "G810", InterfacePatternCol03, 3, DeviceType2.Keyboard),
		};

		/// <summary>
		/// 支持的 PID 列表
		/// </summary>
		private static readonly ushort[] ProductIds = new ushort[]
		{
			0x1A87, 0x1A85, 0x1A86, 0x1B84, 0x1B82, 0x1B83, 0x1B81, 0x1A88, 0x1A89, 0x1AA8,
			0x1AA6, 0x1AA7, 0x1A85, 0x1A83, 0x184D, 0x196B, 0x193C, 0x193E, 0x1875, 0x18AF,
			0x19FE, 0x19FC, 0x18CF, 0x18F8, 0x1AB3, 0x1B78, 0x1AAE, 0x1AB5, 0x19F8, 0x19F6,
			0x1951, 0x1A07, 0x1B12, 0x1A05, 0x190C, 0x1954, 0x1835, 0x1945, 0x194B, 0x1B30,
			0x1C5E, 0x1899, 0x18AA, 0x1866, 0x1864, 0x1865, 0x1906, 0x1904, 0x1905, 0x18A8,
			0x18A6, 0x18A7, 0x1A44, 0x1A42, 0x1A43, 0x1A41, 0x1B74, 0x1B72, 0x1B73, 0x1B71,
			0x1843, 0x1841, 0x1842, 0x1840, 0x1914, 0x1912, 0x1913, 0x1911, 0x1A30, 0x1A2E,
			0x1A2F, 0x1A2D, 0x1AA0, 0x1A9E, 0x1A9F, 0x1A9D,
		};

		/// <summary>
		/// ReportId 为 0xCC 的设备库
		/// </summary>
		private static readonly DeviceDefinition[] WiredDefinitions = new DeviceDefinition[]
		{
			new DeviceDefinition(0x1AFA, "Z2", string.Empty, 0xCC, DeviceType2.Mouse),
			new DeviceDefinition(0x1B84, "Z3", string.Empty, 0xCC, DeviceType2.Mouse),
			new DeviceDefinition(0x1CAC, "Z3", string.Empty, 0xCC, DeviceType2.Mouse),
		};

		/// <summary>
		/// Only the two primary PIDs count, and PIDs from the tables or from ProductIds return
		/// false here. For example, 0x1ACE gives true and 0x1960 gives false.
		/// </summary>
		public static bool IsSupportedProduct(ushort pid) => pid == PrimaryProductIdA || pid == PrimaryProductIdB;

		/// <summary>
		/// Linear first-match scan of WirelessDefinitions. The nullable return lets callers tell
		/// "not listed" from a real row, and a row with IsWireless false is skipped as if it were
		/// absent.
		/// </summary>
		public static DeviceDefinition? FindWirelessDefinition(ushort pid)
		{
			for (int index = 0; index < WirelessDefinitions.Length; index++)
			{
				DeviceDefinition definition = WirelessDefinitions[index];
				if (definition.Pid == pid && definition.IsWireless)
				{
					return definition;
				}
			}
			return null;
		}

		/// <summary>
		/// 获取主设备库中的所有无线 PID
		/// </summary>
		public static ushort[] GetWirelessProductIds()
		{
			// A List is used so Contains can drop repeated PIDs while keeping first-seen table
			// order; since every current row is a wireless keyboard, the result is simply the
			// table's PIDs in order.
			var result = new List<ushort>();
			for (int i = 0; i < WirelessDefinitions.Length; i++)
			{
				DeviceDefinition d = WirelessDefinitions[i];
				// A row must be both wireless and a keyboard, so a row of any other type in this
				// table would be left out of the result.
				if (d.IsWireless && d.DeviceType == DeviceType2.Keyboard && !result.Contains(d.Pid))
				{
					result.Add(d.Pid);
				}
			}
			// A new array is built on each call, so callers may change it without touching the
			// table.
			return result.ToArray();
		}

		/// <summary>
		/// 获取所有 PID
		/// </summary>
		public static ushort[] GetProductIds()
		{
			// Returns the stored array itself, not a copy, so a caller that writes to it changes
			// what every later caller sees. Entries come back exactly as listed, including any
			// repeats.
			return ProductIds;
		}

		/// <summary>
		/// 获取 PID 描述
		/// </summary>
		public static string GetDeviceName(ushort pid)
		{
			// Only 0x1A07 has a fixed name, and the definition tables are not consulted. Any other
			// PID becomes four upper-case, zero-padded hex digits: 0x1A05 gives BT_PID_1A05 and
			// 0x00FF gives BT_PID_00FF.
			return pid switch
			{
				0x1A07 => "G810-1",
				_ => $"BT_PID_{pid:X4}",
			};
		}

		/// <summary>
		/// 在 ReportId 为 0xCC 的设备库中查找
		/// </summary>
		public static DeviceDefinition? FindWiredDefinition(ushort pid)
		{
			// The same first-match scan as FindWirelessDefinition, but over the report-ID 0xCC
			// table. Its rows leave IsWireless at the default true, so that test never rejects
			// them. 0x1B84 also sits in ProductIds, but this lookup reads only this table.
			for (int index = 0; index < WiredDefinitions.Length; index++)
			{
				DeviceDefinition definition = WiredDefinitions[index];
				if (definition.Pid == pid && definition.IsWireless)
				{
					return definition;
				}
			}
			return null;
		}

		/// <summary>
		/// 获取 ReportId 为 0xCC 的设备库中的无线 PID
		/// </summary>
		public static ushort[] GetWiredProductIds()
		{
			// Keeps wireless mouse rows, de-duplicated in table order; with the current three rows
			// it yields 0x1AFA, 0x1B84 and 0x1CAC.
			var result = new List<ushort>();
			for (int i = 0; i < WiredDefinitions.Length; i++)
			{
				DeviceDefinition d = WiredDefinitions[i];
				if (d.IsWireless && d.DeviceType == DeviceType2.Mouse && !result.Contains(d.Pid))
				{
					result.Add(d.Pid);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// 判断设备路径是否匹配数据接口
		/// </summary>
		public static bool IsMatchingInterfacePath(string path)
		{
			// Invariant lower-casing makes the match case-insensitive without culture-specific
			// rules; a null path throws NullReferenceException here.
			string lowerPath = path.ToLowerInvariant();
			// A plain substring test, so a pattern anywhere in the path counts; for example, a
			// path containing MI_02&Col02 matches col02 after lowering. The path is not compared
			// with any particular PID's PathPattern.
			return lowerPath.Contains(InterfacePatternCol03) || lowerPath.Contains(InterfacePatternCol02) || lowerPath.Contains("bthenum");
		}
	}
}
