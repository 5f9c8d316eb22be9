/*
 * Holds the text of a problem report and a status line for a bound view, and raises
 * PropertyChanged on each assignment. SendAsync refuses blank text, sends the trimmed message
 * through the reporter, and clears the message only when the reporter returns true.
 */
using System.ComponentModel;

namespace Stemtekst.Core.Feedback;

/// <summary>The problem-report composer. A failed send keeps the text so the user can try again.</summary>
public sealed class IssueReportViewModel(IIssueReporter reporter) : INotifyPropertyChanged
{
    private string message = string.Empty;
    private string status = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Message
    {
        get => this.message;
        // Null from a binding is stored as empty, so Message and the blank check in SendAsync
        // never see null.
        set => this.Set(ref this.message, value ?? string.Empty, nameof(this.Message));
    }

    public string Status
    {
        get => this.status;
        private set => this.Set(ref this.status, value, nameof(this.Status));
    }

    public async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(this.message))
        {
            this.Status = "Skriv hva som gikk galt før du sender.";
            return;
        }

        // Only the trimmed copy is sent; the text as typed stays in Message until a send succeeds.
        if (await reporter.SendAsync(this.message.Trim()))
        {
            this.Message = string.Empty;
            this.Status = "Takk! Rapporten er sendt.";
        }
        else
        {
            this.Status = "Kunne ikke sende rapporten. Prøv igjen senere.";
        }
    }

    private void Set(ref string field, string value, string name)
    {
        // There is no equality check, so PropertyChanged fires even when the same value is
        // assigned again.
        field = value;
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
