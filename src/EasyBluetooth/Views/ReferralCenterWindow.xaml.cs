/*
 * Shows the referral center view model in a window whose first size and position depend on the
 * window's DPI and the work area of its display. The constructor binds the view model, sizes and
 * centers the window, then subscribes to activation and close. Each activation that is not a
 * deactivation reloads the view model; only the first one resets invites. Both redeem buttons go
 * through one confirmation path, which calls RedeemAsync only when the matching reward card is
 * enabled, the view model is not paused, and the user picks the primary button. Closing removes
 * both handlers and detaches the window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using EasyBluetooth.ViewModels;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 推荐中心窗口；按屏幕工作区做可收缩的首次大小与居中。
    /// </summary>
    public sealed partial class ReferralCenterWindow : Window
    {
        /// <summary>推荐活动说明页。</summary>
        private const string ReferralCampaignUrl = "https://www.app-site.example/bluetooth/referral-campaign/";
        /// <summary>逻辑首选宽度（96 DPI）。</summary>
        private const double DefaultLogicalWidth = 780;
        /// <summary>逻辑首选高度（96 DPI）。</summary>
        private const double DefaultLogicalHeight = 720;
        /// <summary>工作区四边留白（逻辑像素），避免窗口贴满屏、难以找到。</summary>
        private const double ScreenMarginLogical = 24;
        /// <summary>窗口激活时首次刷新数据。</summary>
        private bool _loaded;

        /// <summary>当前窗口使用的推荐中心视图模型。</summary>
        public ReferralCenterViewModel ViewModel { get; }

        /// <summary>
        /// 初始化推荐中心窗口，并绑定视图模型到页面根节点.
        /// </summary>
        public ReferralCenterWindow(ReferralCenterViewModel viewModel)
        {
            // The view model is assigned before InitializeComponent so it is already set when the
            // page root gets its DataContext.
            ViewModel = viewModel;
            InitializeComponent();
            WindowContentRegistrar.Attach(this, ("root", Content));
            RootGrid.DataContext = ViewModel;

            Title = Localizer.Translate("ReferralCenterWindow.Title");

            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);

            // This runs before the Activated handler is attached, so the window is sized and
            // placed before its first activation.
            ApplyDpiAwareInitialBounds(hwnd, windowId, appWindow);

            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsMaximizable = true;
                presenter.IsMinimizable = true;
            }

            Activated += OnActivated;
            Closed += OnClosed;
        }

        /// <summary>
        /// 释放窗口事件订阅并解除窗口绑定.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            Closed -= OnClosed;
            Activated -= OnActivated;
            WindowDetacher.Detach(this);
        }

        /// <summary>
        /// 按 DPI 计算并应用窗口初始尺寸和位置.
        /// </summary>
        private static void ApplyDpiAwareInitialBounds(IntPtr handle, Microsoft.UI.WindowId windowId, AppWindow appWindow)
        {
            // A zero handle falls back to 96 DPI, so the scale is 1.0 and the logical sizes are
            // used unchanged.
            var dpi = handle == IntPtr.Zero ? 96u : DpiHelper.GetDpiForWindow(handle);
            var scale = dpi / 96.0;
            // At 144 DPI the scale is 1.5, which gives a preferred size of 1170×1080 and a margin
            // of 36.
            var preferredW = (int)Math.Round(DefaultLogicalWidth * scale);
            var preferredH = (int)Math.Round(DefaultLogicalHeight * scale);
            var margin = (int)Math.Round(ScreenMarginLogical * scale);

            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            // With no display area there is no work area to clamp against, so the window only gets
            // the preferred size and is not moved.
            if (displayArea == null)
            {
                appWindow.Resize(new SizeInt32(preferredW, preferredH));
                return;
            }

            var work = displayArea.WorkArea;
            // Math.Max keeps each size at least 1 when the work area is smaller than twice the
            // margin. For example, a 1920×1040 work area at scale 1.5 leaves 1848×968, so the
            // window becomes 1170×968.
            var usableW = Math.Max(1, work.Width - margin * 2);
            var usableH = Math.Max(1, work.Height - margin * 2);
            var winW = Math.Min(preferredW, usableW);
            var winH = Math.Min(preferredH, usableH);

            appWindow.Resize(new SizeInt32(winW, winH));

            // Centering uses the full work area rather than the usable area, so any leftover space
            // is split evenly. In the example above, posX is X+375 and posY is Y+36, because
            // integer division rounds down.
            var posX = work.X + (work.Width - winW) / 2;
            var posY = work.Y + (work.Height - winH) / 2;
            appWindow.Move(new PointInt32(posX, posY));
        }

        /// <summary>
        /// 窗口激活时在需要时执行首次加载或刷新数据.
        /// </summary>
        private void OnActivated(object sender, WindowActivatedEventArgs args)
        {
            // Code and pointer activation both fall through, so each time the window returns to
            // the foreground it reloads.
            if (args.WindowActivationState == WindowActivationState.Deactivated) return;
            if (!_loaded)
            {
                _loaded = true;
                // The task is discarded, so the handler returns without waiting for the load to
                // finish.
                _ = ViewModel.LoadAsync(resetInvites: true);
            }
            else
            {
                _ = ViewModel.LoadAsync(resetInvites: false);
            }
        }

        // ---------------- 事件处理 ----------------

        private async void OnRedeemVipClick(object sender, RoutedEventArgs e)
        {
            await ConfirmAndRedeemAsync(serverType: 1);
        }

        /// <summary>
        /// 用系统默认浏览器打开推荐活动说明页.
        /// </summary>
        private void OnActivityInfoClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the OS open the address in its default handler. Any
                // exception from launching is caught and ignored, so a failed launch does nothing
                // visible.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ReferralCampaignUrl,
                    UseShellExecute = true,
                });
            }
            catch
            {
            }
        }

        private async void OnRedeemAddonClick(object sender, RoutedEventArgs e)
        {
            await ConfirmAndRedeemAsync(serverType: 2);
        }

        private async Task ConfirmAndRedeemAsync(int serverType)
        {
            // Any serverType other than 1 selects the add-on reward and its dialog text.
            var card = serverType == 1 ? ViewModel.VipReward : ViewModel.AddonReward;
            // This guard runs before the dialog is built, so no confirmation appears for a
            // disabled card or while the view model is paused.
            if (!card.IsActionEnabled || ViewModel.IsPaused) return;

            // XamlRoot ties the dialog to this window's visual tree. DefaultButton set to Close
            // means Enter cancels rather than redeems.
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = Localizer.Translate("ReferralCenterWindow.RedeemConfirm.Title"),
                Content = Localizer.Translate(serverType == 1
                        ? "ReferralCenterWindow.RedeemConfirm.Vip.Content"
                        : "ReferralCenterWindow.RedeemConfirm.Addon.Content"),
                PrimaryButtonText = Localizer.Translate("ReferralCenterWindow.RedeemConfirm.PrimaryButtonText"),
                CloseButtonText = Localizer.Translate("ReferralCenterWindow.RedeemConfirm.CloseButtonText"),
                DefaultButton = ContentDialogButton.Close,
            };

            var result = await DialogGate.ShowConfirmAsync(dialog, -1);
            // The close button, or any other dismissal, returns without redeeming.
            if (result != ContentDialogResult.Primary) return;

            await ViewModel.RedeemAsync(serverType);
        }
    }
}
