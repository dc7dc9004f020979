/*
 * Reinterprets memory as another element type without copying. One method views length TTo
 * elements starting at buffer, and the other returns a reference to the index-th TTo after source.
 * Neither checks sizes or bounds.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Interop
{
    internal sealed class SpanUnsafeHelpers
    {
        internal static ReadOnlySpan<TTo> CreateReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
        {
            return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);
        }

        internal static ref TTo GetRefAt<TFrom, TTo>(ref TFrom source, int index)
        {
            return ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), index);
        }
    }
}
