/*
 * Shows one step of a five-step guide as a card and turns button clicks and the Escape key into
 * events that its owner handles. Present fills in the text and sets which buttons are visible,
 * then shows the card. Hide collapses it. Attach listens for key presses on an outer element until
 * Detach is called, and Escape counts only while the card is visible.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI;
using Core;

namespace EasyBluetooth.Views;

public sealed partial class PluginGuideCard : global::Microsoft.UI.Xaml.Controls.UserControl
{
    private global::Microsoft.UI.Xaml.FrameworkElement _root;
    /// <summary>
    /// Stored once so that Detach passes RemoveHandler the same delegate that Attach registered.
    /// </summary>
    private readonly global::Microsoft.UI.Xaml.Input.KeyEventHandler _keyHandler;

    public event Action NextRequested;

    public event Action SkipRequested;

    public event Action ExitRequested;

    public event Action SupportRequested;

    public PluginGuideCard()
    {
        InitializeComponent();
        _keyHandler = OnRootKeyDown;
    }

    internal void Attach(FrameworkElement root)
    {
        _root = root;
        // Passing true means the handler runs even for key presses that other controls have
        // already marked handled.
        root.AddHandler(KeyDownEvent, _keyHandler, true);
    }

    internal void Detach()
    {
        _root?.RemoveHandler(KeyDownEvent, _keyHandler);
        _root = null;
    }

    internal void Present(GuideStep step, string heading, string body, string next, bool canSkip = false, bool canSupport = false, bool busy = false)
    {
        // The step's numeric value is shown out of a fixed total of five, so a step valued 3
        // formats with (3, 5).
        ProgressText.Text = string.Format(PluginGuideController.Localize("Progress"), (int)step, 5);
        HeadingText.Text = heading;
        // Scrolls back to the top only when the text changes, so calling Present again for the
        // same step keeps the reader's place.
        if (BodyText.Text != body)
        {
            BodyText.Text = body;
            BodyScroll.ChangeView(null, 0, null, true);
        }
        NextButton.Content = next;
        // Passing null for next hides the button, and busy only disables it.
        NextButton.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
        NextButton.IsEnabled = !busy;
        SkipButton.Content = PluginGuideController.Localize("SkipPlugins");
        SkipButton.Visibility = canSkip ? Visibility.Visible : Visibility.Collapsed;
        ExitButton.Content = PluginGuideController.Localize("Exit");
        SupportButton.Content = PluginGuideController.Localize("Support");
        SupportButton.Visibility = canSupport ? Visibility.Visible : Visibility.Collapsed;
        Visibility = Visibility.Visible;
    }

    internal void Hide()
    {
        Visibility = Visibility.Collapsed;
    }

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is ignored while the card is collapsed, so a hidden card never raises an exit
        // request.
        if (Visibility != Visibility.Visible || e.Handled || e.Key != VirtualKey.Escape)
            return;
        e.Handled = true;
        ExitRequested?.Invoke();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        NextRequested?.Invoke();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SkipRequested?.Invoke();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ExitRequested?.Invoke();
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        SupportRequested?.Invoke();
    }
}
