/*
 * Wraps comctl32's window subclassing: SetWindowSubclass attaches a SubclassProc callback under an
 * id, RemoveWindowSubclass detaches it, and DefSubclassProc hands a message on to the next handler
 * in the chain. InlineBuffer<T> is a fixed run of 11 elements stored inline.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Interop
{
    internal static class SubclassNative
    {
        [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
        public static extern nint SetWindowSubclass(nint hWnd, SubclassProc subclassProc, nint subclassId, nint refData);
        [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
        public static extern int RemoveWindowSubclass(nint hWnd, SubclassProc subclassProc, nint subclassId);
        [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
        private static extern nint DefSubclassProcNative(nint hWnd, uint message, nint wParam, nint lParam);
        /// <summary>
        /// Takes the message as nint to match SubclassProc and narrows it to the native uint with
        /// unchecked, so high bits are dropped instead of throwing.
        /// </summary>
        public static nint DefSubclassProc(nint hWnd, nint message, nint wParam, nint lParam, nint subclassId, nint refData)
            => DefSubclassProcNative(hWnd, unchecked((uint)message), wParam, lParam);
        /// <summary>
        /// A delegate given to SetWindowSubclass must stay referenced until RemoveWindowSubclass,
        /// because the native side keeps only a function pointer to it.
        /// </summary>
        public delegate nint SubclassProc(nint hWnd, nint message, nint wParam, nint lParam, nint subclassId, nint refData);
    }
    /// <summary>
    /// InlineArray(11) repeats the single field 11 times in place, giving indexes 0 to 10 with no
    /// heap array.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    [InlineArray(11)]
    internal struct InlineBuffer<T>
    {
        private T element;
    }
}
