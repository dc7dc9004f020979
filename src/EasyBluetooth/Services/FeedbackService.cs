/*
 * Sends feedback to the app's API server, either as a JSON report or as a multipart file upload.
 * The JSON report carries a description, an optional screenshot, optional contact details and the
 * app version. Both methods post to AppSettings.ApiUrl plus an endpoint path from StringTable,
 * reject an empty body or a non-success HTTP status, and then read a JSON body whose code field
 * must be 200. Each result is a success flag plus a user-facing message. Exceptions are logged and
 * returned as failures, not thrown. One HttpClient, created in the constructor, serves every call
 * on an instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Updates;
using Localization;
using Localization2;

namespace EasyBluetooth.Services
{
    /// <summary>
    /// Verarbeitet die Kommunikation mit dem Feedback-Server.
    /// Sendet Betaberichte und ggf. Screenshots.
    /// </summary>
    public class FeedbackService
    {
        private readonly HttpClient httpClient;

        public FeedbackService()
        {
            httpClient = HttpClientFactory.CreateHttpClient(null);
        }

        /// <summary>
        /// Sendet einen Beta-Bericht an den Server
        /// </summary>
        public async Task<(bool success, string message)> SubmitFeedbackAsync(string description, string? screenshot = null, string? contact = null)
        {
            // Every failure, including network errors, malformed JSON and missing properties, ends
            // as (false, message) instead of an exception.
            try
            {
                Logger.Info(StringTable.FeedbackSubmitStartLog(), StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());

                var requestData = new FeedbackRequest
                {
                    description = description,
                    screenshot = screenshot,
                    appVersion = AppVersionProvider.GetDisplayVersion(),
                    contact = contact
                };

                var jsonContent = JsonSerializer.Serialize(requestData);
                var content = new StringContent(
                    jsonContent,
                    System.Text.Encoding.UTF8,
                    StringTable.JsonMediaType());

                var url = AppSettings.ApiUrl + StringTable.FeedbackEndpointPath();

                var response = await httpClient.PostAsync(
                    url,
                    content);

                var responseContent = await response.Content.ReadAsStringAsync();

                // The empty-body check runs before the status check. A 500 response with an empty
                // body therefore reports the empty-response message with 500, not the HTTP error
                // message.
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    Logger.Warning($"{StringTable.FeedbackEmptyResponseLog()}{response.StatusCode}", StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());
                    return (false, string.Format(Translate(StringTable.EmptyResponseMessage()), response.StatusCode));
                }

                if (!response.IsSuccessStatusCode)
                {
                    // The response body is logged, but the user sees only the status code.
                    Logger.Warning($"{StringTable.FeedbackHttpErrorLog()}{response.StatusCode}{StringTable.ResponseSeparator()}{responseContent}",
                        StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());
                    return (false, string.Format(Translate(StringTable.HttpErrorMessage()), response.StatusCode));
                }

                // A successful response must be a JSON object. GetProperty throws when a property
                // is missing and GetInt32 throws when code is not an integer, and both cases land
                // in the catch below.
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;
                var successCode = root.GetProperty(StringTable.ResponseCodeProperty()).GetInt32();
                // The message is read before the code is checked, so it is required even on
                // success. A JSON null message falls back to the translated unknown-error text.
                var serverMessage = root.GetProperty(StringTable.ResponseMessageProperty()).GetString()
                                    ?? Translate(StringTable.FeedbackUnknownErrorMessage());

                // This is the application code from the body, separate from the HTTP status. HTTP
                // 200 with code 400 is still a failure, and its server message goes through
                // Localizer.Localize.
                if (successCode == 200)
                {
                    Logger.Info(StringTable.FeedbackSuccessLog(), StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());
                    // On success the server's message is dropped in favour of fixed translated
                    // text.
                    return (true, Translate(StringTable.FeedbackSuccessMessage()));
                }
                else
                {
                    Logger.Warning(StringTable.FeedbackServerErrorLog() + serverMessage, StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());
                    return (false, Localizer.Localize(serverMessage));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.FeedbackExceptionLog(), ex, StringTable.FeedbackSubmitCaller(), StringTable.FeedbackServiceFilePath());
                // The exception's message fills the placeholder in the translated format string.
                return (false, string.Format(Translate(StringTable.FeedbackExceptionMessage()), ex.Message));
            }
        }

        /// <summary>
        /// Sendet einen Beta-Bericht mit Datei-Upload an den Server
        /// </summary>
        public async Task<(bool success, string message)> SubmitWithAttachmentAsync(string filePath)
        {
            // Follows the same checks as SubmitFeedbackAsync, but a successful upload returns the
            // issue number as its message.
            try
            {
                Logger.Info(StringTable.UploadStartLog(), StringTable.UploadCaller(), StringTable.FeedbackServiceFilePath());

                // A missing file is reported before any request is built.
                if (!File.Exists(filePath))
                {
                    Logger.Warning($"{StringTable.UploadFileMissingLog()}{filePath}", StringTable.UploadCaller(), StringTable.FeedbackServiceFilePath());
                    return (false, Translate(StringTable.UploadFileMissingMessage()));
                }

                // These using declarations dispose the form, the stream content and the file
                // stream when the method ends, so the file stays open until the response has been
                // read.
                using var form = new MultipartFormDataContent();

                using var fileStream = File.OpenRead(filePath);
                using var streamContent = new StreamContent(fileStream);
                streamContent.Headers.ContentType =
                    System.Net.Http.Headers.MediaTypeHeaderValue.Parse(StringTable.UploadMediaType());
                // Only the file name, not its directory, is sent as the part's filename.
                form.Add(streamContent, StringTable.UploadFieldName(), Path.GetFileName(filePath));

                var url = AppSettings.ApiUrl + StringTable.UploadEndpointPath();
                var response = await httpClient.PostAsync(url, form);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    Logger.Warning($"{StringTable.UploadEmptyResponseLog()}{response.StatusCode}", StringTable.UploadCaller(),
                        StringTable.FeedbackServiceFilePath());
                    return (false, string.Format(Translate(StringTable.EmptyResponseMessage()), response.StatusCode));
                }

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warning($"{StringTable.UploadHttpErrorLog()}{response.StatusCode}{StringTable.ResponseSeparator()}{responseContent}", StringTable.UploadCaller(),
                        StringTable.FeedbackServiceFilePath());
                    return (false, string.Format(Translate(StringTable.HttpErrorMessage()), response.StatusCode));
                }

                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;
                var successCode = root.GetProperty(StringTable.ResponseCodeProperty()).GetInt32();

                // Unlike SubmitFeedbackAsync, the issue number is read only on success and the
                // message only on failure.
                if (successCode == 200)
                {
                    // The issue number must be a JSON string or null, and null becomes
                    // StringTable.UnknownValue. A numeric value makes GetString throw, which the
                    // catch turns into a failure.
                    var issueNumber = root.GetProperty(StringTable.IssueNumberProperty()).GetString()
                                      ?? StringTable.UnknownValue();
                    Logger.Info(StringTable.UploadSuccessLog() + issueNumber, StringTable.UploadCaller(), StringTable.FeedbackServiceFilePath());
                    return (true, issueNumber);
                }

                var serverMessage = root.GetProperty(StringTable.ResponseMessageProperty()).GetString()
                                    ?? Translate(StringTable.UploadUnknownErrorMessage());
                Logger.Warning(StringTable.UploadServerErrorLog() + serverMessage, StringTable.UploadCaller(), StringTable.FeedbackServiceFilePath());
                return (false, Localizer.Localize(serverMessage));
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.UploadExceptionLog(), ex, StringTable.UploadCaller(), StringTable.FeedbackServiceFilePath());
                return (false, string.Format(Translate(StringTable.UploadExceptionMessage()), ex.Message));
            }
        }

        /// <summary>
        /// Translates keys taken from StringTable, while server-supplied messages go through
        /// Localizer.Localize instead.
        /// </summary>
        private static string Translate(string key)
        {
            return Localizer.Translate(key);
        }
    }
}
