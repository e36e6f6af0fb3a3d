// Stand-in for Sentry.Serilog (not served here): the `Sentry(...)` sink configuration and its
// options. Log events at or above MinimumEventLevel are captured as Sentry events, the lower ones
// from MinimumBreadcrumbLevel as breadcrumbs, all through the real Sentry package.
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
        /// <summary>
        /// When set, the sink initializes the Sentry SDK with these options.
        /// </summary>
        public bool InitializeSdk { get; set; } = true;
    }

    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration loggerConfiguration, Action<SentrySerilogOptions> configureOptions)
        {
            var options = new SentrySerilogOptions();
            configureOptions(options);
            if (options.InitializeSdk)
                SentrySdk.Init(options);
            return loggerConfiguration.Sink(new SentrySink(options), options.MinimumBreadcrumbLevel);
        }
    }

    sealed class SentrySink : ILogEventSink
    {
        readonly SentrySerilogOptions _options;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                var sentryEvent = new SentryEvent(logEvent.Exception)
                {
                    Message = new SentryMessage { Formatted = message, Message = logEvent.MessageTemplate.Text },
                    Level = ToSentryLevel(logEvent.Level),
                };
                SentrySdk.CaptureEvent(sentryEvent);
            }
            else
            {
                SentrySdk.AddBreadcrumb(message, level: ToBreadcrumbLevel(logEvent.Level));
            }
        }

        static SentryLevel ToSentryLevel(LogEventLevel level) =>
            level == LogEventLevel.Fatal ? SentryLevel.Fatal : level == LogEventLevel.Error ? SentryLevel.Error : SentryLevel.Warning;

        static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level) =>
            level >= LogEventLevel.Warning ? BreadcrumbLevel.Warning : level == LogEventLevel.Information ? BreadcrumbLevel.Info : BreadcrumbLevel.Debug;
    }
}
