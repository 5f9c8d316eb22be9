using System.Diagnostics;
using System.Windows.Automation;
using Microsoft.Extensions.Logging;
using Stemtekst.Core.TextInjection;

namespace Stemtekst.App.TextInjection;

/// <summary>Asks UI Automation whether the focused element would take a paste.</summary>
internal sealed class UiaPasteTargetReader(ILogger<UiaPasteTargetReader> log) : IPasteTargetReader
{
    public PasteTarget Read()
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element is null)
            {
                return new PasteTarget(false, null);
            }

            var processName = ProcessName(element.Current.ProcessId);
            if (element.Current.IsPassword)
            {
                return new PasteTarget(false, processName);
            }

            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && ((ValuePattern)pattern).Current.IsReadOnly)
            {
                return new PasteTarget(false, processName);
            }

            return new PasteTarget(true, processName);
        }
        catch (Exception ex)
        {
            // Many apps answer UI Automation badly or not at all; pasting anyway beats leaving
            // text on the clipboard that the user would have to paste by hand.
            log.LogDebug(ex, "UI Automation could not read the focused element; pasting anyway");
            return new PasteTarget(true, null);
        }
    }

    private static string? ProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process exited after UI Automation named it.
            return null;
        }
    }
}
