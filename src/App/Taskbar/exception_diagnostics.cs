/*
 * Gates member-only features, parses API response envelopes, formats prices, reduces several flags
 * to entitlement and upsell answers, checks RSA signatures, and drives an on-screen overlay from a
 * device snapshot. PremiumGate lets VIP users through at once. Other users get either a dialog or
 * a toast depending on AppSettings.ShowPremiumFeatureWarning, and the dialog's checkbox rewrites
 * that setting. ApiResponseParser turns an HTTP status and a JSON body into an ApiOperationResult,
 * and PriceCalculator builds PriceDisplay values. OsdStatusMonitor runs a background loop that
 * republishes overlay text only when it changes, and its Start and Dispose share one lock over the
 * loop's handle and cached state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace App.Taskbar
{
    /// <summary>
    /// Entry point for member-only actions; the answer depends only on AuthService.IsVip, and the
    /// prompts shown never change that answer within the same call.
    /// </summary>
    public static class PremiumGate
    {
        private const string PurchaseUrl = "https://vendor.example/bluetooth";

        public static bool CheckVip(string featureName)
        {
            return AuthService.IsVip;
        }

        /// <summary>
        /// Returns true only for a VIP user. A non-VIP user always gets false, whether a toast or a
        /// dialog is shown and whatever button is pressed, so callers should skip the action and
        /// can ask again later.
        /// </summary>
        public static async Task<bool> RequirePremiumAsync(Window owner, string featureName, string action)
        {
            if (CheckVip(featureName))
            {
                return true;
            }

            // With the warning setting off, a toast replaces the modal dialog so the user is not
            // blocked.
            if (!AppSettings.ShowPremiumFeatureWarning)
            {
                ShowWarningToast(action);
                return false;
            }

            // The dialog is awaited before returning, so the caller resumes only after it closes.
            await ShowVipDialogAsync(owner, action);
            return false;
        }

        /// <summary>
        /// Shows a modal member dialog; the primary button opens the purchase flow, while the close
        /// button does nothing more.
        /// </summary>
        private static async Task ShowVipDialogAsync(Window owner, string action)
        {
            // GetXamlRoot runs while the dialog is being built, so a window without
            // FrameworkElement content throws InvalidOperationException out of this method before
            // anything is shown.
            ContentDialog dialog = new ContentDialog
            {
                Title = "VIP 功能",
                Content = BuildDialogContent(action),
                CloseButtonText = "以后再说",
                PrimaryButtonText = "前往购买/续费",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = GetXamlRoot(owner)
            };
            if (await DialogGate.ShowConfirmAsync(dialog, -1) == ContentDialogResult.Primary)
            {
                // Errors opening the purchase flow are logged and swallowed so the dialog task
                // still completes normally.
                try
                {
                    EasyBluetooth.App.Current.OpenPurchase(PurchaseEntryPoint.VipFeature);
                }
                catch (Exception ex)
                {
                    Logger.Info("打开 VIP 购买页面失败: " + ex.Message, (Exception?)null, "VIP功能");
                }
            }
        }

        /// <summary>
        /// A ContentDialog needs the XamlRoot of a window's content tree; owner content that is
        /// null or not a FrameworkElement cannot supply one.
        /// </summary>
        private static XamlRoot GetXamlRoot(Window owner)
        {
            if (owner.Content is FrameworkElement content)
            {
                return content.XamlRoot;
            }

            throw new InvalidOperationException("当前窗口还没有可用的 XamlRoot，无法显示 VIP 提示。");
        }

        /// <summary>
        /// Stacks the message and a don't-show-again checkbox with 12 pixels of spacing between
        /// them.
        /// </summary>
        private static FrameworkElement BuildDialogContent(string action)
        {
            StackPanel panel = new StackPanel
            {
                Spacing = 12.0
            };
            TextBlock message = new TextBlock
            {
                Text = "“" + action + "”是会员功能，可以继续设置，但暂时不会执行。\n开通会员后会自动解除限制。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            panel.Children.Add(message);
            CheckBox checkBox = new CheckBox
            {
                Content = "不再提示"
            };
            checkBox.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            CheckBox dontShowAgain = checkBox;
            panel.Children.Add(dontShowAgain);
            // The setting is written as soon as the box is checked or unchecked, not when the
            // dialog closes, so it holds even if the user then dismisses with the close button;
            // the next non-VIP call then shows a toast instead of the dialog.
            dontShowAgain.Checked += delegate
            {
                AppSettings.ShowPremiumFeatureWarning = false;
                Logger.Info("VIP功能提示已关闭", "用户界面");
            };
            dontShowAgain.Unchecked += delegate
            {
                AppSettings.ShowPremiumFeatureWarning = true;
                Logger.Info("VIP功能提示已启用", "用户界面");
            };
            return panel;
        }

        /// <summary>
        /// Prefixes the action text and logs the toast once shown; if anything here throws, the
        /// failure is logged rather than passed to the caller.
        /// </summary>
        private static void ShowWarningToast(string message)
        {
            try
            {
                ShowToast("VIP功能提示: " + message);
                Logger.Info("VIP功能提示已显示: " + message, "用户界面");
            }
            catch (Exception ex)
            {
                Logger.Info("显示Toast通知失败，降级到日志: " + ex.Message, (Exception?)null, "用户界面");
            }
        }

        /// <summary>
        /// Builds toast XML by joining StringTable fragments around the message, parses it, and
        /// shows it through the default toast notifier.
        /// </summary>
        private static void ShowToast(string message)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                string xml = $"{StringTable.xY()}{StringTable.xy()}{StringTable.xZ()}{message}{StringTable.xz()}";
                document.LoadXml(xml);
                ToastNotification toast = new ToastNotification(document);
                ToastNotificationManager.CreateToastNotifier().Show(toast);
            }
            catch (Exception ex)
            {
                // Load or display failures are logged here and not rethrown, so ShowWarningToast
                // still goes on to log the toast as shown.
                Logger.Info("显示App Notification失败，降级到轻量Toast: " + ex.Message, (Exception?)null, "用户界面");
            }
        }
    }
    public static class ApiResponseParser
    {
        /// <summary>
        /// Web defaults use camelCase property names; case-insensitive matching is also set so
        /// differently cased names in the body still bind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Checks run in order: blank body, unreadable JSON, then HTTP status and envelope code.
        /// Only a 2xx status together with Code 200 counts as success. For example, status 200 with
        /// a body whose code is 401 yields a failure carrying the envelope message and server code
        /// 401.
        /// </summary>
        public static ApiOperationResult<T> Parse<T>(int statusCode, string responseBody)
        {
            // Whitespace-only bodies are treated as empty and never reach the deserializer.
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return ApiOperationResult<T>.Fail("API-RESP-EMPTY", false, default(T), statusCode, null);
            }

            try
            {
                ApiEnvelope<T> envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(responseBody, JsonOptions);
                // A body that is the JSON literal null deserializes to null and is reported as a
                // read failure, the same as malformed JSON.
                if (envelope == null)
                {
                    return ApiOperationResult<T>.Fail("API-RESP-READ", false, default(T), statusCode, null);
                }

                // On a server-side failure the envelope's own message and code are passed on,
                // unlike the fixed codes used for empty or unreadable bodies.
                if (statusCode < 200 || statusCode >= 300 || envelope.Code != 200)
                {
                    return ApiOperationResult<T>.Fail(envelope.Message, false, default(T), statusCode, envelope.Code);
                }

                return new ApiOperationResult<T>
                {
                    Success = true,
                    Data = envelope.Data,
                    Message = envelope.Message,
                    HttpStatusCode = statusCode,
                    ServerCode = envelope.Code
                };
            }
            catch (JsonException)
            {
                // Only JsonException is mapped to a read failure; any other exception from
                // deserialization propagates to the caller.
                return ApiOperationResult<T>.Fail("API-RESP-READ", false, default(T), statusCode, null);
            }
        }
    }
    /// <summary>
    /// Immutable value holding the three price strings and the discount flag, with value equality
    /// over all four fields.
    /// </summary>
    public readonly struct PriceDisplay : IEquatable<PriceDisplay>
    {
        private readonly string listPriceText;

        private readonly string discountText;

        private readonly string payableText;

        private readonly bool hasDiscount;

        public PriceDisplay(string ListPriceText, string DiscountText, string PayableText, bool HasDiscount)
        {
            listPriceText = ListPriceText;
            discountText = DiscountText;
            payableText = PayableText;
            hasDiscount = HasDiscount;
        }

        public string ListPriceText
        {
            get
            {
                return listPriceText;
            }
            init
            {
                listPriceText = value;
            }
        }

        public string DiscountText
        {
            get
            {
                return discountText;
            }
            init
            {
                discountText = value;
            }
        }

        public string PayableText
        {
            get
            {
                return payableText;
            }
            init
            {
                payableText = value;
            }
        }

        public bool HasDiscount
        {
            get
            {
                return hasDiscount;
            }
            init
            {
                hasDiscount = value;
            }
        }

        /// <summary>
        /// Writes the label, then each member as "Name = value" inside braces; null strings print
        /// as nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("PurchaseOptionDisplay");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder stringBuilder)
        {
            stringBuilder.Append("ListPriceText = ");
            stringBuilder.Append(ListPriceText);
            stringBuilder.Append(", DiscountText = ");
            stringBuilder.Append(DiscountText);
            stringBuilder.Append(", PayableText = ");
            stringBuilder.Append(PayableText);
            stringBuilder.Append(", HasDiscount = ");
            stringBuilder.Append(HasDiscount.ToString());
            return true;
        }

        public static bool operator !=(PriceDisplay left, PriceDisplay right)
        {
            return !(left == right);
        }

        public static bool operator ==(PriceDisplay left, PriceDisplay right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Hashes the four fields in declaration order with the default comparers, consistent with
        /// Equals so equal values hash alike; null strings are accepted.
        /// </summary>
        public override int GetHashCode()
        {
            return ((EqualityComparer<string>.Default.GetHashCode(listPriceText) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(discountText)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(payableText)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(hasDiscount);
        }

        public override bool Equals(object? obj)
        {
            return obj is PriceDisplay other && Equals(other);
        }

        /// <summary>
        /// Strings compare ordinally through the default comparer, and two null strings count as
        /// equal.
        /// </summary>
        public bool Equals(PriceDisplay other)
        {
            return EqualityComparer<string>.Default.Equals(listPriceText, other.listPriceText) && EqualityComparer<string>.Default.Equals(discountText, other.discountText) && EqualityComparer<string>.Default.Equals(payableText, other.payableText) && EqualityComparer<bool>.Default.Equals(hasDiscount, other.hasDiscount);
        }

        /// <summary>
        /// Allows positional deconstruction in the same order as the constructor parameters.
        /// </summary>
        public void Deconstruct(out string ListPriceText, out string DiscountText, out string PayableText, out bool HasDiscount)
        {
            ListPriceText = this.ListPriceText;
            DiscountText = this.DiscountText;
            PayableText = this.PayableText;
            HasDiscount = this.HasDiscount;
        }
    }
    public static class PriceCalculator
    {
        /// <summary>
        /// Non-VIP users never see the upsell. A VIP user with the overlay disabled always does.
        /// With the overlay enabled, the upsell shows only when the unified API and unified
        /// verification are both off, the license is expired, and manual verification is on. For
        /// example, isVip true, rtssOsdEnabled true and isLicenseExpired false returns false
        /// regardless of the other flags.
        /// </summary>
        public static bool ShouldShowUpsell(bool rtssOsdEnabled, bool unifiedApiEnabled, bool isVip, bool isLicenseExpired, bool unifiedVerificationEnabled, bool vipManualVerification)
        {
            if (isVip)
            {
                if (rtssOsdEnabled)
                {
                    // The non-short-circuit & gives the same result as && here; every flag in this
                    // expression must line up for true.
                    return (!unifiedApiEnabled & isLicenseExpired && !unifiedVerificationEnabled) && vipManualVerification;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the download flag to one of two tiers: A when not downloaded, a when downloaded.
        /// </summary>
        public static PriceTier ResolveTier(bool isDownloaded)
        {
            if (!isDownloaded)
            {
                return PriceTier.A;
            }

            return PriceTier.a;
        }

        /// <summary>
        /// Each amount is rounded to a whole number with "F0" and given a yuan sign; for example,
        /// basePrice 128.4 becomes "￥128". HasDiscount is set only for a positive discount, so zero
        /// or negative values give false.
        /// </summary>
        public static PriceDisplay FormatPrices(decimal basePrice, decimal discount, decimal finalPrice)
        {
            string listPriceText = "￥" + basePrice.ToString("F0");
            string discountText = "需付 ￥" + discount.ToString("F0");
            string payableText = "￥" + finalPrice.ToString("F0");
            bool hasDiscount = discount > 0m;
            return new PriceDisplay(listPriceText, discountText, payableText, hasDiscount);
        }
    }
    public static class EntitlementChecker
    {
        /// <summary>
        /// True only when the unified API is off and the user is VIP.
        /// </summary>
        public static bool IsExclusiveFlag(bool unifiedApiEnabled, bool isVip)
        {
            return !unifiedApiEnabled && isVip;
        }

        /// <summary>
        /// Ordinal comparison that ignores case; string.Equals accepts a null hardwareId without
        /// throwing.
        /// </summary>
        public static bool IsPlanMatch(string? hardwareId)
        {
            return string.Equals(hardwareId, StringTable.Yf(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns A unless all four conditions hold: license not expired, last check failed,
        /// playback observed, and a playback state name that passes IsPlanMatch. When they all
        /// hold, a status code equal to the StringTable value (ignoring case) gives B, and any
        /// other code gives a.
        /// </summary>
        public static EntitlementState ResolveEntitlement(bool isLicenseExpired, bool lastCheckSucceeded, string? lastCheckStatusCode, bool playbackObserved, string? playbackStateName)
        {
            if (!isLicenseExpired && !lastCheckSucceeded && playbackObserved && IsPlanMatch(playbackStateName))
            {
                if (!string.Equals(lastCheckStatusCode, StringTable.YG(), StringComparison.OrdinalIgnoreCase))
                {
                    return EntitlementState.a;
                }

                return EntitlementState.B;
            }

            return EntitlementState.A;
        }
    }
    public static class LicenseVerifier
    {
        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 signature over the SHA-256 of normalizedSource's UTF-8 bytes.
        /// The third argument is stripped of PEM markers and imported as the public key, and the
        /// second argument is base64-decoded as the signature. A blank argument, bad base64, a bad
        /// key or any other exception gives false rather than throwing.
        /// </summary>
        public static bool VerifySignature(string normalizedSource, string hardwareId, string signatureBase64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(normalizedSource) || string.IsNullOrWhiteSpace(hardwareId) || string.IsNullOrWhiteSpace(signatureBase64))
                {
                    return false;
                }

                // Removes the PEM header and footer (ignoring case) and all line breaks, leaving
                // only the base64 body to decode.
                string s = signatureBase64.Replace("-----BEGIN PUBLIC KEY-----", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("-----END PUBLIC KEY-----", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("\r", string.Empty).Replace("\n", string.Empty)
                    .Trim();
                byte[] publicKeyBlob = Convert.FromBase64String(s);
                RSA rSA = RSA.Create();
                try
                {
                    // Expects a DER SubjectPublicKeyInfo blob, the form carried inside a PEM
                    // public key.
                    rSA.ImportSubjectPublicKeyInfo(publicKeyBlob, out _);
                    byte[] data = Encoding.UTF8.GetBytes(normalizedSource);
                    byte[] signature = Convert.FromBase64String(hardwareId);
                    return rSA.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                finally
                {
                    ((IDisposable)rSA)?.Dispose();
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Looks for Security/publickey.pem under the application base directory first, then under
        /// the current working directory. Returns the text of the first file found, or an empty
        /// string if neither exists or reading fails.
        /// </summary>
        public static string ReadLicenseFile()
        {
            try
            {
                string baseDirectory = AppContext.BaseDirectory;
                string text = Path.Combine(baseDirectory, "Security", "publickey.pem");
                if (File.Exists(text))
                {
                    return File.ReadAllText(text);
                }

                string text2 = Path.Combine(Directory.GetCurrentDirectory(), "Security", "publickey.pem");
                if (File.Exists(text2))
                {
                    return File.ReadAllText(text2);
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
    }
    /// <summary>
    /// Every two seconds, formats the device snapshot and pushes the text to the RTSS overlay. It
    /// remembers what was last written so unchanged text is not rewritten, and logs each repeated
    /// status only once.
    /// </summary>
    internal sealed class OsdStatusMonitor : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// Guards Start, Dispose and Stop, which replace the token source and task handle; the poll
        /// loop itself runs outside this lock.
        /// </summary>
        private readonly object syncRoot = new object();

        private readonly UnifiedApiSnapshotBuilder snapshotProvider;

        private readonly RtssSharedMemory overlay = new RtssSharedMemory();

        private CancellationTokenSource? cancellation;

        private Task? pollTask;

        /// <summary>
        /// lastText and lastPublished record the last successful write; lastStatus holds the last
        /// logged status so only changes reach the log.
        /// </summary>
        private string lastText = string.Empty;

        private bool lastPublished;

        private string lastStatus = string.Empty;

        public OsdStatusMonitor(UnifiedApiSnapshotBuilder snapshotProvider)
        {
            this.snapshotProvider = snapshotProvider;
        }

        /// <summary>
        /// Polls only when both the overlay setting and the unified API setting are on. Otherwise
        /// it stops any running loop and clears the overlay, so calling Start again after a
        /// settings change applies the change.
        /// </summary>
        public void Start()
        {
            lock (syncRoot)
            {
                bool flag = AppSettings.RtssOsdEnabled && AppSettings.UnifiedApiEnabled;
                if (!flag)
                {
                    Stop(true);
                    return;
                }

                // A running loop is left alone, but a finished or faulted one is replaced, so
                // Start also restarts a loop that ended on an error.
                if (pollTask != null && !pollTask.IsCompleted)
                {
                    return;
                }

                cancellation = new CancellationTokenSource();
                // The loop runs on the thread pool, so Start returns without waiting for the first
                // update.
                pollTask = Task.Run(() => PollAsync(cancellation.Token));
                Logger.Info(StringTable.Yi(), StringTable.vI());
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                Stop(true);
            }
        }

        /// <summary>
        /// Each pass updates first, then waits. Cancellation during the delay raises
        /// OperationCanceledException, which ends the loop quietly.
        /// </summary>
        private async Task PollAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    UpdateOverlay();
                    await Task.Delay(PollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is logged and ends the loop; polling resumes only when Start
                // is called again.
                Logger.Warn(StringTable.bkx() + ex.Message, StringTable.bKb());
            }
        }

        /// <summary>
        /// Skips the write when the same text is already published. After a failed write
        /// lastPublished is false, so the next poll retries even if the text is unchanged.
        /// </summary>
        private void UpdateOverlay()
        {
            string textToWrite = SnapshotFormatter.FormatOnScreenText(snapshotProvider.GetDevices());
            bool flag = !lastPublished || !string.Equals(textToWrite, lastText, StringComparison.Ordinal);
            if (!flag)
            {
                return;
            }

            string status;
            // Blank text clears the overlay instead of publishing an empty string.
            bool flag2 = (string.IsNullOrWhiteSpace(textToWrite) ? overlay.ClearOverlayText(out status) : overlay.PublishOverlayText(textToWrite, out status));
            if (flag2)
            {
                lastText = textToWrite;
                lastPublished = true;
                // Status is logged only when it differs from the previous one, so a steady state
                // produces one log line rather than one every two seconds.
                if (!string.Equals(lastStatus, status, StringComparison.Ordinal))
                {
                    Logger.Info(StringTable.Yj() + status, "RTSS-OSD");
                    lastStatus = status;
                }

                return;
            }

            // Marking the text unpublished forces a retry on the next poll; failed writes are
            // logged as warnings.
            lastPublished = false;
            if (!string.Equals(lastStatus, status, StringComparison.Ordinal))
            {
                Logger.Warn(StringTable.Yj() + status, "RTSS-OSD");
                lastStatus = status;
            }
        }

        /// <summary>
        /// Runs with syncRoot held by its callers. Cancels and disposes the token source and drops
        /// the task handle without waiting for it. It then optionally clears the overlay and resets
        /// the cached state, so the next Start publishes from scratch.
        /// </summary>
        private void Stop(bool clearOverlay)
        {
            // Exceptions from Cancel are ignored so that disposal and the reset below still run.
            try
            {
                cancellation?.Cancel();
            }
            catch
            {
            }

            cancellation?.Dispose();
            cancellation = null;
            pollTask = null;
            if (clearOverlay)
            {
                // A failure while clearing is logged as a warning and does not prevent the cached
                // state from being reset.
                try
                {
                    string status;
                    if (overlay.ClearOverlayText(out status))
                    {
                        Logger.Info(StringTable.Yj() + status, "RTSS-OSD");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(StringTable.YL() + ex.Message, "RTSS-OSD");
                }
            }

            lastText = string.Empty;
            lastPublished = false;
            lastStatus = string.Empty;
        }
    }
}
