/*
 * Checks that the welcome walk-through, built over a JSON settings store in a temporary directory
 * and a fake account, moves past its SignIn and Microphone steps once SignInAsync and
 * AcknowledgeAccessGranted have been called.
 */
using Stemtekst.Core.Persistence;
using Stemtekst.Core.Settings;

namespace Stemtekst.Core.Tests.Settings;

public sealed class WelcomeViewModelTests : IDisposable
{
    private readonly TempDir dir = new();

    public void Dispose() => this.dir.Dispose();

    [Fact]
    public async Task Sign_in_and_microphone_hold_the_walk_through_until_done()
    {
        var viewModel = new WelcomeViewModel(new JsonSettingsStore(this.dir.Path), new FakeAccount());

        // The first GoNext lands on SignIn, and CanGoBack is expected to be false there.
        viewModel.GoNext();
        Assert.Equal(WelcomeStep.SignIn, viewModel.Step);
        Assert.False(viewModel.CanGoBack);

        await viewModel.SignInAsync();
        // After sign-in, three GoNext calls are expected to reach Microphone.
        viewModel.GoNext();
        viewModel.GoNext();
        viewModel.GoNext();
        Assert.Equal(WelcomeStep.Microphone, viewModel.Step);

        viewModel.AcknowledgeAccessGranted();
        viewModel.GoNext();
        Assert.True(viewModel.IsLastStep);

        // From the last step, one GoBack returns to Microphone.
        viewModel.GoBack();
        Assert.Equal(WelcomeStep.Microphone, viewModel.Step);
        Assert.False(viewModel.IsLastStep);
    }
}
