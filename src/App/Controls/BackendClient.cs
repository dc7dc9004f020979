/*
 * Wraps the app's backend HTTP API: phone verification codes, referral binding with sign-in, token
 * refresh, usage statistics, orders, price quotes, referral data and subscription expiration
 * checks. Two HttpClient instances split the traffic. ApplyAuthorizationHeader rewrites the
 * default Bearer header on _httpClient before statistics, order and expiration calls.
 * Verification, binding and refresh requests go through _credentialProbeHttpClient, whose defaults
 * that method never touches. Token refresh is delegated to a SessionRefresher that calls back into
 * RequestTokenRefreshAsync. QueryExpiration compares the session against a snapshot around every
 * await and retries once after a successful refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using Localization2;

namespace App.Controls
{
    /// <summary>
    /// 负责鉴权、刷新和 API 请求的核心服务。
    /// </summary>
    public partial class BackendClient
    {
        /// <summary>
        /// Shared client for GetStatistics, CreateOrder and QueryExpiration. Its
        /// DefaultRequestHeaders.Authorization is mutable state: each ApplyAuthorizationHeader call
        /// replaces it for every later request on this client, including requests from other
        /// concurrent callers.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Used only through SendCredentialProbeAsync, for verification, binding and refresh
        /// requests. Because ApplyAuthorizationHeader only writes to _httpClient, the Bearer header
        /// it sets never reaches these requests.
        /// </summary>
        private readonly HttpClient _credentialProbeHttpClient;
        /// <summary>
        /// Built in the constructor around AuthService.Session, with RequestTokenRefreshAsync as
        /// its network step. RefreshSession is the only shown way in.
        /// </summary>
        private readonly SessionRefresher _tokenRefreshCoordinator;
        /// <summary>
        /// Backing delegate for SessionInvalidated. The event accessors swap it through
        /// Interlocked, and RaiseSessionInvalidatedIfCurrent reads it once and invokes it.
        /// </summary>
        private Action<RevisionNotice>? _sessionInvalidatedCallback;

        /// <summary>
        /// Hand-written accessors that use lock-free compare-and-swap loops, so concurrent
        /// subscribe and unsubscribe calls never overwrite each other's change to the backing
        /// delegate.
        /// </summary>
        public event Action<RevisionNotice>? SessionInvalidated
        {
            add
            {
                Action<RevisionNotice>? oldHandler;
                Action<RevisionNotice> newHandler;
                // Combine onto the value that was read, then publish only if the field still holds
                // that value. If another thread swapped it in the meantime, CompareExchange
                // returns the newer delegate, the comparison fails and the loop recombines against
                // it. Combine(null, value) simply yields value.
                do
                {
                    oldHandler = _sessionInvalidatedCallback;
                    newHandler = (Action<RevisionNotice>)Delegate.Combine(oldHandler, value);
                }
                while (Interlocked.CompareExchange(ref _sessionInvalidatedCallback, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                Action<RevisionNotice>? oldHandler;
                Action<RevisionNotice> newHandler;
                // Same retry pattern as add. Delegate.Remove drops the last matching occurrence;
                // removing the only handler leaves null, so later invocations are skipped by the
                // null-conditional call.
                do
                {
                    oldHandler = _sessionInvalidatedCallback;
                    newHandler = (Action<RevisionNotice>)Delegate.Remove(oldHandler, value);
                }
                while (Interlocked.CompareExchange(ref _sessionInvalidatedCallback, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Both clients get a 15-second timeout. The refresher is bound to this instance, so
        /// refreshes send through this instance's probe client.
        /// </summary>
        public BackendClient()
        {
            _httpClient = HttpClientFactory.CreateHttpClient(TimeSpan.FromSeconds(15));
            _credentialProbeHttpClient = HttpClientFactory.CreateHttpClient(TimeSpan.FromSeconds(15));
            _tokenRefreshCoordinator = new SessionRefresher(
                AuthService.Session,
                RequestTokenRefreshAsync);
        }

        /// <summary>
        /// Single funnel for credential requests, kept apart from the shared _httpClient so its
        /// default Authorization header does not apply to them.
        /// </summary>
        private Task<HttpResponseMessage> SendCredentialProbeAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            return _credentialProbeHttpClient.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Derives the shared default header from AuthService.Token. A null, empty or
        /// all-whitespace token clears it, and so does a token with whitespace inside; no malformed
        /// value is sent. Example: " abc " becomes "Bearer abc", while "ab c" leaves no header.
        /// </summary>
        private void ApplyAuthorizationHeader()
        {
            string? token = AuthService.Token;
            if (string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
                return;
            }

            string normalized = token.Trim();
            if (normalized.Length == 0)
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
                return;
            }

            // After Trim only interior characters can be whitespace, so any hit here means an
            // internal space, tab or newline, and the header is cleared.
            for (int i = 0; i < normalized.Length; i++)
            {
                if (char.IsWhiteSpace(normalized[i]))
                {
                    _httpClient.DefaultRequestHeaders.Authorization = null;
                    return;
                }
            }

            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", normalized);
        }

        /// <summary>
        /// Flattens CR and LF to spaces so a response body fits on one log line, then caps the
        /// length. Example: a 600-character body with maxChars 500 keeps the first 500 characters
        /// plus "…", 501 in total. Null or empty input gives "".
        /// </summary>
        private static string Abbrev(string? value, int maxChars = 200)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var flat = value.Replace("\r", " ").Replace("\n", " ");
            return flat.Length <= maxChars ? flat : flat.Substring(0, maxChars) + "…";
        }

        // 脱敏显示手机号：仅保留前 3 位与后 4 位
        private static string MaskPhoneForSnapshot(string? phone)
        {
            // Blank input gives "-". Inputs shorter than 7 characters give "***", because the 3
            // leading and 4 trailing characters shown would otherwise cover or overlap the whole
            // value. Example: "12345678901" becomes "123****8901".
            if (string.IsNullOrWhiteSpace(phone)) return "-";
            var p = phone!.Trim();
            if (p.Length < 7) return "***";
            return p.Substring(0, 3) + "****" + p.Substring(p.Length - 4);
        }

        /// <summary>
        /// Accepts the value either as a JSON number or as a numeric string parsed with the
        /// invariant culture, so 200 and "200" both yield 200. A fractional number such as 1.5, a
        /// missing property or a non-object root returns false and leaves value at 0.
        /// </summary>
        private static bool TryReadInt32(JsonElement root, string propertyName, out int value)
        {
            value = 0;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var prop))
            {
                return false;
            }

            if (prop.ValueKind == JsonValueKind.Number)
            {
                return prop.TryGetInt32(out value);
            }

            return prop.ValueKind == JsonValueKind.String
                && int.TryParse(prop.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Never returns null: a non-object root, a missing property or a non-string value all give
        /// "".
        /// </summary>
        private static string ReadString(JsonElement root, string propertyName)
        {
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(propertyName, out var prop)
                && prop.ValueKind == JsonValueKind.String)
            {
                return prop.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes the header before adding it, so calling this twice on the same request never
        /// produces duplicate values. A blank device id leaves the request unchanged.
        /// </summary>
        private static void AttachDeviceIdHeaders(HttpRequestMessage request)
        {
            string? deviceId = AuthService.DeviceId;
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            request.Headers.Remove(StringTable.DeviceIdHeaderName());
            request.Headers.Add(StringTable.DeviceIdHeaderName(), deviceId);
        }

        /// <summary>
        /// Notifies listeners only if the outcome still belongs to the current credential revision.
        /// A failed refresh for a session that has since been replaced by a newer sign-in is
        /// therefore ignored.
        /// </summary>
        private void RaiseSessionInvalidatedIfCurrent(RefreshOutcome outcome)
        {
            if (AuthService.CredentialRevision != outcome.Revision)
            {
                return;
            }

            _sessionInvalidatedCallback?.Invoke(new RevisionNotice(outcome.Message, outcome.Revision));
        }

        /// <summary>
        /// Returns (success, user-facing message, retry-after value from data). Success depends
        /// only on the JSON "code" being 200; the HTTP status is only logged. The phone is masked
        /// in every log line. Any exception, including a bad URL, becomes a generic failure.
        /// </summary>
        public async Task<(bool, string, int?)> SendVerificationCode(string phone)
        {
            string maskedPhone = MaskPhoneForSnapshot(phone);
            // A null ApiUrl becomes empty, so the concatenation itself does not throw. Trailing
            // slashes on the base are stripped before the path is appended.
            string url = (AppSettings.ApiUrl ?? string.Empty).TrimEnd('/') + StringTable.VerificationCodePath();

            try
            {
                Logger.Info(StringTable.VerificationRequestLogPrefix() + url + StringTable.PhoneLogLabel() + maskedPhone);
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>(StringTable.UserIdKey(), phone ?? string.Empty),
                    }),
                };
                AttachDeviceIdHeaders(request);

                HttpResponseMessage response = await SendCredentialProbeAsync(request).ConfigureAwait(false);
                // Checked before reading the body. Without content there is nothing to parse, so
                // the method returns the generic failure.
                if (response.Content == null)
                {
                    Logger.Warn(StringTable.VerificationNoContentLogPrefix() + (int)response.StatusCode
                        + StringTable.StringAt610() + response.ReasonPhrase
                        + StringTable.PhoneLogLabel() + maskedPhone);
                    return (false, StringTable.VerificationSendFailed(), null);
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Info(StringTable.VerificationResponseLogPrefix() + (int)response.StatusCode
                    + StringTable.StringAt610() + response.ReasonPhrase
                    + StringTable.PhoneLogLabel() + maskedPhone
                    + StringTable.BodyLogLabel() + Abbrev(body, 500));

                // A blank body is rejected before parsing, because JsonDocument.Parse would throw
                // on it.
                if (string.IsNullOrWhiteSpace(body))
                {
                    return (false, StringTable.VerificationSendFailed(), null);
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    // Reading the code also proves the root is an object, since TryReadInt32
                    // returns false otherwise. The root TryGetProperty below therefore cannot
                    // throw for a non-object root.
                    if (!TryReadInt32(doc.RootElement, "code", out int code))
                    {
                        Logger.Warn(StringTable.VerificationMissingCodeLogPrefix() + (int)response.StatusCode
                            + StringTable.StringAt610() + response.ReasonPhrase
                            + StringTable.PhoneLogLabel() + maskedPhone
                            + StringTable.BodyLogLabel() + Abbrev(body, 500));
                        return (false, StringTable.VerificationSendFailed(), null);
                    }

                    string message = ReadString(doc.RootElement, "message");
                    int? retryAfter = null;
                    // retryAfter is set only when "data" exists and holds an int-readable retry
                    // key. A non-object data value makes TryReadInt32 return false instead of
                    // throwing.
                    if (doc.RootElement.TryGetProperty("data", out var dataElement)
                        && TryReadInt32(dataElement, StringTable.RetryAfterKey(), out int retryValue))
                    {
                        retryAfter = retryValue;
                    }

                    // On code 200 the server message is replaced by local success text; otherwise
                    // the server message is used, with a fallback when it is blank. retryAfter is
                    // returned in both cases. Example: {"code":400,"message":"","data":{…}} gives
                    // (false, VerificationSendFailed text, the retry value).
                    return (code == 200,
                        code == 200
                            ? StringTable.VerificationSent()
                            : string.IsNullOrWhiteSpace(message) ? StringTable.VerificationSendFailed() : message,
                        retryAfter);
                }
                catch (JsonException jsonEx)
                {
                    Logger.Warn(StringTable.VerificationInvalidJsonLogPrefix() + (int)response.StatusCode
                        + StringTable.StringAt610() + response.ReasonPhrase
                        + StringTable.PhoneLogLabel() + maskedPhone
                        + StringTable.ErrorLabel() + jsonEx.Message
                        + StringTable.BodyLogLabel() + Abbrev(body, 500));
                    return (false, StringTable.VerificationSendFailed(), null);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the request, read, parse or logging steps ends here as
                // the same generic failure text, with the URL and masked phone logged.
                Logger.Error(StringTable.VerificationFailedLogPrefix() + url + StringTable.PhoneLogLabel() + maskedPhone, ex);
                return (false, StringTable.VerificationSendFailed(), null);
            }
        }

        /// <summary>
        /// Holds the session lock from sending the request through SignIn, so no other holder of
        /// that lock can change the session in between. Returns (success, message, outcome).
        /// Exceptions, including missing JSON properties, surface their raw message as the result
        /// text.
        /// </summary>
        public async Task<(bool, string, ReferralBindOutcomeDto?)> BindReferral(string userId, string code, string? inviteCode = null)
        {
            try
            {
                using (await AuthService.Session.AcquireLockAsync(default).ConfigureAwait(false))
                {
                    var form = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>(StringTable.UserIdKey(), userId),
                        new KeyValuePair<string, string>("code", code),
                    };
                    // The invite code is sent only when non-blank, trimmed and upper-cased with
                    // the invariant culture, so " ab12 " is sent as "AB12".
                    if (!string.IsNullOrWhiteSpace(inviteCode))
                    {
                        form.Add(new KeyValuePair<string, string>(StringTable.InviteCodeKey(), inviteCode.Trim().ToUpperInvariant()));
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Post, AppSettings.ApiUrl + StringTable.BindReferralPath())
                    {
                        Content = new FormUrlEncodedContent(form),
                    };
                    AttachDeviceIdHeaders(request);

                    using HttpResponseMessage response = await SendCredentialProbeAsync(request, default).ConfigureAwait(false);
                    string body = await response.Content.ReadAsStringAsync();

                    // A blank body yields a failure message built from the HTTP status and reason
                    // phrase rather than a parse error.
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        return (false,
                            StringTable.BindEmptyBodyPrefix() + (int)response.StatusCode
                                + StringTable.StringAt610() + response.ReasonPhrase
                                + StringTable.StringAt687(),
                            null);
                    }

                    // Parsing is kept outside the using block so that invalid JSON gets its own
                    // message with the first 200 characters of the body. The parsed document is
                    // then disposed by using (doc).
                    JsonDocument doc;
                    try
                    {
                        doc = JsonDocument.Parse(body);
                    }
                    catch (JsonException)
                    {
                        return (false,
                            StringTable.BindInvalidJsonPrefix() + (int)response.StatusCode
                                + StringTable.StringAt610() + response.ReasonPhrase
                                + StringTable.BodyLabel() + Abbrev(body, 200),
                            null);
                    }

                    using (doc)
                    {
                        // GetProperty throws if "code" or "message" is missing, and GetInt32
                        // throws if code is not a number. Both land in the outer catch, and the
                        // exception text becomes the result.
                        int resultCode = doc.RootElement.GetProperty("code").GetInt32();
                        string message = doc.RootElement.GetProperty("message").GetString() ?? "-";
                        if (resultCode == 200)
                        {
                            JsonElement data = doc.RootElement.GetProperty("data");
                            string? newUserId = data.GetProperty(StringTable.UserIdKey()).GetString();
                            // The access token is required, because GetProperty throws when it is
                            // absent, and it is trimmed. The refresh token is optional and becomes
                            // "" when missing.
                            string accessToken = (data.GetProperty(StringTable.AccessTokenKey()).GetString() ?? string.Empty).Trim();
                            string refreshToken = data.TryGetProperty(StringTable.RefreshTokenKey(), out var refreshProp)
                                ? (refreshProp.GetString() ?? string.Empty).Trim()
                                : string.Empty;

                            ReferralBindOutcomeDto? outcome = null;
                            // The referral outcome is deserialized only when it is a JSON object,
                            // using JsonOptions; any other shape leaves it null.
                            if (data.TryGetProperty(StringTable.ReferralOutcomeKey(), out var outcomeProp)
                                && outcomeProp.ValueKind == JsonValueKind.Object)
                            {
                                outcome = JsonSerializer.Deserialize<ReferralBindOutcomeDto>(outcomeProp.GetRawText(), JsonOptions);
                            }

                            // Logs only whether each token is present, never the token values.
                            Logger.Info(StringTable.BindTokensLogPrefix() + !string.IsNullOrWhiteSpace(accessToken)
                                + StringTable.RefreshTokenPresentLabel() + !string.IsNullOrWhiteSpace(refreshToken));

                            // The server has already reported success here. If SignIn does not
                            // apply the session, the caller still sees failure, a localized
                            // message and no outcome.
                            PersistenceResult persisted = AuthService.Session.SignIn(
                                newUserId, accessToken, refreshToken, StringTable.BindReferralSource(), null, null);
                            return persisted.Applied
                                ? (true, StringTable.BindSucceeded(), outcome)
                                : (false, Localizer.Translate(StringTable.SessionPersistFailedKey()), null);
                        }

                        return (false, message, null);
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }

        /// <summary>
        /// Public entry for refresh. expectedSession is passed through to the coordinator;
        /// QueryExpiration passes the snapshot its failed request used.
        /// </summary>
        public Task<RefreshOutcome> RefreshSession(CancellationToken cancellationToken = default, AuthTokens? expectedSession = null)
        {
            return _tokenRefreshCoordinator.RefreshAsync(cancellationToken, expectedSession);
        }

        /// <summary>
        /// The network step that SessionRefresher invokes. Every handled case returns an AuthError
        /// carrying HTTP status, business code, message, user id, access token and refresh token,
        /// including success, which carries RefreshSucceeded. Network and parse exceptions are not
        /// caught here.
        /// </summary>
        private async Task<AuthError> RequestTokenRefreshAsync(AuthTokens session, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, AppSettings.ApiUrl + StringTable.RefreshTokenPath())
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>(StringTable.RefreshTokenKey(), session.RefreshToken),
                }),
            };
            AttachDeviceIdHeaders(request);

            using HttpResponseMessage response = await SendCredentialProbeAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // HTTP 401 is checked before any parsing, so its body is never read as JSON. A blank
            // body with another status gives business code -1; for example, 200 with an empty body
            // gives (200, -1).
            if (string.IsNullOrWhiteSpace(body) || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new AuthError(
                    (int)response.StatusCode,
                    response.StatusCode == HttpStatusCode.Unauthorized ? 401 : -1,
                    StringTable.RefreshRejected(),
                    null,
                    null,
                    null);
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            int code = doc.RootElement.GetProperty("code").GetInt32();
            // A business code of 401 gets the retry tip text; any other code other than 200 gets
            // the generic refresh failure text. No tokens are returned in either case.
            if (code != 200)
            {
                return new AuthError(
                    (int)response.StatusCode,
                    code,
                    code == 401 ? StringTable.AuthInvalidSessionRetryTip() : StringTable.RefreshFailed(),
                    null,
                    null,
                    null);
            }

            // The user id falls back to the refreshed session's own id. Tokens are null when
            // absent. GetString throws if a present value is not a string or null.
            JsonElement data = doc.RootElement.GetProperty("data");
            return new AuthError(
                (int)response.StatusCode,
                code,
                StringTable.RefreshSucceeded(),
                data.TryGetProperty(StringTable.UserIdKey(), out var userIdProp) ? userIdProp.GetString() : session.UserId,
                data.TryGetProperty(StringTable.AccessTokenKey(), out var accessProp) ? accessProp.GetString() : null,
                data.TryGetProperty(StringTable.RefreshTokenKey(), out var refreshProp) ? refreshProp.GetString() : null);
        }

        /// <summary>
        /// The body is plain comma-separated text, not JSON. Entries that fail to parse become 0,
        /// so "1.5,abc,3" gives [1.5, 0, 3] and "1,,2" gives [1, 0, 2]. A non-success status, an
        /// empty body or any exception gives an empty list.
        /// </summary>
        public async Task<List<double>> GetStatistics(int duration)
        {
            // Refreshes the shared default header from the current token before sending, because
            // this request carries no Authorization header of its own.
            ApplyAuthorizationHeader();
            try
            {
                string url = $"{AppSettings.ApiUrl}/api/user/speeds?duration={duration}";
                var userId = AuthService.UserId ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // The userId parameter is escaped and added only when a user id is known.
                    url += $"&userId={Uri.EscapeDataString(userId)}";
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AttachDeviceIdHeaders(request);

                using HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return new List<double>();
                }

                var result = new List<double>();
                if (!string.IsNullOrEmpty(responseBody))
                {
                    var strValues = responseBody.Split(',');
                    foreach (var s in strValues)
                    {
                        // NumberStyles.Float allows surrounding whitespace, so "1, 2" still yields
                        // 2 for the second entry.
                        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        {
                            result.Add(val);
                        }
                        else
                        {
                            result.Add(0);
                        }
                    }
                }

                return result;
            }
            catch (Exception)
            {
                return new List<double>();
            }
        }

        /// <summary>
        /// Posts a JSON order with attach fixed to "-". Nothing is caught here, so network errors,
        /// non-JSON bodies and missing "code" or "message" properties reach the caller as
        /// exceptions. On code 200 the result is the payload string from data.
        /// </summary>
        public async Task<(bool, string, string?)> CreateOrder(string userId, int serverType, double totalFee, int duration, string body)
        {
            ApplyAuthorizationHeader();
            var orderRequest = new CreateOrderRequest
            {
                userId = userId,
                serverType = serverType,
                totalFee = totalFee,
                duration = duration,
                body = body,
                attach = "-",
            };
            var content = new StringContent(JsonSerializer.Serialize(orderRequest), Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _httpClient.PostAsync(AppSettings.ApiUrl + StringTable.CreateOrderPath(), content);
            string responseBody = await response.Content.ReadAsStringAsync();

            using JsonDocument doc = JsonDocument.Parse(responseBody);
            int code = doc.RootElement.GetProperty("code").GetInt32();
            string message = doc.RootElement.GetProperty("message").GetString() ?? "-";
            if (code == 200)
            {
                // The chained GetProperty calls throw if data or the payload key is missing, even
                // though code was 200.
                string? payload = doc.RootElement.GetProperty("data").GetProperty(StringTable.OrderPayloadKey()).GetString();
                return (true, message, payload);
            }

            return (false, message, null);
        }

        /// <summary>
        /// The request is built once and handed to SendJsonOperationAsync, not the authenticated
        /// helper. The CA2000 suppression covers this method not disposing the request itself.
        /// </summary>
        public async Task<ApiOperationResult<ReferralPublicStatusDto>> GetReferralPublicStatus(CancellationToken cancellationToken = default)
        {
#pragma warning disable CA2000
            var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, AppSettings.ApiUrl.TrimEnd('/') + "/api/referral/public-status");
#pragma warning restore CA2000
            return await SendJsonOperationAsync<ReferralPublicStatusDto>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes a factory rather than a built request. The URL, including the current ApiUrl, is
        /// read each time the factory runs.
        /// </summary>
        public Task<ApiOperationResult<ReferralDashboardDto>> GetReferralDashboard(CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<ReferralDashboardDto>(
                () => new HttpRequestMessage(HttpMethod.Get, AppSettings.ApiUrl.TrimEnd('/') + "/api/referral/dashboard"),
                cancellationToken);
        }

        public Task<ApiOperationResult<ReferralBindingDto>> SubmitReferralCode(string inviteCode, CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<ReferralBindingDto>(() =>
            {
                // The code is trimmed and upper-cased inside the factory, so a null inviteCode
                // throws only when the factory is invoked.
                string requestJson = JsonSerializer.Serialize(new { inviteCode = inviteCode.Trim().ToUpperInvariant() }, JsonOptions);
                return new HttpRequestMessage(HttpMethod.Post, AppSettings.ApiUrl.TrimEnd('/') + "/api/referral/bind")
                {
                    Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
                };
            }, cancellationToken);
        }

        /// <summary>
        /// pageNo is raised to at least 1 and pageSize is clamped to 1–100. Example: pageNo 0 and
        /// pageSize 500 produce pageNo=1&amp;pageSize=100.
        /// </summary>
        public Task<ApiOperationResult<PagedResponse<ReferralInviteDto>>> GetReferralInvites(
            long pageNo,
            long pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<PagedResponse<ReferralInviteDto>>(() =>
                new HttpRequestMessage(
                    HttpMethod.Get,
                    AppSettings.ApiUrl.TrimEnd('/') + $"/api/referral/invites?pageNo={Math.Max(1L, pageNo)}&pageSize={Math.Clamp(pageSize, 1L, 100L)}"),
                cancellationToken);
        }

        /// <summary>
        /// The reward id is placed between the configured prefix and suffix. The POST carries an
        /// empty JSON object "{}" as its body.
        /// </summary>
        public Task<ApiOperationResult<ReferralRewardDto>> GetReferralReward(int rewardId, CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<ReferralRewardDto>(() =>
                new HttpRequestMessage(
                    HttpMethod.Post,
                    AppSettings.ApiUrl.TrimEnd('/') + StringTable.ReferralRewardPathPrefix() + rewardId + StringTable.ReferralRewardPathSuffix())
                {
                    Content = new StringContent("{}", Encoding.UTF8, "application/json"),
                },
                cancellationToken);
        }

        /// <summary>
        /// duration is appended directly after the quote path, followed by the width parameter, and
        /// -1 is sent unchanged when no duration is given.
        /// </summary>
        public Task<ApiOperationResult<PriceQuoteDto>> GetPriceQuote(int serverType, int duration = -1, CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<PriceQuoteDto>(() =>
                new HttpRequestMessage(
                    HttpMethod.Get,
                    AppSettings.ApiUrl.TrimEnd('/') + StringTable.PriceQuotePath() + duration + "&width=" + serverType),
                cancellationToken);
        }

        /// <summary>
        /// Like GetReferralPublicStatus, builds the request eagerly and uses the helper without the
        /// authenticated wrapper.
        /// </summary>
        public async Task<ApiOperationResult<PriceQuoteDto>> GetPriceQuoteById(int duration, CancellationToken cancellationToken = default)
        {
#pragma warning disable CA2000
            var request = new HttpRequestMessage(HttpMethod.Get,
                AppSettings.ApiUrl.TrimEnd('/') + $"/api/orders/prices?duration={duration}");
#pragma warning restore CA2000
            return await SendJsonOperationAsync<PriceQuoteDto>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The body is serialized with JsonOptions inside the factory and posted as UTF-8 JSON.
        /// </summary>
        public Task<ApiOperationResult<CreateOrderV2ResponseDto>> CreateOrderV2(
            int duration,
            int inviteRewardUsageDelta = -1,
            CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<CreateOrderV2ResponseDto>(() =>
            {
                string requestJson = JsonSerializer.Serialize(new CreateOrderV2RequestDto
                {
                    ServerType = duration,
                    Duration = inviteRewardUsageDelta,
                }, JsonOptions);

                return new HttpRequestMessage(HttpMethod.Post, AppSettings.ApiUrl.TrimEnd('/') + "/api/orders/create")
                {
                    Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
                };
            }, cancellationToken);
        }

        /// <summary>
        /// The order id is escaped before it becomes a path segment. The status check is a POST
        /// with an empty JSON object.
        /// </summary>
        public Task<ApiOperationResult<PaymentOrderStatusDto>> GetPaymentOrderStatus(string paymentOrderId, CancellationToken cancellationToken = default)
        {
            return SendAuthenticatedJsonOperationAsync<PaymentOrderStatusDto>(() =>
            {
                var url = AppSettings.ApiUrl.TrimEnd('/')
                    + "/api/orders/" + Uri.EscapeDataString(paymentOrderId)
                    + "/status";

                return new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent("{}", Encoding.UTF8, "application/json"),
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Every outcome except caller cancellation is returned as an ExpirationQueryResult, with
        /// Code -1 for local failures. A snapshot taken first is compared with the live session
        /// after each await, and a response is discarded if the session changed meanwhile. A 401
        /// allows at most one refresh and one retry.
        /// </summary>
        public async Task<ExpirationQueryResult> QueryExpiration(int serverType, CancellationToken cancellationToken = default)
        {
            var expirationSnap = AuthService.Session.Snapshot;
            ApplyAuthorizationHeader();

            var sw = Stopwatch.StartNew();
            // Computed once from the first snapshot, so the retried request uses the same userId
            // in its URL and results.
            string userIdLabel = expirationSnap.UserId ?? string.Empty;

            string url = AppSettings.ApiUrl + "/api/user/verifyTime?userId=" + Uri.EscapeDataString(userIdLabel) + "&width=" + serverType;
            string host = DescribeHost(url);
            int? httpStatusCode = null;
            int? bizCode = null;

            // Shared result for any point where the session moved on: Code -1 with the
            // discarded-session text.
            ExpirationQueryResult BuildDiscardedResult()
            {
                return new ExpirationQueryResult(
                    Code: -1,
                    Message: StringTable.AuthSessionDiscarded(),
                    DataIsNull: true,
                    Timestamp: string.Empty,
                    UserId: userIdLabel,
                    ExpireTime: string.Empty,
                    Sign: string.Empty);
            }

            try
            {
                Logger.Info(StringTable.ExpirationRequestLogPrefix() + host
                    + StringTable.ServerTypeLogLabel() + serverType);

                using var expirationRequest = new HttpRequestMessage(HttpMethod.Get, url);
                // A per-request Authorization header takes precedence over the client default.
                // With a blank snapshot token, the default set by ApplyAuthorizationHeader applies
                // instead.
                if (!string.IsNullOrWhiteSpace(expirationSnap.AccessToken))
                {
                    expirationRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expirationSnap.AccessToken);
                }

                HttpResponseMessage response = await _httpClient
                    .SendAsync(expirationRequest, cancellationToken)
                    .ConfigureAwait(false);
                httpStatusCode = (int)response.StatusCode;
                // Another sign-in or refresh may have happened while this request was in flight;
                // its answer would then describe an outdated session.
                if (!AuthService.Session.IsSnapshotCurrent(expirationSnap))
                {
                    return BuildDiscardedResult();
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Warn(StringTable.ExpirationUnauthorizedLogPrefix() + host
                        + StringTable.ServerTypeLogLabel() + serverType
                        + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds);

                    // The refresh is tied to the snapshot that got the 401. After success the live
                    // snapshot must carry exactly the revision the refresh applied, otherwise a
                    // still newer session exists and the result is discarded.
                    RefreshOutcome refresh = await RefreshSession(cancellationToken, expirationSnap).ConfigureAwait(false);
                    if (refresh.Success)
                    {
                        expirationSnap = AuthService.Session.Snapshot;
                        if (expirationSnap.Revision != refresh.AppliedRevision)
                        {
                            return BuildDiscardedResult();
                        }

                        // Updates the shared default header for later callers as well; the retry
                        // request sets its own header explicitly from the new snapshot.
                        ApplyAuthorizationHeader();
                        using (var retryRequest = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expirationSnap.AccessToken);
                            response = await _httpClient
                                .SendAsync(retryRequest, cancellationToken)
                                .ConfigureAwait(false);
                            httpStatusCode = (int)response.StatusCode;
                            if (!AuthService.Session.IsSnapshotCurrent(expirationSnap))
                            {
                                return BuildDiscardedResult();
                            }
                        }
                    }
                    else if (refresh.Discarded)
                    {
                        return BuildDiscardedResult();
                    }
                    else if (refresh.SessionInvalid)
                    {
                        Logger.Warn(StringTable.ExpirationSessionInvalidLogPrefix() + host
                            + StringTable.ServerTypeLogLabel() + serverType
                            + StringTable.HttpStatusLogLabel() + httpStatusCode
                            + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds);
                        return new ExpirationQueryResult(
                            Code: 401,
                            Message: string.IsNullOrWhiteSpace(refresh.Message) ? StringTable.AuthInvalidSessionRetryTip() : refresh.Message,
                            DataIsNull: true,
                            Timestamp: string.Empty,
                            UserId: userIdLabel,
                            ExpireTime: string.Empty,
                            Sign: string.Empty);
                    }
                }

                // Throws HttpRequestException for non-2xx statuses, including a 401 after a failed
                // retry; the catch below handles it.
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                // An empty body is reported as its own failure rather than as a parse exception.
                if (string.IsNullOrWhiteSpace(body))
                {
                    Logger.Warn(StringTable.ExpirationEmptyBodyLogPrefix() + host
                        + StringTable.ServerTypeLogLabel() + serverType
                        + StringTable.HttpStatusLogLabel() + httpStatusCode
                        + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds);
                    return new ExpirationQueryResult(
                        Code: -1,
                        Message: StringTable.ExpirationEmptyBody(),
                        DataIsNull: true,
                        Timestamp: string.Empty,
                        UserId: userIdLabel,
                        ExpireTime: string.Empty,
                        Sign: string.Empty);
                }

                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    // "code" is required, and its absence throws into the catch. "message" is
                    // optional and defaults to "".
                    int code = doc.RootElement.GetProperty("code").GetInt32();
                    bizCode = code;
                    string message = doc.RootElement.TryGetProperty("message", out var msgProp)
                        ? (msgProp.GetString() ?? string.Empty)
                        : string.Empty;
                    Logger.Info(StringTable.ExpirationResponseLogPrefix() + host
                        + StringTable.ServerTypeLogLabel() + serverType
                        + StringTable.HttpStatusLogLabel() + httpStatusCode
                        + StringTable.BizCodeLogLabel() + bizCode
                        + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds);

                    if (code == 200)
                    {
                        // A 200 response without "data" throws and ends as the generic failure. An
                        // explicit null data returns the server code and message with DataIsNull
                        // true.
                        if (!doc.RootElement.TryGetProperty("data", out var dataElement))
                        {
                            throw new InvalidOperationException(StringTable.ExpirationMissingData());
                        }

                        if (dataElement.ValueKind == JsonValueKind.Null)
                        {
                            return new ExpirationQueryResult(
                                Code: code,
                                Message: message,
                                DataIsNull: true,
                                Timestamp: string.Empty,
                                UserId: userIdLabel,
                                ExpireTime: string.Empty,
                                Sign: string.Empty);
                        }

                        // Properties are looked up by the C# member names such as "Timestamp", and
                        // TryGetProperty matches case-sensitively, so differently cased keys read
                        // as "-".
                        return new ExpirationQueryResult(
                            Code: code,
                            Message: message,
                            DataIsNull: false,
                            Timestamp: ReadStringPropertyOrDefault(dataElement, nameof(ExpirationQueryResult.Timestamp)),
                            UserId: ReadStringPropertyOrDefault(dataElement, nameof(ExpirationQueryResult.UserId)),
                            ExpireTime: ReadStringPropertyOrDefault(dataElement, nameof(ExpirationQueryResult.ExpireTime)),
                            Sign: ReadStringPropertyOrDefault(dataElement, nameof(ExpirationQueryResult.Sign)));
                    }
                    else
                    {
                        // Any business code other than 200 is logged and returned with its message
                        // and DataIsNull true.
                        Logger.Warn(StringTable.ExpirationBizFailureLogPrefix() + host
                            + StringTable.ServerTypeLogLabel() + serverType
                            + StringTable.HttpStatusLogLabel() + httpStatusCode
                            + StringTable.BizCodeLogLabel() + bizCode
                            + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds);
                        return new ExpirationQueryResult(
                            Code: code,
                            Message: message,
                            DataIsNull: true,
                            Timestamp: string.Empty,
                            UserId: userIdLabel,
                            ExpireTime: string.Empty,
                            Sign: string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.ExpirationFailureLogPrefix() + host
                    + StringTable.ServerTypeLogLabel() + serverType
                    + StringTable.HttpStatusLogLabel() + httpStatusCode
                    + StringTable.BizCodeLogLabel() + bizCode
                    + StringTable.ElapsedMsLogLabel() + sw.ElapsedMilliseconds
                    + StringTable.ErrorLogSeparator() + StatusFormatter.FormatException(ex));

                // Rethrows only when the caller's own token was cancelled. A client timeout, which
                // also surfaces as a cancellation, falls through to the generic failure result.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }

            // Reached only after a swallowed exception, because every path inside the try returns.
            return new ExpirationQueryResult(
                Code: -1,
                Message: StringTable.QueryFailedRetryLater(),
                DataIsNull: true,
                Timestamp: string.Empty,
                UserId: userIdLabel,
                ExpireTime: string.Empty,
                Sign: string.Empty);
        }

        /// <summary>
        /// Logs carry only this host name, not the full URL with its userId query. An unparsable
        /// URL or an empty host gives the unknown-host text.
        /// </summary>
        private static string DescribeHost(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            {
                return StringTable.UnknownHost();
            }

            return uri.Host;
        }

        /// <summary>
        /// Builds one diagnostic line listing exception type, inner type, and flags for cancelled,
        /// timeout, DNS and TLS, plus the socket error and a 500-character message. Cancelled is
        /// true for any OperationCanceledException, or whenever the token is already cancelled.
        /// </summary>
        private static string DescribeException(Exception exception, CancellationToken cancellationToken)
        {
            Exception? inner = exception.InnerException;
            SocketException? socketException = FindException<SocketException>(exception);
            AuthenticationException? authenticationException = FindException<AuthenticationException>(exception);
            bool canceled = exception is OperationCanceledException || cancellationToken.IsCancellationRequested;
            bool timedOut = IsTimeout(exception, cancellationToken);
            bool dnsFailure = socketException != null && IsDnsFailure(socketException.SocketErrorCode);
            bool tlsFailure = authenticationException != null;

            return string.Concat(new[]
            {
                StringTable.DiagTypeLabel(),
                exception.GetType().Name,
                StringTable.DiagInnerLabel(),
                inner?.GetType().Name ?? StringTable.StringAt677(),
                StringTable.DiagCanceledLabel(),
                canceled.ToString(),
                StringTable.DiagTimeoutLabel(),
                timedOut.ToString(),
                StringTable.DiagDnsLabel(),
                dnsFailure.ToString(),
                StringTable.DiagTlsLabel(),
                tlsFailure.ToString(),
                StringTable.DiagSocketLabel(),
                socketException?.SocketErrorCode.ToString() ?? StringTable.StringAt677(),
                StringTable.DiagMessageLabel(),
                Abbrev(exception.Message, 500),
            });
        }

        /// <summary>
        /// Any TimeoutException in the chain counts. Otherwise every TaskCanceledException counts,
        /// while a plain OperationCanceledException counts only if the token was cancelled.
        /// </summary>
        private static bool IsTimeout(Exception exception, CancellationToken cancellationToken)
        {
            if (FindException<TimeoutException>(exception) != null)
            {
                return true;
            }

            return exception is TaskCanceledException
                || (exception is OperationCanceledException && cancellationToken.IsCancellationRequested);
        }

        /// <summary>
        /// These four SocketError values are the ones treated as name-resolution failures; every
        /// other code returns false.
        /// </summary>
        private static bool IsDnsFailure(SocketError error)
        {
            switch (error)
            {
                case SocketError.HostNotFound:
                case SocketError.NoData:
                case SocketError.TryAgain:
                case SocketError.NoRecovery:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks the InnerException chain first and returns the outermost match. Only if that finds
        /// nothing does it search the flattened inner exceptions of a top-level AggregateException.
        /// </summary>
        private static T? FindException<T>(Exception exception) where T : Exception
        {
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is T found)
                {
                    return found;
                }
            }

            if (exception is AggregateException aggregate)
            {
                foreach (Exception innerException in aggregate.Flatten().InnerExceptions)
                {
                    if (innerException is T flattened)
                    {
                        return flattened;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Web defaults give camelCase names and allow numbers written as strings. Deserialization
        /// matches property names without regard to case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Returns "-" for a non-object element, a missing property or a JSON null value. A present
        /// non-string value makes GetString throw InvalidOperationException, which the catch in
        /// QueryExpiration turns into the generic failure.
        /// </summary>
        internal static string ReadStringPropertyOrDefault(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var prop))
            {
                return "-";
            }

            return prop.GetString() ?? "-";
        }
    }
}
