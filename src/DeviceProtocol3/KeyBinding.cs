/*
 * Holds an unchangeable pairing of a physical key name, a receiver session and a binding signature
 * string, with value equality over all three. Equals, ==, != and GetHashCode use the same fields,
 * so an instance can serve as a dictionary key or set member, and the session takes part through
 * its own equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace DeviceProtocol3
{
	/// <summary>
	/// The init-only properties write readonly fields, so any change means building a new instance,
	/// for example from Clone or the constructor.
	/// </summary>
	internal sealed class KeyBinding : IEquatable<KeyBinding>
	{
		private readonly string physicalKey;

		private readonly ReceiverSession session;

		private readonly string bindingSignature;

		private Type EqualityContract
		{
			[CompilerGenerated]
			get
			{
				return typeof(KeyBinding);
			}
		}

		public string PhysicalKey
		{
			[CompilerGenerated]
			get
			{
				return physicalKey;
			}
			[CompilerGenerated]
			init
			{
				physicalKey = value;
			}
		}

		public ReceiverSession Session
		{
			[CompilerGenerated]
			get
			{
				return session;
			}
			[CompilerGenerated]
			init
			{
				session = value;
			}
		}

		public string BindingSignature
		{
			[CompilerGenerated]
			get
			{
				return bindingSignature;
			}
			[CompilerGenerated]
			init
			{
				bindingSignature = value;
			}
		}

		public KeyBinding(string PhysicalKey, ReceiverSession Session, string BindingSignature)
		{
			physicalKey = PhysicalKey;
			session = Session;
			bindingSignature = BindingSignature;
		}

		[CompilerGenerated]
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(StringTable.aXC());
			builder.Append(StringTable.RE());
			// PrintMembers always returns true, so the space before the closing brace is always
			// written.
			if (this.PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		[CompilerGenerated]
		private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.aLN());
			builder.Append(PhysicalKey);
			builder.Append(StringTable.aXc());
			builder.Append(Session);
			builder.Append(StringTable.aXD());
			builder.Append(BindingSignature);
			return true;
		}

		[CompilerGenerated]
		public static bool operator !=(KeyBinding left, KeyBinding right)
		{
			return !(left == right);
		}

		[CompilerGenerated]
		public static bool operator ==(KeyBinding left, KeyBinding right)
		{
			// The reference check comes first, so two nulls are equal without Equals being called
			// on null.
			return (object)left == right || ((object)left != null && left.Equals(right));
		}

		[CompilerGenerated]
		public override int GetHashCode()
		{
			// The hash covers the type and all three fields, matching Equals. A null field hashes
			// as 0 through the default comparer.
			return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(physicalKey)) * -1521134295 + EqualityComparer<ReceiverSession>.Default.GetHashCode(session)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(bindingSignature);
		}

		[CompilerGenerated]
		public override bool Equals(object obj)
		{
			return Equals(obj as KeyBinding);
		}

		[CompilerGenerated]
		public bool Equals(KeyBinding other)
		{
			// Strings compare ordinally, so signatures or keys that differ only in case are
			// different bindings. A null other is never equal.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(physicalKey, other.physicalKey) && EqualityComparer<ReceiverSession>.Default.Equals(session, other.session) && EqualityComparer<string>.Default.Equals(bindingSignature, other.bindingSignature));
		}

		[CompilerGenerated]
		public KeyBinding Clone()
		{
			return new KeyBinding(this);
		}

		[CompilerGenerated]
		private KeyBinding(KeyBinding original)
		{
			physicalKey = original.physicalKey;
			// The copy shares the same session object rather than duplicating it.
			session = original.session;
			bindingSignature = original.bindingSignature;
		}

		[CompilerGenerated]
		public void Deconstruct(out string PhysicalKey, out ReceiverSession Session, out string BindingSignature)
		{
			PhysicalKey = this.PhysicalKey;
			Session = this.Session;
			BindingSignature = this.BindingSignature;
		}
	}
}
