using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Stemtekst.Core.Bubble;

namespace Stemtekst.App.Bubble;

/// <summary>The bubble itself; <see cref="BubbleController"/> calls it on its own dispatcher.</summary>
internal partial class BubbleWindow : Window
{
    private const double BottomGap = 48;

    private readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private nint handle;
    private bool persistent;

    public BubbleWindow()
    {
        this.InitializeComponent();
        this.noticeTimer.Tick += (_, _) =>
        {
            this.noticeTimer.Stop();
            this.Hide();
        };
    }

    /// <summary>Creates the window handle early and makes it click-through before it is ever shown.</summary>
    public void PreWarm()
    {
        this.handle = new WindowInteropHelper(this).EnsureHandle();
        ClickThroughWindow.Apply(this.handle);
    }

    public void ApplyState(BubbleState state)
    {
        this.EndNotice();
        if (state == BubbleState.Hidden)
        {
            this.Hide();
            return;
        }

        this.StatusText.Text = state == BubbleState.Recording ? "Lytter…" : "Skriver…";
        this.LevelBar.Visibility = state == BubbleState.Recording ? Visibility.Visible : Visibility.Collapsed;
        this.ShowAtCursorScreen();
    }

    public void ShowNotice(BubbleNotice notice)
    {
        this.ShowText(notice.Text);
        this.noticeTimer.Start();
    }

    public void ShowPersistentNotice(BubbleNotice notice)
    {
        this.ShowText(notice.Text);
        this.persistent = true;
        // Click-through would let the dismissing click fall to the app below.
        ClickThroughWindow.SetInteractive(this.handle);
    }

    public void ApplyTranslating(bool active) =>
        this.TranslatingBadge.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    public void SetAudioLevel(float level) => this.LevelBar.Value = level;

    private void ShowText(string text)
    {
        this.EndNotice();
        this.StatusText.Text = text;
        this.LevelBar.Visibility = Visibility.Collapsed;
        this.TranslatingBadge.Visibility = Visibility.Collapsed;
        this.ShowAtCursorScreen();
    }

    private void EndNotice()
    {
        this.noticeTimer.Stop();
        if (this.persistent)
        {
            this.persistent = false;
            ClickThroughWindow.Apply(this.handle);
        }
    }

    // Placed before showing, from the content's measured size, so it never flashes at the old spot.
    private void ShowAtCursorScreen()
    {
        var area = CursorWorkAreaResolver.Resolve();
        this.Frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = this.Frame.DesiredSize;
        this.Left = area.Left + ((area.Width - size.Width) / 2);
        this.Top = area.Bottom - size.Height - BottomGap;
        this.Show();
    }

    private void OnClicked(object sender, MouseButtonEventArgs e)
    {
        if (this.persistent)
        {
            this.EndNotice();
            this.Hide();
        }
    }
}
