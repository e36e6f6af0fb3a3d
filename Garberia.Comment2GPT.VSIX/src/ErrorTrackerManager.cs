/*
 * Configures extension logging through ELogger with a Sentry sink and decides which error events
 * reach Sentry. Initialize needs a solution directory and hands ELogger the AttachSentrySink
 * callback. That callback sets the Sentry options, registers the version and IDE tags and installs
 * SentryBeforeSend as the filter. SentryBeforeSend drops every event while error tracking is
 * disabled in VSSettings, and it drops cancellation exceptions and events that the IsCulprit
 * overloads do not trace to the extension. It then rate-limits the rest with a shared counter.
 */
using Garberia.UnityCodeAssist.CommonVS;
using Garberia.UnityCodeAssist.Common;
using Garberia.UnityCodeAssist.ProjectData;
using Sentry;
using Serilog;
using Sentry.Serilog;
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Garberia.Comment2GPT.VSIX
{
    static class ErrorTrackerManager
    {
        public const string TagComment2GPT = "Comment2GPT";
        public const string TagIDE = "IDE";

        static int ErrorCounter = 0;

        public static void Initialize()
        {
            var solutionDir = VSCommonTools.Instance.SolutionDirectory;
            if (solutionDir == null || string.IsNullOrEmpty(solutionDir))
            {
                Log.Error("Solution directory is null or empty");
                return;
            }

            // The Lazy defers building the output window sink until its Value is first read.
            Lazy<Serilog.Core.ILogEventSink> preInitVsOutLogWinSink = new Lazy<Serilog.Core.ILogEventSink>(() => new VSOutputWindowSink(null, TagComment2GPT));

            // can be re-configured with (optionally) SolutionName and AssemblyVersion
            ELogger.Init(ELogger.State.Normal, ELogger.PackagePriority.Exct, solutionDir, preInitVsOutLogWinSink, null, null, AttachSentrySink, ErrorTrackerManager.TagComment2GPT);

            VSCommonTools.Instance.LogHeader(ErrorTrackerManager.TagComment2GPT, "1.4.2");
        }

        public static LoggerConfiguration AttachSentrySink(Serilog.Configuration.LoggerSinkConfiguration loggerConfiguration)
        {
            // Read once, outside the options lambda, and used as the value of the IDE tag.
            var clientInfo = VSCommonTools.Instance.VsVersion;
            return loggerConfiguration.Sentry(o =>
            {
                // Debug and higher are stored as breadcrumbs (default is Information)
                o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
                // Error and higher is sent as event (default is Error)
                o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
                o.AttachStacktrace = true;
                o.SendDefaultPii = false; // when set to false, user host name will be replaced with machine id
                o.AutoSessionTracking = true;
                o.SampleRate = 1.0f; // sending all the captured error. Sentry creators recommend 0.1 for 10K/day sessions.
                o.IsGlobalModeEnabled = true;
                o.InitializeSdk = true;
                o.SetBeforeSend(SentryBeforeSend);


                // The tags are registered with ELogger first. Then every registered tag, including
                // any added earlier, is copied into Sentry's default tags.
                ELogger.AddSentryTag(ErrorTrackerManager.TagComment2GPT, "1.4.2");
                ELogger.AddSentryTag(ErrorTrackerManager.TagIDE, clientInfo);
                foreach (var tag in ELogger.GetSentryTags())
                {
                    o.DefaultTags.Add(tag.name, tag.value);
                }
            });
        }

        public static Sentry.SentryEvent SentryBeforeSend(SentryEvent sentryEvent)
        {
            if (!VSSettings.Instance.IsErrorTrackingEnabled)
                return null;

            // Do not report back:
            //      when error is about these 2 types:
            if (sentryEvent.Exception is System.Threading.Tasks.TaskCanceledException tce)
            {
                Log.Debug("Ignoring TaskCanceledException {@TaskCanceledException}", tce);
                return null;
            }
            if (sentryEvent.Exception is System.OperationCanceledException oce)
            {
                Log.Debug("Ignoring OperationCanceledException {@OperationCanceledException}", oce);
                return null;
            }
            //      unless one of its exception's: stacktrace, message, source or its inner exception's: stacktrace, message is from this extension
            if (sentryEvent.Exception != null
                && (!IsCulprit(sentryEvent.Exception.StackTrace) && !IsCulprit(sentryEvent.Exception.Message) && !IsCulprit(sentryEvent.Exception.Source) && !IsCulprit(sentryEvent.Exception.InnerException?.StackTrace) && !IsCulprit(sentryEvent.Exception.InnerException?.Message))
                )
                return null;
            // An event without an exception is judged by its thread stack traces and is kept if
            // any one of them matches. With no exception and no thread list, the event goes
            // straight to the rate limit.
            if (sentryEvent.Exception == null && sentryEvent.SentryThreads != null)
            {
                if (sentryEvent.SentryThreads.All(t => !IsCulprit(t.Stacktrace)))
                    return null;
            }



            // ignore events after 10 to not to spam
            var errorCount = System.Threading.Interlocked.Increment(ref ErrorCounter);

            // allow 10 report but don't go crazy after
            if (errorCount >= 10)
                if (errorCount % 100 != 0)
                    return null;

            // The counter counts every event that passed the filters. Counts 1 to 9 are sent and
            // 10 to 99 are dropped; after that only the 100th, 200th and so on are sent.
            // Interlocked keeps the count exact if events arrive on several threads.
            return sentryEvent;
        }

        /// <summary>
        /// Null or empty input never matches. Otherwise a case-sensitive search looks for the two
        /// fixed markers or the TagComment2GPT constant.
        /// </summary>
        internal static bool IsCulprit(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            else
                return s.Contains("Garberia") || s.Contains("TalreTec") || s.Contains(TagComment2GPT);
        }

        /// <summary>
        /// Serializes the trace to JSON text and reuses the string check. The writer is flushed so
        /// that all bytes are in the stream before it is read. Any exception counts as a match, so
        /// a trace that cannot be serialized keeps its event.
        /// </summary>
        internal static bool IsCulprit(SentryStackTrace trace)
        {
            try
            {
                if (trace == null)
                    return false;

                var options = new System.Text.Json.JsonWriterOptions { Indented = true };
                using (var stream = new MemoryStream())
                using (var writer = new System.Text.Json.Utf8JsonWriter(stream, options))
                {
                    trace.WriteTo(writer, null);
                    writer.Flush();
                    return IsCulprit(Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unhandled exception at {Location}", nameof(SentryBeforeSend));
                return true;
            }
        }
    }
}
