/*
 * Drives phone and SMS-code login. Sending a code validates the phone number, starts a local
 * 60-second cooldown before the request, then adjusts or cancels that cooldown based on the
 * server's remaining seconds. A one-second DispatcherTimer counts _countdown down and rewrites the
 * send button text until it reaches zero. Login passes the phone, the code and, when the referral
 * section is visible, the invite code to BindReferral, and on success raises OnLoginSuccess with
 * the referral outcome. Dispose stops the timer and drops subscribers, and ticks after that are
 * ignored.
 */
using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Controls;
using Localization2;
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace EasyBluetooth.ViewModels;

public partial class LoginViewModel : ObservableObject, IDisposable
{
    private readonly BackendClient _apiService;
    /// <summary>
    /// The timer is started by StartCooldown and stopped when the countdown reaches zero, by
    /// StopCooldown, or by Dispose.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Seconds left before a new code may be requested; RefreshLocalizedTexts also reads it for the
    /// retry text.
    /// </summary>
    private int _countdown = 60;
    private bool _disposed;

    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _verifyCode = "";
    [ObservableProperty] private string _infoMessage = "";
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _isInfoOpen;
    [ObservableProperty] private string _sendButtonText = "";
    [ObservableProperty] private bool _canSendCode = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isReferralVisible;
    [ObservableProperty] private string _inviteCode = "";
    public event Action<ReferralBindOutcomeDto?>? OnLoginSuccess;
    /// <summary>
    /// The generator does not track this derived value, so OnIsReferralVisibleChanged raises its
    /// change notification.
    /// </summary>
    public Visibility ReferralVisibility => IsReferralVisible ? Visibility.Visible : Visibility.Collapsed;

    public LoginViewModel(BackendClient apiService)
    {
        _apiService = apiService;
        // CanSendCode starts true, so this sets the default send label.
        RefreshLocalizedTexts();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnCooldownTick;
    }

    private void OnCooldownTick(object? sender, object e)
    {
        if (_disposed)
        {
            return;
        }

        // After StartCooldown(60) the first tick gives 59. The tick that reaches 0 stops the timer
        // and re-enables sending, about 60 s after the start.
        _countdown--;
        if (_countdown > 0)
        {
            SendButtonText = string.Format(Localizer.Translate("LoginWindow.SendCodeButton.RetryFormat"), _countdown);
            CanSendCode = false;
            return;
        }

        _timer.Stop();
        SendButtonText = Localizer.Translate("LoginWindow.SendCodeButton.Content");
        CanSendCode = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnCooldownTick;
        OnLoginSuccess = null;
    }

    /// <summary>
    /// Rebuilds the button label in the current language from the cooldown state.
    /// </summary>
    public void RefreshLocalizedTexts()
    {
        if (CanSendCode)
        {
            SendButtonText = Localizer.Translate("LoginWindow.SendCodeButton.Content");
            return;
        }

        SendButtonText = string.Format(Localizer.Translate("LoginWindow.SendCodeButton.RetryFormat"), _countdown);
    }

    public async Task LoadReferralStatusAsync()
    {
        // Packaged builds hide the referral section without calling the backend.
        if (PackageDetector.IsPackaged())
        {
            IsReferralVisible = false;
            return;
        }

        var result = await _apiService.GetReferralPublicStatus(default);
        // Any failed call, null data, hidden flag or status other than "ACTIVE" (in any letter
        // case) hides the section, which also clears InviteCode.
        IsReferralVisible = result.Success
            && result.Data?.Visible == true
            && string.Equals(result.Data.CampaignStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase);
    }

    private void StartCooldown(int seconds)
    {
        if (_disposed)
        {
            return;
        }

        // A value of 0 or less is clamped to 1, leaving one tick before sending is re-enabled.
        // Stopping before starting restarts the interval, so the first tick comes a full second
        // later.
        _countdown = Math.Max(1, seconds);
        CanSendCode = false;
        SendButtonText = string.Format(Localizer.Translate("LoginWindow.SendCodeButton.RetryFormat"), _countdown);
        _timer.Stop();
        _timer.Start();
    }

    private void StopCooldown()
    {
        _timer.Stop();
        CanSendCode = true;
        SendButtonText = Localizer.Translate("LoginWindow.SendCodeButton.Content");
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // The number must be exactly 11 digits: a 1, then a digit from 3 to 9, then nine more
        // digits.
        if (string.IsNullOrEmpty(Phone) || !Regex.IsMatch(Phone, @"^1[3-9]\d{9}$"))
        {
            ShowMsg(Localizer.Translate("LoginWindow.Message.InvalidPhone"), true);
            return;
        }

        // The cooldown starts before the request so the button is already disabled while it is in
        // flight.
        StartCooldown(60);

        // 发送验证码
        var (success, message, remaining) = await _apiService.SendVerificationCode(Phone);

        if (!success)
        {
            ShowMsg(message, true);
            // If the server reports remaining seconds, for example 42, the countdown restarts from
            // 42. Otherwise sending is re-enabled at once.
            if (remaining.HasValue && remaining.Value > 0)
            {
                StartCooldown(remaining.Value);
            }
            else
            {
                StopCooldown();
            }
        }
        else
        {
            // On success a server-reported remaining time replaces the local 60 seconds.
            if (remaining.HasValue && remaining.Value > 0)
            {
                StartCooldown(remaining.Value);
            }

            ShowMsg(Localizer.Translate("LoginWindow.Message.CodeSent"), false);
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrEmpty(Phone) || string.IsNullOrEmpty(VerifyCode))
        {
            ShowMsg(Localizer.Translate("LoginWindow.Message.IncompleteInfo"), true);
            return;
        }

        IsBusy = true;
        // Blank codes, and any code entered while the section is hidden, are sent as null.
        var inviteCode = IsReferralVisible && !string.IsNullOrWhiteSpace(InviteCode) ? InviteCode : null;
        var (success, message, referralOutcome) = await _apiService.BindReferral(Phone, VerifyCode, inviteCode);
        IsBusy = false;

        if (success)
        {
            OnLoginSuccess?.Invoke(referralOutcome);
        }
        else
        {
            ShowMsg(message, true);
        }
    }

    private void ShowMsg(string msg, bool isError)
    {
        InfoMessage = msg;
        IsError = isError;
        IsInfoOpen = true;
    }

    public void ShowError(string message) => ShowMsg(message, true);

    /// <summary>
    /// Hiding the section clears the code so a stale value cannot be sent.
    /// </summary>
    partial void OnIsReferralVisibleChanged(bool value)
    {
        if (!value)
        {
            InviteCode = string.Empty;
        }
        OnPropertyChanged(nameof(ReferralVisibility));
    }

    partial void OnInviteCodeChanged(string value)
    {
        // Trims, uppercases and removes every character outside the allowed set, which excludes I,
        // L, O, 0 and 1. For example, " ab-1c " becomes "ABC". Assigning the result re-enters this
        // hook once, where the value now matches and the recursion stops.
        var sanitized = Regex.Replace((value ?? string.Empty).Trim().ToUpperInvariant(), "[^ABCDEFGHJKMNPQRSTUVWXYZ23456789]", string.Empty);
        if (!string.Equals(sanitized, value, StringComparison.Ordinal))
        {
            InviteCode = sanitized;
        }
    }
}
