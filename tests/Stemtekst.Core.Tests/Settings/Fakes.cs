/*
 * Minimal IAccountSession and IIssueReporter fakes, plus a temporary directory removed on Dispose,
 * shared by the settings and feedback tests.
 */
using Stemtekst.Core.Account;
using Stemtekst.Core.Feedback;

namespace Stemtekst.Core.Tests.Settings;

internal sealed class FakeAccount : IAccountSession
{
    public bool IsSignedIn { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Sign-in always succeeds, sets IsSignedIn and raises Changed once.
    /// </summary>
    public Task<bool> SignInAsync(CancellationToken ct = default)
    {
        this.IsSignedIn = true;
        this.Changed?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Leaves IsSignedIn as it is.
    /// </summary>
    public Task SignOutAsync() => Task.CompletedTask;

    /// <summary>
    /// Always yields no token.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}

internal sealed class FakeReporter(bool succeeds = true) : IIssueReporter
{
    /// <summary>
    /// Every message is recorded, including when succeeds is false.
    /// </summary>
    public List<string> Sent { get; } = [];

    public Task<bool> SendAsync(string message, CancellationToken ct = default)
    {
        this.Sent.Add(message);
        return Task.FromResult(succeeds);
    }
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory creates a new, uniquely named directory under the system temp folder,
    /// starting with this prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("stemtekst-").FullName;

    /// <summary>
    /// Recursive, so files the stores wrote are removed with the directory.
    /// </summary>
    public void Dispose() => Directory.Delete(this.Path, recursive: true);
}
