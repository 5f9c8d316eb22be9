/*
 * Captures, overwrites and restores the Windows clipboard by submitting each operation to a
 * ClipboardStaWorker, so the native clipboard calls run on that worker's thread rather than the
 * caller's. Capture opens the clipboard through a retry policy, enumerates its formats and turns
 * each one into a CapturedFormat: a byte array, a private bitmap copy, a private enhanced-metafile
 * copy, or a skipped marker. The formats are wrapped in a CapturedClipboard inside a
 * ClipboardSnapshot. WriteTextAsync replaces the contents with CF_UNICODETEXT. RestoreAsync puts
 * the non-skipped formats back and disposes the snapshot, also when the clipboard stays locked.
 * Each operation opens and closes the clipboard itself, and a lock that outlasts the retries
 * yields an empty snapshot or SkippedLocked instead of an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Stemtekst.Core.Clipboard;

namespace Stemtekst.App.Clipboard;

/// <summary>
/// Windows clipboard adapter. Snapshots every format the clipboard currently
/// holds and writes transcription text back. Driven from a dedicated STA
/// thread to honour the clipboard's thread-affinity rules.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsClipboardScribe(ILogger<WindowsClipboardScribe> log) : IClipboardScribe, IDisposable
{
    /// <summary>
    /// Both limits apply to the running total of HGLOBAL byte copies only; bitmap and metafile
    /// copies add nothing to it. Above 64 MiB the snapshot is kept but logged, and above 256 MiB it
    /// is discarded.
    /// </summary>
    private const long SizeWarnBytes = 64L * 1024 * 1024;
    private const long SizeAbortBytes = 256L * 1024 * 1024;

    private readonly ClipboardStaWorker worker = new();
    /// <summary>
    /// Retries OpenClipboard while another window holds it; each operation passes a fresh
    /// RealClipboardRetryClock, so attempts and elapsed time are counted per call.
    /// </summary>
    private readonly ClipboardRetryPolicy retryPolicy = new();
    private bool disposed;

    public Task<ClipboardSnapshot> CaptureAsync(CancellationToken ct)
    {
        return worker.SubmitAsync(CaptureOnStaThread, ct);
    }

    public Task<ClipboardOutcome> WriteTextAsync(string text, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The null check runs on the caller's thread, so a null argument throws immediately
        // instead of surfacing as a faulted task.
        return worker.SubmitAsync(() => WriteTextOnStaThread(text), ct);
    }

    public Task<ClipboardOutcome> RestoreAsync(ClipboardSnapshot snapshot, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return worker.SubmitAsync(() => RestoreOnStaThread(snapshot), ct);
    }

    // ------------------------------------------------------------------
    // STA work
    // ------------------------------------------------------------------

    private ClipboardSnapshot CaptureOnStaThread()
    {
        var clock = new RealClipboardRetryClock();
        // The owner is read before opening so it is available both for the lock warning and for
        // the snapshot bundle.
        var ownerInfo = ReadOwnerInfo();

        var openResult = retryPolicy.Run(
            () => ClipboardNativeMethods.OpenClipboard(IntPtr.Zero),
            clock);
        if (!openResult.Succeeded)
        {
            // The locker is only looked up on failure, to name whichever window still had the
            // clipboard open when the retries ran out.
            var lockerInfo = ReadLockerInfo();
            log.LogWarning(
                "Clipboard was locked - could not take snapshot after {Attempts} attempts ({ElapsedMs} ms, locked by {LockerProcessName}#{LockerProcessId}, owner {OwnerProcessName}#{OwnerProcessId})",
                openResult.Attempts,
                (long)openResult.Elapsed.TotalMilliseconds,
                lockerInfo.ProcessName, lockerInfo.ProcessId,
                ownerInfo.ProcessName, ownerInfo.ProcessId);
            // A locked clipboard is not an error here; callers receive ClipboardSnapshot.Empty.
            return ClipboardSnapshot.Empty;
        }

        try
        {
            var captured = new List<CapturedFormat>();
            long totalBytes = 0;

            uint current = 0;
            // EnumClipboardFormats returns the format after the one passed, starting from 0, and
            // returns 0 at the end of the list or on error, which ends the loop.
            while ((current = ClipboardNativeMethods.EnumClipboardFormats(current)) != 0)
            {
                var format = CaptureFormat(current, ref totalBytes);
                if (format is null)
                {
                    continue;
                }

                // Skipped markers are kept in the list as well; restore passes over them and does
                // not count them as eligible.
                captured.Add(format);

                // The limit is checked after each add, so the format that crosses it is already in
                // the list and is disposed with the rest. Example: HGLOBAL formats of 200 MiB and
                // then 100 MiB reach 300 MiB after the second, so both are disposed and an empty
                // snapshot is returned.
                if (totalBytes > SizeAbortBytes)
                {
                    log.LogWarning(
                        "Clipboard snapshot aborted - size {TotalBytes} bytes exceeded limit {LimitBytes}",
                        totalBytes, SizeAbortBytes);
                    foreach (var f in captured)
                    {
                        f.Dispose();
                    }

                    return ClipboardSnapshot.Empty;
                }
            }

            if (totalBytes > SizeWarnBytes)
            {
                log.LogWarning(
                    "Large clipboard snapshotted ({TotalBytes} bytes, {FormatCount} formats)",
                    totalBytes, captured.Count);
            }

            var bundle = new CapturedClipboard(
                captured,
                ownerInfo.ProcessId,
                ownerInfo.ProcessName,
                totalBytes);

            log.LogInformation(
                "Clipboard snapshot complete ({FormatCount} formats, {TotalBytes} bytes, owner {OwnerProcessName}#{OwnerProcessId})",
                captured.Count, totalBytes, ownerInfo.ProcessName, ownerInfo.ProcessId);

            return new ClipboardSnapshot(bundle);
        }
        finally
        {
            // Runs on every exit from the enumeration, including the size abort; the result of
            // CloseClipboard is ignored.
            _ = ClipboardNativeMethods.CloseClipboard();
        }
    }

    private CapturedFormat? CaptureFormat(uint formatId, ref long totalBytes)
    {
        // The name is resolved before the skip check, so skipped entries also carry their
        // registered name in the log and the snapshot.
        var name = TryGetRegisteredName(formatId);

        if (IsSkippedFormat(formatId, out var skipReason))
        {
            log.LogDebug(
                "Clipboard format skipped: {FormatId} ({RegisteredName}) - {Reason}",
                formatId, name, skipReason);
            return CapturedFormat.ForSkipped(formatId, name, skipReason);
        }

        // CF_BITMAP and CF_ENHMETAFILE hold GDI handles rather than global memory, so they are
        // duplicated with GDI copy calls instead of going through GlobalSize and GlobalLock.
        if (formatId == ClipboardFormat.CF_BITMAP)
        {
            var source = ClipboardNativeMethods.GetClipboardData(ClipboardFormat.CF_BITMAP);
            if (source == IntPtr.Zero)
            {
                log.LogDebug("Clipboard format unavailable: CF_BITMAP");
                return CapturedFormat.ForSkipped(formatId, name, "unavailable");
            }

            // Take a private copy so the source clipboard owner is free to
            // free its own bitmap once the user keeps interacting. No flags, since
            // LR_COPYRETURNORG would hand back the clipboard's own bitmap.
            var copy = ClipboardNativeMethods.CopyImage(
                source,
                ClipboardNativeMethods.IMAGE_BITMAP,
                width: 0,
                height: 0,
                flags: 0);
            if (copy == IntPtr.Zero)
            {
                return CapturedFormat.ForSkipped(formatId, name, "copy_failed");
            }

            // The copy is owned by SafeBitmapHandle from here on and is released when the snapshot
            // is disposed, unless restore marks it as transferred.
            return CapturedFormat.ForBitmap(formatId, name, new SafeBitmapHandle(copy));
        }

        if (formatId == ClipboardFormat.CF_ENHMETAFILE)
        {
            var source = ClipboardNativeMethods.GetClipboardData(ClipboardFormat.CF_ENHMETAFILE);
            if (source == IntPtr.Zero)
            {
                return CapturedFormat.ForSkipped(formatId, name, "unavailable");
            }

            // A null file name makes CopyEnhMetaFile produce an in-memory copy that this process
            // owns.
            var copy = ClipboardNativeMethods.CopyEnhMetaFile(source, null);
            if (copy == IntPtr.Zero)
            {
                return CapturedFormat.ForSkipped(formatId, name, "copy_failed");
            }

            return CapturedFormat.ForEnhMetafile(formatId, name, new SafeEnhMetafileHandle(copy));
        }

        var handle = ClipboardNativeMethods.GetClipboardData(formatId);
        if (handle == IntPtr.Zero)
        {
            return CapturedFormat.ForSkipped(formatId, name, "unavailable");
        }

        // GlobalSize reports the allocation size, which can exceed the data the owner wrote; the
        // whole block is copied as-is, and restore writes it back byte for byte.
        var nativeSize = (long)ClipboardNativeMethods.GlobalSize(handle);
        if (nativeSize <= 0)
        {
            return CapturedFormat.ForSkipped(formatId, name, "zero_size");
        }

        // A managed byte array and the int length that Marshal.Copy takes cannot hold more than
        // int.MaxValue bytes.
        if (nativeSize > int.MaxValue)
        {
            return CapturedFormat.ForSkipped(formatId, name, "too_large");
        }

        var ptr = ClipboardNativeMethods.GlobalLock(handle);
        if (ptr == IntPtr.Zero)
        {
            return CapturedFormat.ForSkipped(formatId, name, "lock_failed");
        }

        try
        {
            var bytes = new byte[nativeSize];
            Marshal.Copy(ptr, bytes, 0, (int)nativeSize);
            // Only successful HGLOBAL copies count toward the size limits.
            totalBytes += bytes.Length;
            return CapturedFormat.ForHGlobal(formatId, name, bytes);
        }
        finally
        {
            // The handle still belongs to the clipboard, so it is only unlocked here and never
            // freed.
            ClipboardNativeMethods.GlobalUnlock(handle);
        }
    }

    private ClipboardOutcome WriteTextOnStaThread(string text)
    {
        var sw = Stopwatch.StartNew();
        var clock = new RealClipboardRetryClock();
        var openResult = retryPolicy.Run(
            () => ClipboardNativeMethods.OpenClipboard(IntPtr.Zero),
            clock);
        if (!openResult.Succeeded)
        {
            var ownerInfo = ReadOwnerInfo();
            var lockerInfo = ReadLockerInfo();
            log.LogWarning(
                "Clipboard was locked - could not write transcription after {Attempts} attempts ({ElapsedMs} ms, locked by {LockerProcessName}#{LockerProcessId}, owner {OwnerProcessName}#{OwnerProcessId})",
                openResult.Attempts,
                (long)openResult.Elapsed.TotalMilliseconds,
                lockerInfo.ProcessName, lockerInfo.ProcessId,
                ownerInfo.ProcessName, ownerInfo.ProcessId);
            return ClipboardOutcome.SkippedLocked;
        }

        IntPtr hMem = IntPtr.Zero;
        var success = false;
        try
        {
            // Discarding the previous contents first means the text is the only format present
            // after a successful write.
            _ = ClipboardNativeMethods.EmptyClipboard();

            // Allocate HGLOBAL for UTF-16 with trailing NUL.
            var charCount = text.Length + 1;
            // checked makes an oversize text throw OverflowException instead of wrapping to a
            // wrong size. Example: "abc" gives charCount 4 and byteCount 8.
            var byteCount = (UIntPtr)(checked(charCount * 2));

            hMem = ClipboardNativeMethods.GlobalAlloc(ClipboardNativeMethods.GMEM_MOVEABLE, byteCount);
            if (hMem == IntPtr.Zero)
            {
                log.LogError("GlobalAlloc failed for {ByteCount} bytes", byteCount);
                // Allocation, lock and SetClipboardData failures are all reported as
                // FormatTruncated; by then the clipboard has already been emptied.
                return ClipboardOutcome.FormatTruncated;
            }

            var dst = ClipboardNativeMethods.GlobalLock(hMem);
            if (dst == IntPtr.Zero)
            {
                log.LogError("GlobalLock failed during write");
                return ClipboardOutcome.FormatTruncated;
            }

            try
            {
                // We can't use Marshal.Copy(string, int, ...) because it
                // has no NUL terminator. Encode UTF-16 explicitly.
                var bytes = new byte[(int)byteCount];
                // GetBytes fills the first 2 × text.Length bytes; the last two stay zero from
                // array initialisation and form the NUL terminator, e.g. bytes 6 and 7 for "abc".
                System.Text.Encoding.Unicode.GetBytes(text.AsSpan(), bytes);
                Marshal.Copy(bytes, 0, dst, bytes.Length);
            }
            finally
            {
                ClipboardNativeMethods.GlobalUnlock(hMem);
            }

            var setResult = ClipboardNativeMethods.SetClipboardData(
                ClipboardFormat.CF_UNICODETEXT, hMem);
            if (setResult == IntPtr.Zero)
            {
                log.LogError("SetClipboardData(CF_UNICODETEXT) failed");
                return ClipboardOutcome.FormatTruncated;
            }

            // SetClipboardData takes ownership of hMem on success; we
            // must NOT free it after that call succeeds.
            success = true;
            log.LogInformation(
                "Wrote transcription to clipboard ({Length} chars, {ElapsedMs} ms)",
                text.Length, sw.ElapsedMilliseconds);
            // A successful write is reported with the same Restored outcome that restore uses.
            return ClipboardOutcome.Restored;
        }
        finally
        {
            // Frees the buffer only when it was allocated but never handed over, which covers the
            // failed-lock and failed-SetClipboardData returns.
            if (!success && hMem != IntPtr.Zero)
            {
                ClipboardNativeMethods.GlobalFree(hMem);
            }

            _ = ClipboardNativeMethods.CloseClipboard();
        }
    }

    private ClipboardOutcome RestoreOnStaThread(ClipboardSnapshot snapshot)
    {
        var sw = Stopwatch.StartNew();
        // A snapshot that is empty, or whose payload is not a CapturedClipboard, still leads to
        // the clipboard being emptied rather than left as it is.
        if (snapshot.IsEmpty || snapshot.Payload is not CapturedClipboard captured)
        {
            return RestoreEmpty(snapshot);
        }

        var clock = new RealClipboardRetryClock();
        var openResult = retryPolicy.Run(
            () => ClipboardNativeMethods.OpenClipboard(IntPtr.Zero),
            clock);
        if (!openResult.Succeeded)
        {
            var ownerInfo = ReadOwnerInfo();
            var lockerInfo = ReadLockerInfo();
            log.LogWarning(
                "Clipboard was locked - could not restore after {Attempts} attempts ({ElapsedMs} ms, locked by {LockerProcessName}#{LockerProcessId}, owner {OwnerProcessName}#{OwnerProcessId})",
                openResult.Attempts,
                (long)openResult.Elapsed.TotalMilliseconds,
                lockerInfo.ProcessName, lockerInfo.ProcessId,
                ownerInfo.ProcessName, ownerInfo.ProcessId);

            // Snapshot copies are still allocated - release them so the
            // copied handles don't leak.
            snapshot.Dispose();
            return ClipboardOutcome.SkippedLocked;
        }

        var restored = 0;
        var eligible = 0;
        try
        {
            // Defensive: clear to break ownership before writing.
            _ = ClipboardNativeMethods.EmptyClipboard();

            foreach (var format in captured.Formats)
            {
                if (format.Kind == FormatKind.Skipped)
                {
                    continue;
                }

                // Only non-skipped formats count as eligible, so skipped markers never lower the
                // outcome.
                eligible++;
                if (RestoreFormat(format))
                {
                    restored++;
                }
            }
        }
        finally
        {
            _ = ClipboardNativeMethods.CloseClipboard();

            // After SetClipboardData the clipboard owns the memory; we
            // only need to release the snapshot's bookkeeping.
            snapshot.Dispose();
        }

        // Any shortfall gives Partial. Example: 3 eligible formats with 2 placed gives Partial
        // (2/3), while a snapshot of only skipped formats gives 0/0 and therefore Restored.
        var outcome = restored == eligible
            ? ClipboardOutcome.Restored
            : ClipboardOutcome.Partial;

        log.LogInformation(
            "Clipboard restored ({Restored}/{Total} formats, {ElapsedMs} ms)",
            restored, eligible, sw.ElapsedMilliseconds);
        return outcome;
    }

    private ClipboardOutcome RestoreEmpty(ClipboardSnapshot snapshot)
    {
        var clock = new RealClipboardRetryClock();
        var openResult = retryPolicy.Run(
            () => ClipboardNativeMethods.OpenClipboard(IntPtr.Zero),
            clock);
        // Unlike the full restore, a lock here is not logged, but the snapshot is still disposed.
        if (!openResult.Succeeded)
        {
            snapshot.Dispose();
            return ClipboardOutcome.SkippedLocked;
        }

        try
        {
            _ = ClipboardNativeMethods.EmptyClipboard();
        }
        finally
        {
            _ = ClipboardNativeMethods.CloseClipboard();
            snapshot.Dispose();
        }

        // Restored here means the clipboard was emptied; no format was written.
        return ClipboardOutcome.Restored;
    }

    private bool RestoreFormat(CapturedFormat format)
    {
        switch (format.Kind)
        {
            // Each branch returns whether SetClipboardData accepted the format; any unhandled kind
            // counts as a failure.
            case FormatKind.HGlobal:
                return RestoreHGlobal(format);

            case FormatKind.Bitmap:
                return RestoreBitmap(format);

            case FormatKind.EnhMetafile:
                return RestoreEnhMetafile(format);

            default:
                return false;
        }
    }

    private bool RestoreHGlobal(CapturedFormat format)
    {
        var bytes = format.Bytes;
        // An empty payload counts as a failed format and makes the outcome Partial.
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        var hMem = ClipboardNativeMethods.GlobalAlloc(
            ClipboardNativeMethods.GMEM_MOVEABLE,
            (UIntPtr)bytes.Length);
        if (hMem == IntPtr.Zero)
        {
            log.LogError("GlobalAlloc failed while restoring format {FormatId}", format.FormatId);
            return false;
        }

        var dst = ClipboardNativeMethods.GlobalLock(hMem);
        if (dst == IntPtr.Zero)
        {
            // Each failure path frees its own allocation, since after a successful
            // SetClipboardData the memory belongs to the clipboard.
            ClipboardNativeMethods.GlobalFree(hMem);
            return false;
        }

        try
        {
            Marshal.Copy(bytes, 0, dst, bytes.Length);
        }
        finally
        {
            ClipboardNativeMethods.GlobalUnlock(hMem);
        }

        // Ownership passes to the clipboard only on a non-zero result, so hMem is freed just in
        // the failure branch.
        var setResult = ClipboardNativeMethods.SetClipboardData(format.FormatId, hMem);
        if (setResult == IntPtr.Zero)
        {
            ClipboardNativeMethods.GlobalFree(hMem);
            log.LogError(
                "SetClipboardData failed for format {FormatId}",
                format.FormatId);
            return false;
        }

        return true;
    }

    private bool RestoreBitmap(CapturedFormat format)
    {
        var bmp = format.Bitmap;
        // An invalid handle, or a handle already marked as transferred, is reported as a failed
        // format.
        if (bmp is null || bmp.IsInvalid)
        {
            return false;
        }

        var setResult = ClipboardNativeMethods.SetClipboardData(
            ClipboardFormat.CF_BITMAP,
            bmp.DangerousGetHandle());
        if (setResult == IntPtr.Zero)
        {
            log.LogError("SetClipboardData(CF_BITMAP) failed");
            return false;
        }

        // The clipboard owns the handle now - mark the wrapper so its
        // Dispose() doesn't double-free on the same handle.
        bmp.MarkTransferredToClipboard();
        return true;
    }

    private bool RestoreEnhMetafile(CapturedFormat format)
    {
        var emf = format.EnhMetafile;
        if (emf is null || emf.IsInvalid)
        {
            return false;
        }

        var setResult = ClipboardNativeMethods.SetClipboardData(
            ClipboardFormat.CF_ENHMETAFILE,
            emf.DangerousGetHandle());
        if (setResult == IntPtr.Zero)
        {
            log.LogError("SetClipboardData(CF_ENHMETAFILE) failed");
            return false;
        }

        // Same hand-over as for bitmaps: once the clipboard accepts the metafile, the wrapper must
        // not delete it.
        emf.MarkTransferredToClipboard();
        return true;
    }

    private static bool IsSkippedFormat(uint formatId, out string reason)
    {
        // Printer/display/private formats are either tied to specific
        // devices or process-internal and don't survive a paste regardless
        // of how faithfully we reproduce them.
        switch (formatId)
        {
            case ClipboardFormat.CF_OWNERDISPLAY:
                reason = "owner_display";
                return true;
            case ClipboardFormat.CF_PALETTE:
                reason = "palette";
                return true;
            case ClipboardFormat.CF_METAFILEPICT:
                reason = "metafile_pict";
                return true;
            case ClipboardFormat.CF_DSPTEXT:
            case ClipboardFormat.CF_DSPBITMAP:
            case ClipboardFormat.CF_DSPMETAFILEPICT:
            case ClipboardFormat.CF_DSPENHMETAFILE:
                reason = "display_format";
                return true;
            default:
                // The range checks run only for IDs that none of the cases above matched.
                if (formatId is >= ClipboardFormat.CF_PRIVATEFIRST and <= ClipboardFormat.CF_PRIVATELAST)
                {
                    reason = "private_format";
                    return true;
                }

                if (formatId is >= ClipboardFormat.CF_GDIOBJFIRST and <= ClipboardFormat.CF_GDIOBJLAST)
                {
                    reason = "gdi_object";
                    return true;
                }

                reason = string.Empty;
                return false;
        }
    }

    private static string? TryGetRegisteredName(uint formatId)
    {
        // Only IDs in the registered range have names, so predefined formats return null without a
        // native call.
        if (formatId is < ClipboardFormat.CF_REGISTERED_FIRST or > ClipboardFormat.CF_REGISTERED_LAST)
        {
            return null;
        }

        var name = ClipboardNativeMethods.GetClipboardFormatName(formatId);
        // Empty names are normalised to null, so logs and snapshots have a single "no name" value.
        return string.IsNullOrEmpty(name) ? null : name;
    }

    private static OwnerInfo ReadOwnerInfo()
    {
        var hwnd = ClipboardNativeMethods.GetClipboardOwner();
        if (hwnd == IntPtr.Zero)
        {
            // Process id 0 with a null name stands for "no owner window" in the logs and in the
            // bundle.
            return new OwnerInfo(0, null);
        }

        ClipboardNativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        // The thread id returned by GetWindowThreadProcessId is ignored; only the process id is
        // used, cast to int for the Process lookup.
        return new OwnerInfo(pid, TryReadProcessName((int)pid));
    }

    private static OwnerInfo ReadLockerInfo()
    {
        // A zero handle means no window holds the clipboard open, including when it was opened
        // without a window, and gives the same empty info.
        var hwnd = ClipboardNativeMethods.GetOpenClipboardWindow();
        if (hwnd == IntPtr.Zero)
        {
            return new OwnerInfo(0, null);
        }

        ClipboardNativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        return new OwnerInfo(pid, TryReadProcessName((int)pid));
    }

    private static string? TryReadProcessName(int pid)
    {
        try
        {
            // The Process object is disposed right after its name is read.
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            // Process exited between the clipboard call and our lookup.
            return null;
        }
        catch (InvalidOperationException)
        {
            // Process exited between the clipboard call and our lookup.
            return null;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before the worker is disposed, so a second call returns at once and the
        // worker is only disposed once.
        disposed = true;
        worker.Dispose();
    }

    /// <summary>
    /// Pairs a process id with its name, where the name is null if the process could not be found.
    /// </summary>
    private readonly record struct OwnerInfo(uint ProcessId, string? ProcessName);
}
