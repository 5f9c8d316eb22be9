using System.Windows;
using System.Windows.Controls;
using Stemtekst.Core.Feedback;

namespace Stemtekst.App.Controls;

/// <summary>
/// The inline issue-report composer: a message box plus a Send button that submits through the bound view
/// model. Does no networking itself — the view model does.
/// </summary>
internal sealed partial class IssueReportPanel : UserControl
{
    public IssueReportPanel() => InitializeComponent();

    /// <summary>Puts the keyboard caret into the message box (called when the composer is shown, so the
    /// user can type straight away).</summary>
    internal void FocusInput()
    {
        // MessageBox is the TextBox named in the XAML, not the WPF dialog class.
        MessageBox.Focus();
        // The caret goes after any existing text, so a draft is continued.
        MessageBox.CaretIndex = MessageBox.Text.Length;
    }

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        // Without a bound report model the click does nothing.
        if (DataContext is IssueReportViewModel viewModel)
        {
            await viewModel.SendAsync();
        }
    }
}
