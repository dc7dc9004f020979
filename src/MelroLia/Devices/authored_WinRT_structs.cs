namespace MelroLia.Devices
{
    /// <summary>
    /// Field order and widths here must match the signature string, one u4 for SettingTag;
    /// reordering or retyping the field breaks the binary layout the native side expects.
    /// </summary>
    [global::WinRT.WindowsRuntimeType("MelroLia.Devices", "struct(MelroLia.Devices.MessageCRequest;u4)")]
    [global::WinRT.WindowsRuntimeHelperType]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.StructTypeDetails<MessageCRequest, MessageCRequest>))]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Windows Runtime requires namespace name to be the same as the first type in the namespace.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated public type to match Windows Runtime name.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S101:Types should be named in PascalCase", Justification = "Generated public type to match Windows Runtime name.")]
    public struct MessageCRequest : global::System.IEquatable<MessageCRequest>
    {
        /// <summary>
        /// Equality and hashing rest on this single field, so two requests with the same tag are
        /// interchangeable as dictionary keys.
        /// </summary>
        public uint SettingTag;
        
        /// <summary>Creates an instance of <see cref="MessageCRequest" /> struct.</summary>
        public MessageCRequest(uint _SettingTag)
        {
            SettingTag = _SettingTag;
        }

        /// <summary>Checks for equality between two instances of <see cref="MessageCRequest" /> struct.</summary>
        public static bool operator ==(MessageCRequest x, MessageCRequest y)
        {
            // Plain integer compare; any uint, including zero, is a valid tag as far as this
            // struct is concerned.
            return x.SettingTag == y.SettingTag;
        }
        /// <summary>Checks for inequality between two instances of <see cref="MessageCRequest" /> struct.</summary>
        public static bool operator !=(MessageCRequest x, MessageCRequest y)
        {
            return !(x == y);
        }
        /// <summary>Checks for equality between this struct and another instance of <see cref="MessageCRequest" /> struct.</summary>
        public bool Equals(MessageCRequest other)
        {
            return this == other;
        }
        /// <summary>Checks for equality between this struct and an object.</summary>
        public override bool Equals(object obj)
        {
            if (obj is MessageCRequest other)
            {
                return this == other;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash of a uint is its own value, so tag 7 hashes to 7.
            return SettingTag.GetHashCode();
        }
    }
}
namespace MelroLia.Devices
{
    /// <summary>
    /// Layout is u4, u4, u4, u8 in this order; the ulong last keeps SettingValue at offset 12 by
    /// signature, with native alignment deciding any padding.
    /// </summary>
    [global::WinRT.WindowsRuntimeType("MelroLia.Devices", "struct(MelroLia.Devices.MessageCResponse;u4;u4;u4;u8)")]
    [global::WinRT.WindowsRuntimeHelperType]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.StructTypeDetails<MessageCResponse, MessageCResponse>))]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Windows Runtime requires namespace name to be the same as the first type in the namespace.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated public type to match Windows Runtime name.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S101:Types should be named in PascalCase", Justification = "Generated public type to match Windows Runtime name.")]
    public struct MessageCResponse : global::System.IEquatable<MessageCResponse>
    {
        public uint Result;
        
        public uint SettingTag;
        
        public uint SettingType;
        
        /// <summary>
        /// A 64-bit slot, so a value read here may need narrowing when SettingType says it is
        /// smaller.
        /// </summary>
        public ulong SettingValue;
        
        /// <summary>Creates an instance of <see cref="MessageCResponse" /> struct.</summary>
        public MessageCResponse(uint _Result, uint _SettingTag, uint _SettingType, ulong _SettingValue)
        {
            Result = _Result;
            SettingTag = _SettingTag;
            SettingType = _SettingType;
            SettingValue = _SettingValue;
        }

        /// <summary>Checks for equality between two instances of <see cref="MessageCResponse" /> struct.</summary>
        public static bool operator ==(MessageCResponse x, MessageCResponse y)
        {
            // All four fields take part, so responses that differ only in Result are not equal.
            return (x.Result == y.Result && x.SettingTag == y.SettingTag && x.SettingType == y.SettingType && x.SettingValue == y.SettingValue);
        }
        /// <summary>Checks for inequality between two instances of <see cref="MessageCResponse" /> struct.</summary>
        public static bool operator !=(MessageCResponse x, MessageCResponse y)
        {
            return !(x == y);
        }
        /// <summary>Checks for equality between this struct and another instance of <see cref="MessageCResponse" /> struct.</summary>
        public bool Equals(MessageCResponse other)
        {
            return this == other;
        }
        /// <summary>Checks for equality between this struct and an object.</summary>
        public override bool Equals(object obj)
        {
            if (obj is MessageCResponse other)
            {
                return this == other;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // XOR folding means swapped equal fields cancel: Result 3 and SettingTag 3 contribute
            // 3^3 = 0, so such responses collide on hash while still comparing unequal.
            return Result.GetHashCode() ^ SettingTag.GetHashCode() ^ SettingType.GetHashCode() ^ SettingValue.GetHashCode();
        }
    }
}
