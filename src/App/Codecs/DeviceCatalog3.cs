/*
 * Sorts vendor/product id pairs into the families that ProbeVariants probes in different ways, and
 * lists the device models offered to users. Families one to three each pick a dedicated prober.
 * IsFamilyFive accepts every family-four pair plus more, and IsSupported accepts the union of
 * families one, two, three and five.
 */
using Devices;
using Localization;

namespace App.Codecs;

internal static class DeviceCatalog3
{
	internal const string PluginId = "gravastar-24g-plugin";

	internal static readonly KeyBinding PrimaryDevice = new KeyBinding(StringTable.BcR(), StringTable.Bcr(), false);

	internal static readonly KeyBinding SecondaryDevice = new KeyBinding(StringTable.BcS(), StringTable.Bcs(), false);

	/// <summary>
	/// Returns a model only for vendor 18 with portId 0 to 5. Products 1 and 2 reuse the shared
	/// instances, while 3 and 4 get a new binding on each call. For example, (18, 1, 6) returns
	/// null because the port is out of range.
	/// </summary>
	internal static KeyBinding GetDevice(int vendorId, int productId, int portId)
	{
		if (vendorId != 18 || portId < 0 || portId > 5)
		{
			return null;
		}

		return productId switch
		{
			1 => PrimaryDevice,
			2 => SecondaryDevice,
			3 or 4 => new KeyBinding(StringTable.BcP(), StringTable.Bcp(), false),
			5 => new KeyBinding(StringTable.BcQ(), StringTable.Bcq(), false),
			_ => null,
		};
	}

	internal static bool IsFamilyOne(int vendorId, int productId)
	{
		if (vendorId == 13652)
		{
			// The unsigned subtraction tests ranges in one comparison, since values below the
			// start wrap to large uints. This matches 62792–62793, 62795 or 62837–62839.
			if ((uint)(productId - 62792) <= 1u || productId == 62795 || (uint)(productId - 62837) <= 2u)
			{
				return true;
			}
		}

		return false;
	}

	internal static bool IsFamilyTwo(int vendorId, int productId)
	{
		if (vendorId == 13869)
		{
			// Matches 65288, or 65306 through 65310.
			if (productId == 65288 || (uint)(productId - 65306) <= 4u)
			{
				return true;
			}
		}

		if (vendorId == 14621 && productId == 6691)
		{
			return true;
		}

		return false;
	}

	internal static bool IsFamilyThree(int vendorId, int productId)
	{
		if (vendorId == 14126 && (productId == 4204 || productId == 4325))
		{
			return true;
		}

		return false;
	}

	internal static bool IsFamilyFour(int vendorId, int productId)
	{
		// True for two exact pairs, or for vendor 14234 with one of three product ids.
		if (!(vendorId == 13652 && productId == 64009) && !(vendorId == 9610 && productId == 336))
		{
			return vendorId == 14234 && productId switch
			{
				40962 or 
					40966 or 
					40969 => true,
				_ => false,
			};
		}

		return true;
	}

	internal static bool IsFamilyFive(int vendorId, int productId)
	{
		if (IsFamilyFour(vendorId, productId))
		{
			return true;
		}

		if (vendorId == 9610)
		{
			switch (productId)
			{
			case 268:
			case 413:
			case 659:
			case 660:
			case 661:
			case 662:
			case 663:
			case 677:
			case 733:
			case 745:
				return true;
			}
		}

		if (vendorId == 14234)
		{
			return productId switch
			{
				40960 or 
					40961 or 
					40964 or 
					40965 or 
					40968 => true,
				_ => false,
			};
		}

		return false;
	}

	internal static bool IsSupported(int vendorId, int productId)
	{
		if (!IsFamilyOne(vendorId, productId) && !IsFamilyTwo(vendorId, productId) && !IsFamilyThree(vendorId, productId))
		{
			return IsFamilyFive(vendorId, productId);
		}

		return true;
	}

	/// <summary>
	/// Builds a new array on every read: the fixed models followed by DeviceRegistry2.All. Entries
	/// with a repeated Name are dropped, keeping the first.
	/// </summary>
	internal static IReadOnlyList<KeyBinding> Supported
	{
		get
		{
			return new KeyBinding[6] { PrimaryDevice, SecondaryDevice, new KeyBinding(StringTable.BCL(), StringTable.BCl(), false), new KeyBinding(StringTable.BCM(), StringTable.BCm(), false), new KeyBinding(StringTable.BCN(), StringTable.BCn(), false), new KeyBinding(StringTable.BCK(), StringTable.BCk(), true) }.Concat(DeviceRegistry2.All).DistinctBy((KeyBinding m) => m.Name).ToArray();
		}
	}
}
