using System.Net;
using System.Net.Http.Headers;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;

namespace App.Controls
{
    public partial class BackendClient
    {
        /// <summary>
        /// Sends the request (and disposes it) and reads the server's {code, message, data}
        /// envelope; a transport failure becomes a failed result with no status.
        /// </summary>
        private async Task<ApiOperationResult<T>> SendJsonOperationAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (request)
            {
                try
                {
                    AttachDeviceIdHeaders(request);
                    using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return ApiResponseParser.Parse<T>((int)response.StatusCode, body);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    Logger.Warn("API request failed: " + request.RequestUri?.AbsolutePath + " " + ex.Message);
                    return ApiOperationResult<T>.Fail(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends a request built by createRequest with the session's access token. On 401 the
        /// session is refreshed once and the request is built and sent again with the new token; a
        /// refresh that finds the session invalid gives a result marked SessionInvalid.
        /// </summary>
        private async Task<ApiOperationResult<T>> SendAuthenticatedJsonOperationAsync<T>(Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
        {
            AuthTokens session = AuthService.Session.Snapshot;
            ApiOperationResult<T> result = await SendJsonOperationAsync<T>(WithToken(createRequest(), session), cancellationToken).ConfigureAwait(false);
            if (result.HttpStatusCode != (int)HttpStatusCode.Unauthorized && result.ServerCode != 401)
            {
                return result;
            }

            RefreshOutcome refresh = await RefreshSession(cancellationToken, session).ConfigureAwait(false);
            if (refresh.Success)
            {
                return await SendJsonOperationAsync<T>(WithToken(createRequest(), AuthService.Session.Snapshot), cancellationToken).ConfigureAwait(false);
            }

            if (refresh.SessionInvalid)
            {
                RaiseSessionInvalidatedIfCurrent(refresh);
                return ApiOperationResult<T>.Fail(refresh.Message, true, default, result.HttpStatusCode, result.ServerCode);
            }

            return result;
        }

        private static HttpRequestMessage WithToken(HttpRequestMessage request, AuthTokens session)
        {
            if (!string.IsNullOrWhiteSpace(session.AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken.Trim());
            }
            return request;
        }
    }
}
