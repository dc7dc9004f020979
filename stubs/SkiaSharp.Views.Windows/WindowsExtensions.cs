// Stand-in for SkiaSharp.Views.Windows (package SkiaSharp.Views.WinUI, not served here): the
// namespace only, which the program imports but of which it calls no member. Compiled only when not
// on Windows; on Windows the real package is referenced.
namespace SkiaSharp.Views.Windows;

public static partial class WindowsExtensions
{
}
