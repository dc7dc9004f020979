/*
 * Checks that FeedbackViewModel treats a whitespace-only description as empty. The command is
 * disabled, and calling SubmitAsync directly raises no success, clears IsLoading and sets a
 * DescriptionRequired status. Real text then re-enables the command.
 */
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Xunit;

namespace Program.Tests.Windows2;

public class FeedbackTests
{
    [Fact]
    public async Task BlankDescriptionCannotBeSubmittedAndNothingIsSent()
    {
        var viewModel = new FeedbackViewModel(new FeedbackService());
        var submitted = false;
        viewModel.OnSubmitSuccess += () => submitted = true;

        viewModel.Description = "   ";
        Assert.False(viewModel.SubmitCommand.CanExecute(null));

        await viewModel.SubmitAsync();

        Assert.False(submitted);
        Assert.False(viewModel.IsLoading);
        Assert.EndsWith("DescriptionRequired", viewModel.StatusMessage);

        viewModel.Description = "The tray icon stays grey";
        Assert.True(viewModel.SubmitCommand.CanExecute(null));
    }
}
