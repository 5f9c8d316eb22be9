/*
 * One boolean gate; the persisted implementation reads the crash-reporting setting live on each
 * access.
 */
namespace Stemtekst.Core.CrashReporting;

public interface ICrashReportingSwitch
{
    bool IsEnabled { get; }
}
