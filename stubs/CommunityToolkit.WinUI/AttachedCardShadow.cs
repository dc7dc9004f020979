// Stand-in for the packages CommunityToolkit.WinUI.Extensions (Effects.Shadow, AttachedShadowBase;
// namespace CommunityToolkit.WinUI) and CommunityToolkit.WinUI.Media (AttachedCardShadow; namespace
// CommunityToolkit.WinUI.Media), not served here, with only the members this program uses (its
// XAML and code-behind). Compiled only when not on Windows; on Windows the real packages are referenced.
// Partial, so other parts can add the members they call.
using Microsoft.UI.Xaml;

namespace CommunityToolkit.WinUI
{
    public abstract partial class AttachedShadowBase : DependencyObject
    {
        public double BlurRadius { get; set; } = 12;

        public double Opacity { get; set; } = 1;

        public Windows.UI.Color Color { get; set; } = Microsoft.UI.Colors.Black;

        public string? Offset { get; set; }
    }

    public static partial class Effects
    {
        public static readonly DependencyProperty ShadowProperty =
            DependencyProperty.RegisterAttached("Shadow", typeof(AttachedShadowBase), typeof(Effects), new PropertyMetadata(null));

        public static AttachedShadowBase? GetShadow(FrameworkElement element) => (AttachedShadowBase?)element.GetValue(ShadowProperty);

        public static void SetShadow(FrameworkElement element, AttachedShadowBase? value) => element.SetValue(ShadowProperty, value);
    }
}

namespace CommunityToolkit.WinUI.Media
{
    public sealed partial class AttachedCardShadow : AttachedShadowBase
    {
        public double CornerRadius { get; set; } = 4;
    }
}
