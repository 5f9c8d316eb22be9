/*
 * Forwards bubble state, notices, the translating flag and audio levels from any thread to one
 * BubbleWindow that lives on the WPF dispatcher thread. The constructor creates the window
 * synchronously. Each setter queues its update with BeginInvoke and returns at once. Dispose
 * closes the window synchronously on the dispatcher and clears the field, so updates queued after
 * that find no window and are dropped.
 */
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Bubble;

namespace Stemtekst.App.Bubble;

/// <summary>
/// Main-thread marshalling layer over a transparent overlay window that draws
/// <see cref="BubbleState"/> and transient <see cref="BubbleNotice"/> messages.
/// </summary>
internal sealed class BubbleController : IBubbleController, IDisposable
{
    private readonly ILogger<BubbleController> log;
    private readonly System.Windows.Application application;
    private BubbleWindow? window;
    private bool disposed;

    /// <summary>
    /// Binds to the running WPF Application and throws InvalidOperationException if none exists
    /// yet, so this must only be constructed after the Application object is created.
    /// </summary>
    public BubbleController(ILogger<BubbleController> log)
        : this(log, System.Windows.Application.Current
            ?? throw new InvalidOperationException("WPF Application not available"))
    {
    }

    internal BubbleController(
        ILogger<BubbleController> log,
        System.Windows.Application application)
    {
        this.log = log;
        this.application = application;
        // Invoke blocks until the window exists and is pre-warmed, so any update queued after
        // construction finds a non-null window.
        application.Dispatcher.Invoke(CreateWindow);
        log.LogInformation("Bubble ready");
    }

    private void CreateWindow()
    {
        window = new BubbleWindow();
        window.PreWarm();
    }

    public void SetState(BubbleState state)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The lambda runs later on the dispatcher; the null-conditional drops the update if
        // Dispose has already cleared the window by then.
        application.Dispatcher.BeginInvoke(() => window?.ApplyState(state));
    }

    public void ShowNotice(BubbleNotice notice)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        application.Dispatcher.BeginInvoke(() => window?.ShowNotice(notice));
    }

    public void ShowPersistentNotice(BubbleNotice notice)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        application.Dispatcher.BeginInvoke(() => window?.ShowPersistentNotice(notice));
    }

    public void SetTranslating(bool active)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        application.Dispatcher.BeginInvoke(() => window?.ApplyTranslating(active));
    }

    public void SetAudioLevel(float level)
    {
        // Unlike the other setters, a call after disposal returns silently instead of throwing
        // ObjectDisposedException.
        if (disposed)
        {
            return;
        }

        application.Dispatcher.BeginInvoke(() => window?.SetAudioLevel(level));
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // The window is closed and nulled on the dispatcher thread itself, so updates still in the
        // dispatcher queue see null and do nothing.
        application.Dispatcher.Invoke(() =>
        {
            window?.Close();
            window = null;
        });
        log.LogInformation("Bubble closed");
    }
}
