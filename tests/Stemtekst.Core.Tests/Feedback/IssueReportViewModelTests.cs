/*
 * Checks IssueReportViewModel.SendAsync with FakeReporter: what is sent, whether Message is
 * cleared, and that Status is set.
 */
using Stemtekst.Core.Feedback;
using Stemtekst.Core.Tests.Settings;

namespace Stemtekst.Core.Tests.Feedback;

public sealed class IssueReportViewModelTests
{
    [Fact]
    public async Task A_blank_message_sends_nothing()
    {
        var reporter = new FakeReporter();
        // A whitespace-only message counts as blank: nothing reaches the reporter, but Status is
        // still filled in.
        var viewModel = new IssueReportViewModel(reporter) { Message = "  " };

        await viewModel.SendAsync();

        Assert.Empty(reporter.Sent);
        Assert.NotEmpty(viewModel.Status);
    }

    [Fact]
    public async Task A_sent_message_is_cleared_and_a_failed_one_kept()
    {
        var reporter = new FakeReporter();
        var sent = new IssueReportViewModel(reporter) { Message = "Teksten kom ikke fram" };
        // A reporter built with succeeds false records the message but returns false, which the
        // view model treats as a failed send.
        var failed = new IssueReportViewModel(new FakeReporter(succeeds: false)) { Message = "Igjen" };

        await sent.SendAsync();
        await failed.SendAsync();

        Assert.Equal(["Teksten kom ikke fram"], reporter.Sent);
        Assert.Empty(sent.Message);
        Assert.Equal("Igjen", failed.Message);
        // Success and failure must produce different Status texts.
        Assert.NotEqual(sent.Status, failed.Status);
    }
}
