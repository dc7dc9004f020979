using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using App.Taskbar;
using App.Interop;
using Core;
using Localization;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Threading.Tasks;
using Windows.Foundation;
#nullable disable
#pragma warning disable CS1591
#pragma warning disable CS0618
#pragma warning disable CS0169
#pragma warning disable CS0612
#pragma warning disable CS8618
namespace App.Controls;

public sealed partial class MainWindow2 : Window, IDisposable
{
  /// <summary>
  /// Builds the tray context menu, with items shown in the order they are added. One handler
  /// instance serves both the Opening event and the activation command. Its Item ends up as the
  /// widget toggle item created below.
  /// </summary>
  private MenuFlyout BuildContextMenu()
  {
    MainWindow2.MenuCommandHandler handler = new MainWindow2.MenuCommandHandler();
    handler.Owner = this;
    MenuFlyout menuFlyout = new MenuFlyout();
    handler.Item = null;
    menuFlyout.Opening += new EventHandler<object>(handler.OnMenuItemClicked);
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.no()),
      Command = this.ViewModel.ShowAppCommand
    });
    // The referral item and its separator are added only if the referral center is visible when
    // the menu is built. Later changes to that property do not add or remove them.
    if (this.ViewModel.ReferralCenterVisibility == Visibility.Visible)
    {
      menuFlyout.Items.Add(new MenuFlyoutItem()
      {
        Text = Localize(StringTable.nP()),
        Command = this.ViewModel.OpenReferralCenterCommand
      });
      menuFlyout.Items.Add(new MenuFlyoutSeparator());
    }
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.np()),
      Command = this.ViewModel.OpenPluginMarketplaceCommand
    });
    MenuFlyoutSubItem unifiedApiSubItem = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nQ())
    };
    unifiedApiSubItem.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nq()),
      Command = this.ViewModel.OpenUnifiedApiSettingsCommand
    });
    menuFlyout.Items.Add(unifiedApiSubItem);
    MenuFlyoutSubItem widgetSubItem = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nR())
    };
    // XamlRoot is captured once here. If the window has no Content yet, the parameter stays null.
    handler.Item = new MenuFlyoutItem()
    {
      Command = this.ViewModel.ToggleWidgetCommand,
      CommandParameter = this.Content?.XamlRoot
    };
    // OneWay bindings to the view model keep this text current while the menu lives, unlike the
    // fixed Localize texts.
    handler.Item.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.nr()),
      Mode = BindingMode.OneWay
    });
    widgetSubItem.Items.Add(handler.Item);
    MenuFlyoutItem passthroughItem = new MenuFlyoutItem()
    {
      Command = this.ViewModel.ToggleWidgetMousePassthroughCommand
    };
    passthroughItem.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.nS()),
      Mode = BindingMode.OneWay
    });
    widgetSubItem.Items.Add(passthroughItem);
    MenuFlyoutItem widgetBackgroundItem = new MenuFlyoutItem()
    {
      Command = this.ViewModel.ToggleWidgetBackgroundCommand
    };
    widgetBackgroundItem.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.ns()),
      Mode = BindingMode.OneWay
    });
    widgetSubItem.Items.Add(widgetBackgroundItem);
    menuFlyout.Items.Add(widgetSubItem);
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nT()),
      Command = this.ViewModel.OpenExternalDisplaySettingsCommand
    });
    // The field is set before OnActivationChanged is called, so that call and later
    // ActivationChanged events see this item.
    this.activationMenuItem = new MenuFlyoutItem();
    this.OnActivationChanged();
    this.activationMenuItem.Command = new CommunityToolkit.Mvvm.Input.RelayCommand(new System.Action(handler.ToggleWindowActivation));
    menuFlyout.Items.Add(this.activationMenuItem);
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nt()),
      Command = this.ViewModel.RefreshDevicesCommand
    });
    menuFlyout.Items.Add(new MenuFlyoutSeparator());
    // Not focusable and not hit-testable, so the item only shows text and cannot be clicked or
    // tabbed to.
    MenuFlyoutItem menuFlyoutItem3 = new MenuFlyoutItem()
    {
      IsTabStop = false,
      IsHitTestVisible = false
    };
    this.firstInfoItem = menuFlyoutItem3;
    menuFlyoutItem3.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString70()),
      Mode = BindingMode.OneWay
    });
    // Both info items, the expiration item and the separator below share one visibility path, so
    // they appear and hide together.
    menuFlyoutItem3.SetBinding(UIElement.VisibilityProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add(menuFlyoutItem3);
    MenuFlyoutItem menuFlyoutItem4 = new MenuFlyoutItem()
    {
      IsTabStop = false,
      IsHitTestVisible = false
    };
    this.secondInfoItem = menuFlyoutItem4;
    menuFlyoutItem4.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString72()),
      Mode = BindingMode.OneWay
    });
    menuFlyoutItem4.SetBinding(UIElement.VisibilityProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add(menuFlyoutItem4);
    // The text is chosen once by packaging state; the command is the same either way.
    MenuFlyoutItem menuFlyoutItem6 = new MenuFlyoutItem()
    {
      Text = PackageDetector.IsPackaged() ? Localize(StringTable.nu()) : Localize(StringTable.nU()),
      Command = this.ViewModel.RefreshExpirationCommand
    };
    menuFlyoutItem6.SetBinding(UIElement.VisibilityProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add(menuFlyoutItem6);
    MenuFlyoutSeparator menuFlyoutSeparator1 = new MenuFlyoutSeparator();
    menuFlyoutSeparator1.SetBinding(UIElement.VisibilityProperty, new Binding()
    {
      Source = this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add(menuFlyoutSeparator1);
    // The login toggle exists only when the app runs unpackaged.
    if (!PackageDetector.IsPackaged())
    {
      MenuFlyoutItem loginItem = new MenuFlyoutItem()
      {
        Command = this.ViewModel.ToggleLoginCommand
      };
      loginItem.SetBinding(MenuFlyoutItem.TextProperty, new Binding()
      {
        Source = this.ViewModel,
        Path = new PropertyPath(StringTable.GetString68()),
        Mode = BindingMode.OneWay
      });
      menuFlyout.Items.Add(loginItem);
    }
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nV()),
      Command = this.ViewModel.OpenPurchaseCommand
    });
    menuFlyout.Items.Add(new MenuFlyoutSeparator());
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nv()),
      Command = this.ViewModel.OpenSettingsFromTrayCommand
    });
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nW()),
      Command = this.ViewModel.CheckUpdatesCommand
    });
    menuFlyout.Items.Add(new MenuFlyoutSeparator());
    MenuFlyoutSubItem helpSubItem = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nw())
    };
    helpSubItem.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nX()),
      Command = this.ViewModel.OpenTutorialCommand
    });
    helpSubItem.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nx()),
      Command = this.ViewModel.ShowUserNoticeWindowCommand
    });
    helpSubItem.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nY()),
      Command = this.ViewModel.OpenSupportedDevicesCommand
    });
    helpSubItem.Items.Add(new MenuFlyoutSeparator());
    helpSubItem.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.ny()),
      Command = this.ViewModel.OpenFeedbackCommand
    });
    menuFlyout.Items.Add(helpSubItem);
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nZ()),
      Command = this.ViewModel.OpenAboutCommand
    });
    menuFlyout.Items.Add(new MenuFlyoutSeparator());
    menuFlyout.Items.Add(new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nz()),
      Command = this.ViewModel.ExitAppCommand
    });
    return menuFlyout;
  }

  private bool UsesDarkTheme() => ThemeService.IsSystemDarkMode();

  /// <summary>
  /// Posts the restyle to the window's dispatcher, so it runs on the UI thread whatever thread
  /// raised FontChanged. If the queue no longer accepts work, TryEnqueue returns false and the
  /// restyle is dropped.
  /// </summary>
  private void QueueRefresh()
  {
    this.DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(this.ApplyResourceStyles));
  }

  private System.Drawing.Icon CreateTrayIcon(int level)
  {
    TrayIconModel activeConfig = TrayIconRenderer.ActiveConfig;
    // Custom icons other than Modern scale from 16 px with the display, never below 16. A scale of
    // 1.5 gives 24; 0.8 gives 13, which is raised to 16. A null config, no custom icon or the
    // Modern style uses 32.
    int iconSize = activeConfig?.UseCustomTrayIcon == true && activeConfig.Style != TrayIconStyle.Modern ? Math.Max(16, (int) Math.Round(16.0 * this.GetScaleFactor())) : 32;
    return new TrayIconRenderer(activeConfig, this.UsesDarkTheme()).CreateIcon(level, iconSize);
  }

  public void RefreshBatteryStatus()
  {
    // If UpdateTrayIcon throws, ScheduleRefresh is skipped and the error is only logged. With no
    // TrayController registered, GetService returns null and no refresh is scheduled.
    try
    {
      this.UpdateTrayIcon(this.ViewModel.GetPrimaryDeviceBatteryLevel());

      EasyBluetooth.App.Current.Services.GetService<TrayController>()?.ScheduleRefresh();
    }
    catch (Exception ex)
    {
      Logger.Info(StringTable.OA() + ex.Message, null, StringTable.Oa(), StringTable.mD(), 3153);
    }
  }

  private void QueueBatteryRefresh()
  {
    // Same marshalling as QueueRefresh, so VipStateChanged can be raised from any thread.
    this.dispatcherQueue.TryEnqueue(new DispatcherQueueHandler(this.RefreshBatteryStatus));
  }

  public void Dispose()
  {
    // The flag is set before any cleanup, so a second call returns at once even if a later step
    // throws.
    if (this.disposed)
      return;
    this.disposed = true;
    EasyBluetooth.App.Current.PluginGuide.Shutdown();
    this.pluginGuideCard.Detach();
    this.reusableDetailsWindow?.CloseForShutdown();
    this.reusableDetailsWindow = null;
    // Removing with a new delegate works because delegates compare by target and method. Static
    // events such as those on ThemeService keep this window referenced until removed.
    this.Closed -= new TypedEventHandler<object, WindowEventArgs>(this.OnWindowClosed);
    this.Activated -= new TypedEventHandler<object, WindowActivatedEventArgs>(this.OnFirstActivated);
    if (this.activatedHandler != null)
    {
      this.Activated -= this.activatedHandler;
      this.activatedHandler = null;
    }
    this.appWindow.Closing -= new TypedEventHandler<AppWindow, AppWindowClosingEventArgs>(this.OnWindowClosing);
    WindowDetacher.Detach(this, this.Bindings);
    this.Bindings?.StopTracking();
    this.ViewModel.RequestTrayIconUpdate -= new System.Action<int>(this.UpdateTrayIcon);
    this.ViewModel.RequestSettingsDialog -= new Func<Task>(this.OpenSettingsAsync);
    this.ViewModel.RequestShowWindow -= new System.Action(this.ShowMainWindow2);
    this.ViewModel.RequestOpenDeviceDetails -= new System.Action<DeviceModel>(this.ShowDeviceDetails);
    this.ViewModel.RequestExit -= new System.Action(this.ExitApplication);
    this.ViewModel.RequestOpenAbout -= new System.Action<AboutWindowSection>(this.OpenAbout);
    this.ViewModel.RequestOpenFeedback -= new System.Action(this.ShowFeedback);
    this.ViewModel.RequestToggleAnnouncementsPanel -= new System.Action(this.ToggleAnnouncementsPanel);
    ThemeService.OnThemeChanged -= new System.Action(this.ReloadAppearance);
    ThemeService.OnSystemThemeChanged -= new System.Action(this.DispatchAppearance);
    UiFontOverride.FontChanged -= new System.Action(this.QueueRefresh);
    AuthService.VipStateChanged -= new System.Action(this.QueueBatteryRefresh);
    this.ViewModel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
    ThemePreviewManager.PreviewStarted -= new System.Action<int>(this.ShowOverlay);
    ThemePreviewManager.CountdownTick -= new System.Action<int>(this.UpdateOverlayText);
    ThemePreviewManager.PreviewExpired -= new Func<ThemeService.ThemeSkin, Task>(this.OnPreviewExpiredAsync);
    ThemePreviewManager.PreviewCancelled -= new System.Action(this.HideOverlay);
    this.windowStateManager?.Detach();
    this.windowStateManager = null;
    this.ClearThemeState();
    this.backdropConfiguration = null;
    this.StopDropTimer();
    // Each try block stands alone, so a failure in one cleanup group is swallowed and the rest
    // still run. Inside one block, a throw skips its remaining lines.
    try
    {
      if (this.contentHost != null)
        this.contentHost.SizeChanged -= new SizeChangedEventHandler(this.OnContentSizeChanged);
      if (this.resizeDebounceTimer != null)
      {
        this.resizeDebounceTimer.Stop();
        this.resizeDebounceTimer.Tick -= new EventHandler<object>(this.OnResizeDebounceTick);
        this.resizeDebounceTimer = null;
      }
    }
    catch
    {
    }
    try
    {
      this.hotkeyManager?.RegisterWindow(IntPtr.Zero);
      this.deviceNotifier?.Unregister();
    }
    catch
    {
    }
    // Removal needs both the subclass delegate and a live handle; the delegate field is cleared
    // afterwards.
    if (this.subclassProc != null && this.windowHandle != IntPtr.Zero)
    {
      SubclassNative.RemoveWindowSubclass(this.windowHandle, this.subclassProc, IntPtr.Zero);
      this.subclassProc = null;
    }
    if (this.trayController != null)
    {
      this.trayController.ActivationChanged -= new System.Action(this.OnActivationChanged);
      this.trayController.BatteryDisplayChanged -= new System.Action(this.OnBatteryDisplayChanged);
      this.trayController = null;
    }
    this.activationMenuItem = null;
    try
    {
      this.trayIcon?.Dispose();
      this.trayIcon = null;
      this.currentIcon?.Dispose();
      this.currentIcon = null;
    }
    catch
    {
    }
    try
    {
      if (this.refreshTimer != null)
      {
        this.refreshTimer.Stop();
        this.refreshTimer.Tick -= new EventHandler<object>(this.OnRefreshTimerTick);
        this.refreshTimer = null;
      }
    }
    catch
    {
    }
    WindowDetacher.Detach(this);
  }

  private void OpenAbout(AboutWindowSection section) => EasyBluetooth.App.Current.ShowAbout(section);

  private void ShowFeedback() => EasyBluetooth.App.Current.ShowFeedback();

  private void MinimizeWindow(object sender, RoutedEventArgs e)
  {
    // Only an overlapped presenter can minimize; with any other presenter the click does nothing.
    if (!(this.appWindow.Presenter is OverlappedPresenter presenter))
      return;
    presenter.Minimize();
  }

  private void ToggleMaximize(object sender, RoutedEventArgs e)
  {
    if (!(this.appWindow.Presenter is OverlappedPresenter presenter))
      return;
    if (presenter.State == OverlappedPresenterState.Maximized)
      presenter.Restore();
    else
      presenter.Maximize();
  }

  private void ShowStatusNotice(object sender, RoutedEventArgs e) => this.HideWithReason(StringTable.OB());

  /// <summary>
  /// Depth-first, pre-order search of the visual tree; the parent itself is never tested. Returns
  /// the first element of type T with exactly that Name, or null when none matches.
  /// </summary>
  private T FindNamedChild<T>(DependencyObject parent, string name) where T : FrameworkElement
  {
    int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
    for (int childIndex = 0; childIndex < childrenCount; ++childIndex)
    {
      DependencyObject child = VisualTreeHelper.GetChild(parent, childIndex);
      if (child is T frameworkElement && frameworkElement.Name == name)
        return frameworkElement;
      T found = this.FindNamedChild<T>(child, name);
      if ((FrameworkElement) found != (FrameworkElement) null)
        return found;
    }
    return default (T);
  }

  /// <summary>
  /// Same depth-first order as FindNamedChild, returning the first descendant of type T regardless
  /// of name, or null.
  /// </summary>
  private T FindFirstChild<T>(DependencyObject parent) where T : DependencyObject
  {
    int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
    for (int childIndex = 0; childIndex < childrenCount; ++childIndex)
    {
      DependencyObject child = VisualTreeHelper.GetChild(parent, childIndex);
      if (child is T match)
        return match;
      T found = this.FindFirstChild<T>(child);
      if ((DependencyObject) found != (DependencyObject) null)
        return found;
    }
    return default (T);
  }
}
