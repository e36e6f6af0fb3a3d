/*
 * Checks the VSIX analytics and error-tracking managers and its enum converter against the
 * GameAnalytics and Sentry types. The analytics state is static and shared between tests, and
 * xUnit runs the constructor before each test. So the constructor first turns both settings on,
 * ends both analytics managers and clears the sent and queued design events. The analytics tests
 * rely on this call order: Start opens a session, design events are queued, and End must pass them
 * on as counts before the session closes.
 */
using System;
using System.Collections.Generic;
using Garberia.Comment2GPT.GptCore;
using Garberia.UnityCodeAssist.ProjectData;
using GameAnalyticsSDK.Net;
using Sentry;
using Xunit;
using Analytics = Garberia.CodeLens2Gpt.Vsix.AnalyticsManager;
using ErrorTracker = Garberia.CodeLens2Gpt.Vsix.ErrorTrackerManager;

namespace Garberia.Tests
{
    public class CodeLens2GptVsixTests
    {
        public CodeLens2GptVsixTests()
        {
            VSSettings.Instance.IsAnalyticEnabled = true;
            VSSettings.Instance.IsErrorTrackingEnabled = true;
            Garberia.Comment2GPT.VSIX.AnalyticsManager.End(false);
            Analytics.End(false);
            GameAnalytics.DesignEvents.Clear();
            AnalyticsCodeLens2Gpt._designEvents.Clear();
        }

        [Fact]
        public void AnalyticsFlushesDesignEventCountsOnEnd()
        {
            Analytics.Start();
            AnalyticsCodeLens2Gpt.AddDesignEvent("Command:CodeLensCommandGoBack");
            AnalyticsCodeLens2Gpt.AddDesignEvent("Command:CodeLensCommandGoBack");
            AnalyticsCodeLens2Gpt.AddDesignEvent("Display");

            Analytics.End();

            // Repeated events are merged: the two GoBack events arrive as one entry with the value
            // 2, and Display arrives with 1, in the order they were first queued.
            Assert.Equal(new List<(string, double?)> { ("Command:CodeLensCommandGoBack", 2), ("Display", 1) }, GameAnalytics.DesignEvents);
            Assert.Equal("1.1.1", GameAnalytics.Build);
            Assert.False(GameAnalytics.IsSessionActive);
        }

        [Fact]
        public void AnalyticsDoesNothingWhenOff()
        {
            VSSettings.Instance.IsAnalyticEnabled = false;
            Analytics.Start();
            Assert.False(GameAnalytics.IsSessionActive);

            VSSettings.Instance.IsAnalyticEnabled = true;
            Analytics.Start();
            AnalyticsCodeLens2Gpt.AddDesignEvent("Display");
            // Analytics is turned off after the event is queued, so End must send nothing, even
            // though the session was started while analytics was on.
            VSSettings.Instance.IsAnalyticEnabled = false;
            Analytics.OnGuiEvent("EditPromptsWindow_Display");
            Analytics.End();
            Assert.Empty(GameAnalytics.DesignEvents);
        }

        [Fact]
        public void ErrorTrackerKeepsOwnEventsAndDropsForeignOnes()
        {
            var ours = new SentryEvent(new InvalidOperationException("failed in CodeLens2Gpt panel"));
            // The two events differ only in their exception message. The one that mentions
            // CodeLens2Gpt comes back as the same instance, and the other comes back as null.
            Assert.Same(ours, ErrorTracker.SentryBeforeSend(ours));
            Assert.Null(ErrorTracker.SentryBeforeSend(new SentryEvent(new InvalidOperationException("failed elsewhere"))));
        }

        [Fact]
        public void EnumConverterMapsLabelsBothWays()
        {
            var converter = new Garberia.CodeLens2Gpt.Vsix.MyEnumConverter(typeof(Platform));
            Assert.Equal(Platform.OpenAI, converter.ConvertFrom("OpenAI (ChatGPT)"));
            Assert.Equal("Azure OpenAI (ChatGPT)", converter.ConvertTo(Platform.AzureOpenAI, typeof(string)));
        }
    }
}
