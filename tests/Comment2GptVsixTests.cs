/*
 * Tests the extension's analytics, Sentry event filtering, enum label conversion and logger setup
 * against VSSettings.Instance and the GameAnalytics counters. These are static and shared, so the
 * constructor resets them before every test. It enables both features, ends and de-initializes any
 * session, clears recorded design events and zeroes the private error counter. The tests then
 * check when sessions open, what End sends, which events BeforeSend keeps and how often, and which
 * sinks receive log events as settings change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Garberia.Comment2GPT.GptCore;
using Garberia.Comment2GPT.VSIX;
using Garberia.UnityCodeAssist.Common;
using Garberia.UnityCodeAssist.ProjectData;
using GameAnalyticsSDK.Net;
using Sentry;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Garberia.Tests
{
    public class Comment2GptVsixTests
    {
        /// <summary>
        /// The singleton keeps values between tests, which is why the constructor sets them again
        /// each time.
        /// </summary>
        readonly VSSettings s = VSSettings.Instance;

        public Comment2GptVsixTests()
        {
            s.IsAnalyticEnabled = true;
            s.IsErrorTrackingEnabled = true;
            // End(false) ends the session and also undoes initialization, as the last assert of
            // AnalyticsEndFlushesCountsAndEndFalseQuits shows.
            AnalyticsManager.End(false);
            GameAnalytics.DesignEvents.Clear();
            // The counter is private and static, so reflection resets it. The rate-limit test
            // relies on counting from 1.
            typeof(ErrorTrackerManager).GetField("ErrorCounter", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        [Fact]
        public void AnalyticsStartsOnlyWhenEnabledAndInitializesOnce()
        {
            // While analytics is disabled, Start must not open a session.
            s.IsAnalyticEnabled = false;
            AnalyticsManager.Start();
            Assert.False(GameAnalytics.IsSessionActive);

            s.IsAnalyticEnabled = true;
            // This is a baseline, so only the Start calls below are counted.
            var initializations = GameAnalytics.InitializeCount;
            AnalyticsManager.Start();
            AnalyticsManager.End();
            // Reopening after End starts a session again without a second initialization, so the
            // count rises by exactly 1.
            AnalyticsManager.Start();
            Assert.True(GameAnalytics.IsSessionActive);
            Assert.Equal("1.4.2", GameAnalytics.Build);
            Assert.Equal(initializations + 1, GameAnalytics.InitializeCount);
        }

        [Fact]
        public void AnalyticsEndFlushesCountsAndEndFalseQuits()
        {
            AnalyticsComment2GPT._actions.Clear();
            AnalyticsComment2GPT._scopes.Clear();
            AnalyticsComment2GPT.AddAction("Chat");
            AnalyticsComment2GPT.AddAction("Chat");
            AnalyticsComment2GPT.AddScope("Method");
            AnalyticsManager.Start();
            // A GUI event is sent at once with no value, which is why it comes first in the list.
            AnalyticsManager.OnGuiEvent("Options");

            // End sends each counted action and scope with its count, so Chat added twice becomes
            // ("Action:Chat", 2). It then closes the session but leaves the SDK initialized.
            AnalyticsManager.End();
            Assert.Equal(new List<(string, double?)> { ("Gui:Options", null), ("Action:Chat", 2), ("Scope:Method", 1) }, GameAnalytics.DesignEvents);
            Assert.False(GameAnalytics.IsSessionActive);
            Assert.True(GameAnalytics.IsInitialized);

            AnalyticsManager.End(false);
            Assert.False(GameAnalytics.IsInitialized);
        }

        /// <summary>
        /// The two events differ only in whether the exception message names the Comment2GPT
        /// namespace, and that decides whether BeforeSend keeps them.
        /// </summary>
        static SentryEvent Foreign() => new SentryEvent(new InvalidOperationException("from elsewhere"));
        static SentryEvent Ours() => new SentryEvent(new InvalidOperationException("thrown in Garberia.Comment2GPT"));

        [Fact]
        public void BeforeSendFiltersByOrigin()
        {
            // Cancellations are dropped whatever their origin.
            Assert.Null(ErrorTrackerManager.SentryBeforeSend(new SentryEvent(new TaskCanceledException())));
            Assert.Null(ErrorTrackerManager.SentryBeforeSend(new SentryEvent(new OperationCanceledException())));
            Assert.Null(ErrorTrackerManager.SentryBeforeSend(Foreign()));
            var ours = Ours();
            // A kept event is returned as the same instance that was passed in.
            Assert.Same(ours, ErrorTrackerManager.SentryBeforeSend(ours));

            // With no exception, origin is judged from the thread stack frames. A frame with a
            // foreign function name is dropped, and a frame in the Comment2GPT module is kept.
            var foreignThreads = new SentryEvent { SentryThreads = new[] { new SentryThread { Stacktrace = new SentryStackTrace { Frames = { new SentryStackFrame { Function = "Other.Run" } } } } } };
            Assert.Null(ErrorTrackerManager.SentryBeforeSend(foreignThreads));
            var ourThreads = new SentryEvent { SentryThreads = new[] { new SentryThread { Stacktrace = new SentryStackTrace { Frames = { new SentryStackFrame { Module = "Garberia.Comment2GPT.VSIX" } } } } } };
            Assert.NotNull(ErrorTrackerManager.SentryBeforeSend(ourThreads));

            // Switching tracking off drops even events raised by this code.
            s.IsErrorTrackingEnabled = false;
            Assert.Null(ErrorTrackerManager.SentryBeforeSend(Ours()));
        }

        [Fact]
        public void BeforeSendLimitsTheRate()
        {
            var sent = new List<int>();
            // Of 200 events raised by this code, only numbers 1 to 9, 100 and 200 get through.
            for (var i = 1; i <= 200; i++)
                if (ErrorTrackerManager.SentryBeforeSend(Ours()) != null)
                    sent.Add(i);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 100, 200 }, sent);
        }

        [Fact]
        public void EnumConverterMapsLabelsBothWays()
        {
            // Both labels and plain enum names convert to Platform, and converting to string gives
            // the label. Unknown text throws FormatException.
            var converter = new MyEnumConverter(typeof(Platform));
            Assert.Equal(Platform.GoogleAi, converter.ConvertFrom("Google AI (Gemini)"));
            Assert.Equal(Platform.AzureOpenAI, converter.ConvertFrom("AzureOpenAI"));
            Assert.Equal("Vertex AI (Gemini)", converter.ConvertTo(Platform.VertexAi, typeof(string)));
            Assert.Throws<FormatException>(() => converter.ConvertFrom("Claude"));
        }

        /// <summary>
        /// The sink records events in memory, so the test can see which sink each message reached.
        /// </summary>
        sealed class ListSink : ILogEventSink
        {
            public readonly List<LogEvent> Events = new List<LogEvent>();
            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }

        [Fact]
        public void LoggerSinksFollowTheSettings()
        {
            var window = new ListSink();
            var file = new ListSink();
            // This counts calls of the extra configuration callback: once at Init and once when
            // OnOptionsChanged rebuilds the logger, hence 2.
            var extraCalls = 0;
            s.IsLoggingToOutputWindow = true;
            s.IsLoggingToFile = false;
            ELogger.Init(ELogger.State.Normal, ELogger.PackagePriority.Exct, "/tmp/solution", new Lazy<ILogEventSink>(() => window), new Lazy<ILogEventSink>(() => file), null,
                c => { extraCalls++; return c.Sink(new ListSink()); }, "Test");

            // The debug message must not reach the window sink, so that sink holds only the
            // information message.
            Log.Debug("debug only");
            Log.Information("to the window");
            Assert.Equal(new[] { "to the window" }, window.Events.ConvertAll(e => e.RenderMessage()));
            Assert.Empty(file.Events);

            s.IsLoggingToOutputWindow = false;
            s.IsLoggingToFile = true;
            // After the rebuild, the window keeps its single earlier event and new messages go to
            // the file sink.
            ELogger.OnOptionsChanged();
            Log.Information("to the file");
            Assert.Single(window.Events);
            Assert.Contains(file.Events, e => e.RenderMessage() == "to the file");
            Assert.Equal(2, extraCalls);

            // A tag added again under the same name replaces the value, leaving one IDE tag.
            ELogger.AddSentryTag("IDE", "17.0");
            ELogger.AddSentryTag("IDE", "17.14");
            Assert.Single(ELogger.GetSentryTags(), t => t.name == "IDE" && t.value == "17.14");
            // Restores the global logger so later tests do not write into these sinks.
            Log.Logger = Logger.None;
        }
    }
}
