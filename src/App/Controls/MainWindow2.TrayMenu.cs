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
  private MenuFlyout BuildContextMenu()
  {
    MainWindow2.MenuCommandHandler handler = new MainWindow2.MenuCommandHandler();
    handler.Owner = this;
    MenuFlyout menuFlyout = new MenuFlyout();
    handler.Item = (MenuFlyoutItem) null;
    menuFlyout.Opening += new EventHandler<object>(handler.OnMenuItemClicked);
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.no()),
      Command = (ICommand) this.ViewModel.ShowAppCommand
    });
    if (this.ViewModel.ReferralCenterVisibility == Visibility.Visible)
    {
      menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
      {
        Text = Localize(StringTable.nP()),
        Command = (ICommand) this.ViewModel.OpenReferralCenterCommand
      });
      menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    }
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.np()),
      Command = (ICommand) this.ViewModel.OpenPluginMarketplaceCommand
    });
    MenuFlyoutSubItem menuFlyoutSubItem = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nQ())
    };
    menuFlyoutSubItem.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nq()),
      Command = (ICommand) this.ViewModel.OpenUnifiedApiSettingsCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutSubItem);
    MenuFlyoutSubItem menuFlyoutSubItem1 = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nR())
    };
    handler.Item = new MenuFlyoutItem()
    {
      Command = (ICommand) this.ViewModel.ToggleWidgetCommand,
      CommandParameter = (object) this.Content?.XamlRoot
    };
    ((FrameworkElement) handler.Item).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.nr()),
      Mode = BindingMode.OneWay
    });
    menuFlyoutSubItem1.Items.Add((MenuFlyoutItemBase) handler.Item);
    MenuFlyoutItem menuFlyoutItem1 = new MenuFlyoutItem()
    {
      Command = (ICommand) this.ViewModel.ToggleWidgetMousePassthroughCommand
    };
    ((FrameworkElement) menuFlyoutItem1).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.nS()),
      Mode = BindingMode.OneWay
    });
    menuFlyoutSubItem1.Items.Add((MenuFlyoutItemBase) menuFlyoutItem1);
    MenuFlyoutItem menuFlyoutItem2 = new MenuFlyoutItem()
    {
      Command = (ICommand) this.ViewModel.ToggleWidgetBackgroundCommand
    };
    ((FrameworkElement) menuFlyoutItem2).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.ns()),
      Mode = BindingMode.OneWay
    });
    menuFlyoutSubItem1.Items.Add((MenuFlyoutItemBase) menuFlyoutItem2);
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutSubItem1);
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nT()),
      Command = (ICommand) this.ViewModel.OpenExternalDisplaySettingsCommand
    });
    this.activationMenuItem = new MenuFlyoutItem();
    this.OnActivationChanged();
    this.activationMenuItem.Command = (ICommand) new CommunityToolkit.Mvvm.Input.RelayCommand(new System.Action(handler.ToggleWindowActivation));
    menuFlyout.Items.Add((MenuFlyoutItemBase) this.activationMenuItem);
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nt()),
      Command = (ICommand) this.ViewModel.RefreshDevicesCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    MenuFlyoutItem menuFlyoutItem3 = new MenuFlyoutItem()
    {
      IsTabStop = false,
      IsHitTestVisible = false
    };
    this.firstInfoItem = menuFlyoutItem3;
    ((FrameworkElement) menuFlyoutItem3).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString70()),
      Mode = BindingMode.OneWay
    });
    ((FrameworkElement) menuFlyoutItem3).SetBinding(UIElement.VisibilityProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutItem3);
    MenuFlyoutItem menuFlyoutItem4 = new MenuFlyoutItem()
    {
      IsTabStop = false,
      IsHitTestVisible = false
    };
    this.secondInfoItem = menuFlyoutItem4;
    ((FrameworkElement) menuFlyoutItem4).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString72()),
      Mode = BindingMode.OneWay
    });
    ((FrameworkElement) menuFlyoutItem4).SetBinding(UIElement.VisibilityProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutItem4);
    MenuFlyoutItem menuFlyoutItem6 = new MenuFlyoutItem()
    {
      Text = PackageDetector.IsPackaged() ? Localize(StringTable.nu()) : Localize(StringTable.nU()),
      Command = (ICommand) this.ViewModel.RefreshExpirationCommand
    };
    ((FrameworkElement) menuFlyoutItem6).SetBinding(UIElement.VisibilityProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutItem6);
    MenuFlyoutSeparator menuFlyoutSeparator1 = new MenuFlyoutSeparator();
    ((FrameworkElement) menuFlyoutSeparator1).SetBinding(UIElement.VisibilityProperty, (BindingBase) new Binding()
    {
      Source = (object) this.ViewModel,
      Path = new PropertyPath(StringTable.GetString71()),
      Mode = BindingMode.OneWay
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutSeparator1);
    if (!PackageDetector.IsPackaged())
    {
      MenuFlyoutItem menuFlyoutItem5 = new MenuFlyoutItem()
      {
        Command = (ICommand) this.ViewModel.ToggleLoginCommand
      };
      ((FrameworkElement) menuFlyoutItem5).SetBinding(MenuFlyoutItem.TextProperty, (BindingBase) new Binding()
      {
        Source = (object) this.ViewModel,
        Path = new PropertyPath(StringTable.GetString68()),
        Mode = BindingMode.OneWay
      });
      menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutItem5);
    }
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nV()),
      Command = (ICommand) this.ViewModel.OpenPurchaseCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nv()),
      Command = (ICommand) this.ViewModel.OpenSettingsFromTrayCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nW()),
      Command = (ICommand) this.ViewModel.CheckUpdatesCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    MenuFlyoutSubItem menuFlyoutSubItem2 = new MenuFlyoutSubItem()
    {
      Text = Localize(StringTable.nw())
    };
    menuFlyoutSubItem2.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nX()),
      Command = (ICommand) this.ViewModel.OpenTutorialCommand
    });
    menuFlyoutSubItem2.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nx()),
      Command = (ICommand) this.ViewModel.ShowUserNoticeWindowCommand
    });
    menuFlyoutSubItem2.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nY()),
      Command = (ICommand) this.ViewModel.OpenSupportedDevicesCommand
    });
    menuFlyoutSubItem2.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    menuFlyoutSubItem2.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.ny()),
      Command = (ICommand) this.ViewModel.OpenFeedbackCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) menuFlyoutSubItem2);
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nZ()),
      Command = (ICommand) this.ViewModel.OpenAboutCommand
    });
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutSeparator());
    menuFlyout.Items.Add((MenuFlyoutItemBase) new MenuFlyoutItem()
    {
      Text = Localize(StringTable.nz()),
      Command = (ICommand) this.ViewModel.ExitAppCommand
    });
    return menuFlyout;
  }

  private bool UsesDarkTheme() => ThemeService.IsSystemDarkMode();

  private void QueueRefresh()
  {
    this.DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(this.ApplyResourceStyles));
  }

  private System.Drawing.Icon CreateTrayIcon(int level)
  {
    TrayIconModel activeConfig = TrayIconRenderer.ActiveConfig;
    int num = activeConfig?.UseCustomTrayIcon == true && activeConfig.Style != TrayIconStyle.Modern ? Math.Max(16, (int) Math.Round(16.0 * this.GetScaleFactor())) : 32;
    return new TrayIconRenderer(activeConfig, this.UsesDarkTheme()).CreateIcon(level, num);
  }

  public void RefreshBatteryStatus()
  {
    try
    {
      int level = this.ViewModel.GetPrimaryDeviceBatteryLevel();
      this.UpdateTrayIcon(level);

      var mgr = EasyBluetooth.App.Current.Services.GetService<TrayController>();
      mgr?.ScheduleRefresh();
    }
    catch (Exception ex)
    {
      Logger.Info(StringTable.OA() + ex.Message, (Exception) null, StringTable.Oa(), StringTable.mD(), 3153);
    }
  }

  private void QueueBatteryRefresh()
  {
    this.dispatcherQueue.TryEnqueue(new DispatcherQueueHandler(this.RefreshBatteryStatus));
  }

  public void Dispose()
  {
    if (this.disposed)
      return;
    this.disposed = true;
    EasyBluetooth.App.Current.PluginGuide.Shutdown();
    this.pluginGuideCard.Detach();
    this.reusableDetailsWindow?.CloseForShutdown();
    this.reusableDetailsWindow = (DeviceDetailsWindow) null;
    this.Closed -= new TypedEventHandler<object, WindowEventArgs>(this.OnWindowClosed);
    this.Activated -= new TypedEventHandler<object, WindowActivatedEventArgs>(this.OnFirstActivated);
    if (this.activatedHandler != null)
    {
      this.Activated -= this.activatedHandler;
      this.activatedHandler = (TypedEventHandler<object, WindowActivatedEventArgs>) null;
    }
    this.appWindow.Closing -= new TypedEventHandler<AppWindow, AppWindowClosingEventArgs>(this.OnWindowClosing);
    WindowDetacher.Detach((Window) this, (object) this.Bindings);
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
    this.windowStateManager = (WindowStateManager) null;
    this.ClearThemeState();
    this.backdropConfiguration = (Microsoft.UI.Composition.SystemBackdrops.SystemBackdropConfiguration) null;
    this.StopDropTimer();
    try
    {
      if (this.contentHost != (Grid) null)
        this.contentHost.SizeChanged -= new SizeChangedEventHandler(this.OnContentSizeChanged);
      if (this.resizeDebounceTimer != (DispatcherTimer) null)
      {
        this.resizeDebounceTimer.Stop();
        this.resizeDebounceTimer.Tick -= new EventHandler<object>(this.OnResizeDebounceTick);
        this.resizeDebounceTimer = (DispatcherTimer) null;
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
    if (this.subclassProc != null && this.windowHandle != IntPtr.Zero)
    {
      SubclassNative.RemoveWindowSubclass(this.windowHandle, this.subclassProc, IntPtr.Zero);
      this.subclassProc = null;
    }
    if (this.trayController != null)
    {
      this.trayController.ActivationChanged -= new System.Action(this.OnActivationChanged);
      this.trayController.BatteryDisplayChanged -= new System.Action(this.OnBatteryDisplayChanged);
      this.trayController = (TrayController) null;
    }
    this.activationMenuItem = (MenuFlyoutItem) null;
    try
    {
      this.trayIcon?.Dispose();
      this.trayIcon = null;
      this.currentIcon?.Dispose();
      this.currentIcon = (System.Drawing.Icon) null;
    }
    catch
    {
    }
    try
    {
      if (this.refreshTimer != (DispatcherTimer) null)
      {
        this.refreshTimer.Stop();
        this.refreshTimer.Tick -= new EventHandler<object>(this.OnRefreshTimerTick);
        this.refreshTimer = (DispatcherTimer) null;
      }
    }
    catch
    {
    }
    WindowDetacher.Detach((Window) this);
  }

  private void OpenAbout(AboutWindowSection section) => EasyBluetooth.App.Current.ShowAbout(section);

  private void ShowFeedback() => EasyBluetooth.App.Current.ShowFeedback();

  private void MinimizeWindow(object sender, RoutedEventArgs e)
  {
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

  private T FindNamedChild<T>(DependencyObject parent, string name) where T : FrameworkElement
  {
    int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
    for (int childIndex = 0; childIndex < childrenCount; ++childIndex)
    {
      DependencyObject child = VisualTreeHelper.GetChild(parent, childIndex);
      if (child is T frameworkElement && frameworkElement.Name == name)
        return frameworkElement;
      T obj = this.FindNamedChild<T>(child, name);
      if ((FrameworkElement) obj != (FrameworkElement) null)
        return obj;
    }
    return default (T);
  }

  private T FindFirstChild<T>(DependencyObject parent) where T : DependencyObject
  {
    int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
    for (int childIndex = 0; childIndex < childrenCount; ++childIndex)
    {
      DependencyObject child = VisualTreeHelper.GetChild(parent, childIndex);
      if (child is T obj1)
        return obj1;
      T obj2 = this.FindFirstChild<T>(child);
      if ((DependencyObject) obj2 != (DependencyObject) null)
        return obj2;
    }
    return default (T);
  }
}
