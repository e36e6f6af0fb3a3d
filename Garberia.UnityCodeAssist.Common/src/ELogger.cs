using System;
using System.Collections.Generic;
using System.IO;
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Garberia.UnityCodeAssist.Common
{
    /// <summary>
    /// Configures Serilog's Log.Logger for a package with the sinks the settings allow, and keeps
    /// the tags the error tracker sends.
    /// </summary>
    public static class ELogger
    {
        public enum State
        {
            Normal,
            PackageQuality_2,
        }

        public enum PackagePriority
        {
            Exct,
            PackageAware_0,
        }

        static readonly List<(string name, string value)> sentryTags = new List<(string name, string value)>();

        static State state;
        static PackagePriority packagePriority;
        static string projectDirectory;
        static Lazy<ILogEventSink> windowPaneLazySink;
        static Lazy<ILogEventSink> csvFileLazySink;
        static Lazy<ILogEventSink> jsonFileLazySink;
        static Func<LoggerSinkConfiguration, LoggerConfiguration> addExtraSinkFunc;
        static string windowTitle;
        static bool isInitialized;

        public static void Init(State state, PackagePriority packagePriority, string projectDirectory,
            Lazy<ILogEventSink> windowPaneLazySink, Lazy<ILogEventSink> csvFileLazySink, Lazy<ILogEventSink> jsonFileLazySink,
            Func<LoggerSinkConfiguration, LoggerConfiguration> addExtraSinkFunc, string windowTitle)
        {
            ELogger.state = state;
            ELogger.packagePriority = packagePriority;
            ELogger.projectDirectory = projectDirectory;
            ELogger.windowPaneLazySink = windowPaneLazySink;
            ELogger.csvFileLazySink = csvFileLazySink;
            ELogger.jsonFileLazySink = jsonFileLazySink;
            ELogger.addExtraSinkFunc = addExtraSinkFunc;
            ELogger.windowTitle = windowTitle;
            isInitialized = true;

            Configure();
        }

        /// <summary>
        /// Builds the logger again, so changed logging settings apply; does nothing before Init.
        /// </summary>
        public static void OnOptionsChanged()
        {
            if (isInitialized)
                Configure();
        }

        static void Configure()
        {
            var settings = VSSettings.Instance;
            var configuration = new LoggerConfiguration().MinimumLevel.Debug();

            // The output window gets the important messages only, as its option says.
            if (settings.IsLoggingToOutputWindow && windowPaneLazySink != null)
                configuration.WriteTo.Sink(new LazySink(windowPaneLazySink), LogEventLevel.Information);

            if (settings.IsLoggingToFile)
            {
                if (csvFileLazySink != null)
                    configuration.WriteTo.Sink(new LazySink(csvFileLazySink));
                if (jsonFileLazySink != null)
                    configuration.WriteTo.Sink(new LazySink(jsonFileLazySink));
                if (csvFileLazySink == null && jsonFileLazySink == null)
                    configuration.WriteTo.File(GetLogFilePath(), shared: true);
            }

            addExtraSinkFunc?.Invoke(configuration.WriteTo);

            // The previous logger is closed first, so its file is released.
            Log.CloseAndFlush();
            Log.Logger = configuration.CreateLogger();
            Log.Debug("Logger of {Title} configured for {ProjectDirectory} ({State}, {Priority})", windowTitle, projectDirectory, state, packagePriority);
        }

        /// <summary>
        /// The temp file the option "Log to file" names, one per window title.
        /// </summary>
        static string GetLogFilePath()
        {
            return Path.Combine(Path.GetTempPath(), (windowTitle ?? "Garberia") + ".log");
        }

        /// <summary>
        /// A tag added again replaces its value, so tag names stay unique.
        /// </summary>
        public static void AddSentryTag(string name, string value)
        {
            sentryTags.RemoveAll(t => t.name == name);
            sentryTags.Add((name, value));
        }

        public static IEnumerable<(string name, string value)> GetSentryTags()
        {
            return sentryTags.ToArray();
        }

        /// <summary>
        /// Builds the sink on the first event it receives.
        /// </summary>
        sealed class LazySink : ILogEventSink
        {
            readonly Lazy<ILogEventSink> sink;

            public LazySink(Lazy<ILogEventSink> sink)
            {
                this.sink = sink;
            }

            public void Emit(LogEvent logEvent) => sink.Value.Emit(logEvent);
        }
    }
}
