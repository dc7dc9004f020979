/*
 * Collects a feedback description, an optional screenshot path and optional contact details, then
 * submits them through FeedbackService in two stages. If a screenshot file exists it is uploaded
 * first, and the name the service returns is passed along with the feedback text. Each stage sets
 * a localized StatusMessage, and IsLoading is held true for the whole submission. The hosting view
 * learns the outcome through the OnSubmitSuccess and OnCancel events.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Services;
using Localization2;

namespace EasyBluetooth.ViewModels;

/// <summary>
/// 反馈窗口视图模型
/// </summary>
public partial class FeedbackViewModel : ObservableObject
{
    /// <summary>
    /// The same service handles both the screenshot upload and the feedback submission.
    /// </summary>
    private readonly FeedbackService _feedbackService;

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string? _screenshotPath;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _hasScreenshot;

    [ObservableProperty]
    private string _contact = "";  // 用户联系方式（可选）

    public event Action? OnSubmitSuccess;
    public event Action? OnCancel;

    public FeedbackViewModel(FeedbackService feedbackService)
    {
        _feedbackService = feedbackService;
    }

    /// <summary>
    /// CanSubmit depends on Description, so the Submit command is re-queried here and becomes
    /// enabled as soon as non-blank text is typed.
    /// </summary>
    partial void OnDescriptionChanged(string value)
    {
        SubmitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A null or empty path gives false, so RemoveScreenshot also clears HasScreenshot.
    /// </summary>
    partial void OnScreenshotPathChanged(string? value)
    {
        HasScreenshot = !string.IsNullOrEmpty(value);
    }

    [RelayCommand]
    public void RemoveScreenshot()
    {
        ScreenshotPath = null;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync()
    {
        // Whitespace-only text such as "   " is rejected here with a message, and nothing is sent.
        if (string.IsNullOrWhiteSpace(Description))
        {
            StatusMessage = L("FeedbackWindow.Status.DescriptionRequired");
            return;
        }

        IsLoading = true;
        StatusMessage = L("FeedbackWindow.Status.Submitting");

        try
        {
            // This stays null when there is no path or the file is no longer on disk, and the
            // feedback is then sent without a screenshot.
            string? screenshotFilename = null;

            // 上传截图
            if (!string.IsNullOrEmpty(ScreenshotPath) && System.IO.File.Exists(ScreenshotPath))
            {
                StatusMessage = L("FeedbackWindow.Status.UploadingScreenshot");
                // On failure the second tuple item is shown as the error text. Returning here
                // skips the feedback submission, but the finally block still clears IsLoading.
                var (uploaded, uploadedName) = await _feedbackService.SubmitWithAttachmentAsync(ScreenshotPath);
                if (!uploaded)
                {
                    StatusMessage = string.Format(
                        L("FeedbackWindow.Status.UploadScreenshotFailedFormat"),
                        uploadedName);
                    Logger.Error($"[FeedbackViewModel] 上传截图失败: {uploadedName}");
                    return;
                }
                screenshotFilename = uploadedName;
            }

            // 提交反馈
            StatusMessage = L("FeedbackWindow.Status.SubmittingFeedback");
            var (success, message) = await _feedbackService.SubmitFeedbackAsync(Description, screenshotFilename, Contact);

            if (success)
            {
                StatusMessage = L("FeedbackWindow.Status.SubmitSuccess");
                Logger.Info("[FeedbackViewModel] 提交成功");

                // 延迟后触发成功事件
                await Task.Delay(1500);
                // The event fires 1.5 s after the success message is shown, and IsLoading stays
                // true during that delay.
                OnSubmitSuccess?.Invoke();
            }
            else
            {
                StatusMessage = string.Format(L("FeedbackWindow.Status.SubmitFailedFormat"), message);
                Logger.Error($"[FeedbackViewModel] 提交失败: {message}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either the upload or the submission end up here.
            StatusMessage = string.Format(L("FeedbackWindow.Status.SubmitExceptionFormat"), ex.Message);
            Logger.Error($"[FeedbackViewModel] 提交异常", ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanSubmit()
    {
        return !string.IsNullOrWhiteSpace(Description) && !IsLoading;
    }

    [RelayCommand]
    public void Cancel()
    {
        OnCancel?.Invoke();
    }

    private static string L(string key)
    {
        return Localizer.Translate(key);
    }
}
