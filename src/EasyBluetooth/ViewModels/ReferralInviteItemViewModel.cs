/*
 * Holds one referral invite row as preformatted text, set only at initialization and empty by
 * default.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.ViewModels;

public sealed class ReferralInviteItemViewModel : ObservableObject
{
    public string MaskedPhone { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
}
