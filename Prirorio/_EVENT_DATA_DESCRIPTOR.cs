/*
 * Declares a fixed 16-byte struct whose only instance field is the 64-bit DataPointer. The nested
 * unions and parts structs are type declarations, not fields, so they add nothing to its size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Size = 16 fixes the marshaled size, so the 8 bytes after DataPointer are padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EVENT_DATA_DESCRIPTOR
{
	private long DataPointer;

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	internal struct SizeUnion
	{
		/// <summary>
		/// The int at offset 0 fills all 4 bytes of the union.
		/// </summary>
		[FieldOffset(0)]
		private int Size;

		/// <summary>
		/// Size = 4 keeps this at 4 bytes although its one short takes only 2.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 4)]
		internal struct SizeParts
		{
			private short Low;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	internal struct ReservedUnion
	{
		[FieldOffset(0)]
		private int Reserved;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		internal struct ReservedParts
		{
			private short Low;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	internal struct ExtraUnion
	{
		[FieldOffset(0)]
		private int Value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		internal struct ExtraParts
		{
			private short Low;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	internal struct TailUnion
	{
		[FieldOffset(0)]
		private int Value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		internal struct TailParts
		{
			private short Low;
		}
	}
}
