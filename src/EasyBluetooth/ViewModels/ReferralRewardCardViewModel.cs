/*
 * Backs one referral reward card: title and server type are fixed at creation, while progress,
 * status and action fields notify bindings when changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace EasyBluetooth.ViewModels;

public sealed partial class ReferralRewardCardViewModel : ObservableObject
{
    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _actionText = string.Empty;

    /// <summary>
    /// Collapsed by default, so the action stays hidden until assigned.
    /// </summary>
    [ObservableProperty]
    private Visibility _actionVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private bool _isActionEnabled;

    public int ServerType { get; init; }
    public string Title { get; init; } = string.Empty;
}
