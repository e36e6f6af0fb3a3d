/*
 * Sets up logging for the extension and sends error-level log events to Sentry after filtering
 * them. Initialize needs a solution directory; it hands ELogger an output-window sink plus
 * AttachSentrySink, a callback that configures the Sentry sink and its default tags. Each event
 * goes through SentryBeforeSend before it is sent. An event is dropped when error tracking is
 * disabled, when it comes from a cancellation, when none of its exception texts or thread stack
 * traces contain a marker string, or when the rate limit applies. HaveAnyTrace does the marker
 * search, turning Sentry stack traces into JSON text first.
 */
using Garberia.UnityCodeAssist.CommonVS;
using Sentry;
using Sentry.Serilog;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Garberia.UnityCodeAssist.Common;
using Garberia.UnityCodeAssist.ProjectData;

namespace Garberia.CodeLens2Gpt.Vsix
{
    internal static class ErrorTrackerManager
    {
        // tag kullaninca dikkat et, IDE ekstensionda ve diger extensionlar arasinda cakismamasina bak
        public const string TagCodeLens2Gpt = "CodeLens2Gpt";
        public const string TagIDE = "IDE";

        /// <summary>
        /// Shared across threads, so SentryBeforeSend changes it only through
        /// Interlocked.Increment.
        /// </summary>
        private static int ErrorCounter = 0;

        public static void Initialize()
        {
            try
            {
                var solutionDirectory = VSCommonTools.Instance.SolutionDirectory;
                if (solutionDirectory == null || string.IsNullOrEmpty(solutionDirectory))
                {
                    Log.Error("Solution directory is null or empty");
                    return;
                }

                // https://github.com/microsoft/VSSDK-Extensibility-Samples/blob/master/LogOutputWindowPane/LogPackage.cs

                var windowTitle = "CodeLens2GPT";
                // Wrapped in Lazy, so the output-window sink is built only when its Value is first
                // read.
                Lazy<Serilog.Core.ILogEventSink> windowPaneSink = new(() => new VSOutputWindowSink(formatProvider: null, outputWindowTitle: windowTitle));
                ELogger.Init(
                    state: ELogger.State.PackageQuality_2,
                    packagePriority: ELogger.PackagePriority.PackageAware_0,
                    projectDirectory: solutionDirectory,
                    windowPaneLazySink: windowPaneSink,
                    csvFileLazySink: null,
                    jsonFileLazySink: null,
                    addExtraSinkFunc: AttachSentrySink,
                    windowTitle: windowTitle);

                VSCommonTools.Instance.LogHeader("CodeLens2GPT", "1.1.1");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(ErrorTrackerManager), nameof(Initialize));
            }
        }

        public static LoggerConfiguration AttachSentrySink(LoggerSinkConfiguration loggerConfiguration)
        {
            string clientInfo = VSCommonTools.Instance.VsVersion;
            // Debug and higher become breadcrumbs and Error and higher become events;
            // SetBeforeSend routes every event through SentryBeforeSend.
            return loggerConfiguration.Sentry(o =>
            {
                // Debug and higher are stored as breadcrumbs (default is Information)
                o.MinimumBreadcrumbLevel = LogEventLevel.Debug;
                // Error and higher is sent as event (default is Error)
                o.MinimumEventLevel = LogEventLevel.Error;
                o.Dsn = "https://SENTRY_PUBLIC_KEY@o0.ingest.sentry.io/0";
                o.AttachStacktrace = true;
                o.SendDefaultPii = false;
                o.AutoSessionTracking = true;
                o.SampleRate = 1;
                o.IsGlobalModeEnabled = true;
                o.InitializeSdk = true;
                o.SetBeforeSend(SentryBeforeSend);

                // https://docs.sentry.io/platforms/dotnet/enriching-events/tags/
                ELogger.AddSentryTag(TagCodeLens2Gpt, "1.1.1");
                ELogger.AddSentryTag(TagIDE, clientInfo);
                // Copies every registered tag, including the two just added, into the defaults
                // sent with each event.
                foreach ((string tagKey, string tagValue) in ELogger.GetSentryTags())
                {
                    o.DefaultTags.Add(tagKey, tagValue);
                }
            });
        }

        public static SentryEvent? SentryBeforeSend(SentryEvent sentryEvent)
        {
            if (VSSettings.Instance.IsErrorTrackingEnabled == false)
                return null;

            // filter out TaskCanceledException
            {
                // Cancellation exceptions are treated as expected outcomes and are never reported.
                if (sentryEvent.Exception is TaskCanceledException ex1)
                {
                    Log.Debug("Ignoring TaskCanceledException {@TaskCanceledException}", ex1);
                    return null;
                }

                if (sentryEvent.Exception is OperationCanceledException ex2)
                {
                    Log.Debug("Ignoring OperationCanceledException {@OperationCanceledException}", ex2);
                    return null;
                }
            }

            // filter out external exceptions
            if (sentryEvent.Exception != null
                && !HaveAnyTrace(sentryEvent.Exception.StackTrace)
                && !HaveAnyTrace(sentryEvent.Exception.Message)
                && !HaveAnyTrace(sentryEvent.Exception.Source)
                && !HaveAnyTrace(sentryEvent.Exception.InnerException?.StackTrace)
                && !HaveAnyTrace(sentryEvent.Exception.InnerException?.Message))
            {
                // An exception is treated as external and dropped when no marker appears in its
                // stack trace, message or source, or in its first inner exception's stack trace or
                // message.
                return null;
            }

            if(sentryEvent.Exception == null && sentryEvent.SentryThreads != null)
            {
                // Events without an exception are kept only if some thread stack trace has a
                // marker. All returns true for an empty list, so an event with no threads is
                // dropped too.
                if (sentryEvent.SentryThreads.All(t => !HaveAnyTrace(t.Stacktrace)))
                {
                    return null;
                }
            }

            // ratelimit errors
            {
                // The first event to reach here gets count 1. Counts 1 to 9 are sent and 10 to 99
                // are dropped; from then on only multiples of 100 are sent, such as 100 and 200.
                var errorCount = System.Threading.Interlocked.Increment(ref ErrorCounter);
                if (errorCount >= 10 && errorCount % 100 != 0)
                    return null;
            }

            return sentryEvent;
        }

        /// <summary>
        /// True when the text contains any of the three markers; null or empty text gives false.
        /// </summary>
        internal static bool HaveAnyTrace(string? s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            return s.Contains("Garberia") || s.Contains("TalreTec") || s.Contains(TagCodeLens2Gpt);
        }

        /// <summary>
        /// Writes the stack trace as JSON with Sentry's own writer and searches that text. A write
        /// failure counts as a match, so the event is kept instead of dropped.
        /// </summary>
        internal static bool HaveAnyTrace(SentryStackTrace? trace)
        {
            try
            {
                if (trace == null)
                    return false;

                JsonWriterOptions options = new()
                {
                    Indented = true
                };

                using var stream = new MemoryStream();
                using var writer = new Utf8JsonWriter(stream, options);

                trace.WriteTo(writer, null);
                writer.Flush();

                string jsonStr = Encoding.UTF8.GetString(stream.ToArray());
                return HaveAnyTrace(jsonStr);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unhandled exception at {Location}", nameof(SentryBeforeSend));
                return true;
            }
        }
    }
}
