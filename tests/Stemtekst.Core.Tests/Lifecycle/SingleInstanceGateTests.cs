/*
 * Checks that SingleInstanceGate refuses a second holder of the same name until the first gate is
 * disposed.
 */
using Stemtekst.Core.Lifecycle;

namespace Stemtekst.Core.Tests.Lifecycle;

public class SingleInstanceGateTests
{
    [Fact]
    public void SecondGateIsRefusedWhileTheFirstHoldsAndAcquiresAfterDispose()
    {
        // A fresh GUID in the name keeps this test from meeting any other gate. The Local\ prefix
        // places the name in the current session's kernel namespace.
        string name = "Local\\Stemtekst.Test." + Guid.NewGuid().ToString("N");
        var first = new SingleInstanceGate(name);
        Assert.True(first.TryAcquire());

        // A Mutex is re-entrant on its owning thread, so the rival must try from another one.
        bool OtherThreadAcquires()
        {
            bool acquired = false;
            var thread = new Thread(() =>
            {
                // The using disposes the rival gate on its own thread, so it never blocks the
                // later attempt.
                using var second = new SingleInstanceGate(name);
                acquired = second.TryAcquire();
            });
            thread.Start();
            // Join ensures acquired is read only after the other thread has finished.
            thread.Join();
            return acquired;
        }

        Assert.False(OtherThreadAcquires());
        // Disposing the first gate frees the name, so the next attempt succeeds.
        first.Dispose();
        Assert.True(OtherThreadAcquires());
    }
}
