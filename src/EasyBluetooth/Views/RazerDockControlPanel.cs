/*
 * Builds a settings panel with a title, a description, a status line and two tabs. The first tab
 * holds an editor for the dock, and the second tab shows the mouse. The dock tab is created once
 * in the constructor, while the mouse tab is rebuilt by UpdateMouse each time the session reports
 * an identity change. That event is queued onto the UI thread before the update runs. UpdateMouse
 * fills the mouse tab with a placeholder message, a not-yet-supported message or a new editor.
 * Dispose unhooks the event, disposes the editors and, in preview mode only, closes the session.
 */
namespace EasyBluetooth.Views;

using global::Core;
using global::DeviceProfiles;
using EasyBluetooth.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using System.Threading;

internal sealed class RazerDockControlPanel : StackPanel, IDisposable
{
    private readonly LightingController _controller;
    private readonly ProfileStorage _store;
    /// <summary>
    /// In preview mode the mouse target is made up and not read from the session, and Dispose
    /// closes the session.
    /// </summary>
    private readonly bool _preview;
    private readonly DevicePowerMonitor _session;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TabView _tabs = new() { IsAddTabButtonVisible = false, CanDragTabs = false, CanReorderTabs = false };
    private readonly TabViewItem _mouseTab = new() { Header = "已连接鼠标", IsClosable = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The current mouse editor and the identity it was built for, kept so UpdateMouse can skip
    /// rebuilds and dispose the old editor.
    /// </summary>
    private RazerDockObjectEditor? _mouseEditor;
    private DeviceIdentity2? _mouseTarget;
    private bool _disposed;

    public RazerDockControlPanel(
        DevicePowerMonitor session,
        LightingController runtime,
        ProfileStorage store,
        bool preview = false)
    {
        _session = session;
        _controller = runtime;
        _store = store;
        _preview = preview;
        Spacing = 12;

        Children.Add(new TextBlock
        {
            Text = "Mouse Dock Pro 双设备控制",
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        Children.Add(new TextBlock
        {
            Text = "底座与鼠标分别设置，操作设置后直接生效。电量和鼠标身份由主窗口设备刷新更新。",
            TextWrapping = TextWrapping.Wrap
        });
        Children.Add(_status);

        // The dock editor is not kept in a field; Dispose reaches it through the tab items.
        _tabs.TabItems.Add(new TabViewItem
        {
            Header = "底座",
            IsClosable = false,
            Content = new RazerDockObjectEditor(session, session.Dock, runtime, store, preview)
        });
        _tabs.TabItems.Add(_mouseTab);
        Children.Add(_tabs);

        // Subscribing before the first UpdateMouse means a change raised during construction still
        // queues another update.
        _session.IdentityChanged += OnIdentityChanged;
        UpdateMouse();
        _status.Text = preview
            ? "手动型号功能预览：当前设备未绑定真实雷蛇底座，所有设备读写均已禁用。鼠标页展示Cobra HyperSpeed适配范围。"
            : "使用主窗口最近识别的设备；更换鼠标后请在主窗口刷新设备。";
    }

    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the update is queued on this panel's
        // dispatcher; the TryEnqueue result is ignored.
        _ = DispatcherQueue.TryEnqueue(UpdateMouse);
    }

    private void UpdateMouse()
    {
        // Covers updates queued before Dispose ran but executed after it.
        if (_disposed)
        {
            return;
        }

        // Preview builds a fixed mouse identity from the session's physical key, so the editor can
        // be shown without a real mouse.
        var target = _preview
            ? new DeviceIdentity2(_session.PhysicalKey, DeviceRole.Mouse, 0x00DA, 0L)
            : _session.Mouse;
        // On the first call both the target and _mouseTarget can be null, so the Content check
        // forces the placeholder to be built once.
        if (_mouseTarget == target && _mouseTab.Content is not null)
        {
            return;
        }

        // The previous editor is disposed before the tab content is replaced, so only one mouse
        // editor is live.
        _mouseEditor?.Dispose();
        _mouseEditor = null;
        _mouseTarget = target;
        // With the dock online but no mouse identity, the text says dock lighting still works;
        // with the dock offline, it asks the user to reconnect.
        if (!_session.Online || target is null)
        {
            _mouseTab.Header = "已连接鼠标";
            _mouseTab.Content = new TextBlock
            {
                Text = _session.Online ? "未连接鼠标，或尚未取得唯一鼠标身份。底座灯光仍可使用。" : "底座已断开，请重新连接。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12)
            };
            return;
        }

        var model = ModelCatalog.FindModel(target.ModelPid);
        // The name falls back from the model catalogue to the product catalogue, then to the PID
        // as four hex digits, e.g. 0x1234 gives "1234".
        var name = model?.Name ?? (ProductCatalog.TryGetTransaction(target.ModelPid, out var confirmed)
            ? confirmed.Name
            : $"雷蛇鼠标（{target.ModelPid:X4}）");
        _mouseTab.Header = (_preview ? "鼠标功能预览 · " : "已连接鼠标 · ") + name;
        if (model is null)
        {
            _mouseTab.Content = new TextBlock
            {
                Text = $"{name}\n已识别连接，当前型号尚未适配控制功能。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12)
            };
            return;
        }
        // The editor is created only for models found in the model catalogue; other known mice get
        // the text-only tab above.
        _mouseTab.Content = _mouseEditor = new RazerDockObjectEditor(_session, target, _controller, _store, _preview);
    }

    public void Dispose()
    {
        _disposed = true;
        _lifetime.Cancel();
        _session.IdentityChanged -= OnIdentityChanged;
        _mouseEditor?.Dispose();
        // This loop reaches the dock editor, which is not held in a field.
        foreach (var item in _tabs.TabItems.OfType<TabViewItem>())
        {
            if (item.Content is RazerDockObjectEditor editor)
            {
                editor.Dispose();
            }
        }
        // Only the preview panel closes the session; a live session is left open for whoever
        // supplied it.
        if (_preview)
        {
            _session.Close();
        }
    }
}
