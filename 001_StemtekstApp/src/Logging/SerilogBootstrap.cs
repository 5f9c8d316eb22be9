using Sentry;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Stemtekst.Core.CrashReporting;
using Stemtekst.Core.Persistence;

namespace Stemtekst.App.Logging;

/// <summary>
/// Builds the app's one logger: a daily file under the app data folder, and Error/Fatal events
/// forwarded to Sentry while the user allows crash reports. Reporting is off when
/// <c>STEMTEKST_SENTRY_DSN</c> is unset.
/// </summary>
internal static class SerilogBootstrap
{
    public static Logger Build(ICrashReportingSwitch reportingSwitch)
    {
        string? dsn = Environment.GetEnvironmentVariable("STEMTEKST_SENTRY_DSN");
        if (!string.IsNullOrWhiteSpace(dsn))
        {
            SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                // Crashes reach Sentry only through the sink below, which asks the switch first.
                options.DisableAppDomainUnhandledExceptionCapture();
                options.DisableUnobservedTaskExceptionCapture();
            });
        }

        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(AppPaths.AppDataRoot, "logs", "stemtekst-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .WriteTo.Sink(new SentryCrashSink(reportingSwitch))
            .CreateLogger();
    }

    private sealed class SentryCrashSink(ICrashReportingSwitch reportingSwitch) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            if (logEvent.Level < LogEventLevel.Error || !SentrySdk.IsEnabled || !reportingSwitch.IsEnabled)
            {
                return;
            }

            SentryLevel level = logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error;
            if (logEvent.Exception is { } exception)
            {
                SentrySdk.CaptureException(exception, scope => scope.Level = level);
            }
            else
            {
                SentrySdk.CaptureMessage(logEvent.RenderMessage(), level);
            }

            // A Fatal event comes just before the process ends, which would drop the queued report.
            if (level == SentryLevel.Fatal)
            {
                SentrySdk.Flush(TimeSpan.FromSeconds(2));
            }
        }
    }
}
