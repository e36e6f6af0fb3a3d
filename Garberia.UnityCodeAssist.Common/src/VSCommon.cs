/*
 * Gives Visual Studio facts for the log, a Serilog sink that writes to an output window pane, and
 * events around AI code generation. VSCommonTools reads the solution directory and release version
 * from shell services, and LogHeader puts both into one Information message, so it must run on the
 * UI thread. VSOutputWindowSink makes its pane on the first Emit by switching to the main thread,
 * then writes each event with its time and level. VSCommonEvents forwards Begin and End calls to
 * whatever handlers are attached.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Garberia.UnityCodeAssist.CommonVS
{
    /// <summary>
    /// Facts about the running Visual Studio and its solution.
    /// </summary>
    public class VSCommonTools
    {
        /// <summary>
        /// One shared instance made on first use; it holds no state, so every property read asks
        /// the services anew.
        /// </summary>
        public static VSCommonTools Instance => _instance.Value;
        private static readonly Lazy<VSCommonTools> _instance = new Lazy<VSCommonTools>(() => new VSCommonTools());

        /// <summary>
        /// Null when no solution is open.
        /// </summary>
        public string SolutionDirectory
        {
            get
            {
                // Throws when called off the UI thread; LogHeader reads this property too, so the
                // same rule holds for it.
                ThreadHelper.ThrowIfNotOnUIThread();
                if (!(Package.GetGlobalService(typeof(SVsSolution)) is IVsSolution solution))
                    return null;
                // The first output is the directory; the solution file and options file outputs
                // are discarded.
                solution.GetSolutionInfo(out string directory, out _, out _);
                return directory;
            }
        }

        public string VsVersion
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                // A return of 0 is S_OK; any other code, or a value that is not a string, gives
                // null.
                if (Package.GetGlobalService(typeof(SVsShell)) is IVsShell shell
                    && shell.GetProperty((int)__VSSPROPID5.VSSPROPID_ReleaseVersion, out object version) == 0)
                    return version as string;
                return null;
            }
        }

        public void LogHeader(string title, string version)
        {
            // Trailing separators are trimmed first, because Path.GetFileName of "C:\Work\Game\"
            // gives an empty string while "C:\Work\Game" gives "Game"; with no solution the name
            // is null.
            Log.Information("{Title} {Version} started on Visual Studio {VsVersion}, solution {Solution}",
                title, version, VsVersion, Path.GetFileName(SolutionDirectory?.TrimEnd('\\', '/')));
        }
    }

    /// <summary>
    /// Writes log events to a Visual Studio output window pane with the given title, made on the
    /// first event.
    /// </summary>
    public class VSOutputWindowSink : ILogEventSink
    {
        readonly IFormatProvider formatProvider;
        readonly string outputWindowTitle;
        /// <summary>
        /// A new GUID per sink, so two sinks with the same title get separate panes.
        /// </summary>
        readonly Guid paneGuid = Guid.NewGuid();
        IVsOutputWindowPane pane;

        public VSOutputWindowSink(IFormatProvider formatProvider, string outputWindowTitle)
        {
            this.formatProvider = formatProvider;
            this.outputWindowTitle = outputWindowTitle;
        }

        public void Emit(LogEvent logEvent)
        {
            // Once the pane exists later events skip this; if the output window service is
            // missing, pane stays null, the event is dropped, and the next Emit tries again.
            if (pane == null)
            {
                // Run blocks the calling thread until the main-thread work ends, so Emit can be
                // called from any thread.
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (!(Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow))
                        return;
                    var guid = paneGuid;
                    // The two 1 arguments make the pane visible at once and clear it when the
                    // solution closes.
                    outputWindow.CreatePane(ref guid, outputWindowTitle, 1, 1);
                    outputWindow.GetPane(ref guid, out pane);
                });
            }

            // Gives, for example, "[14:05:09 Information] text"; an exception follows on its own
            // line.
            var text = $"[{logEvent.Timestamp:HH:mm:ss} {logEvent.Level}] {logEvent.RenderMessage(formatProvider)}";
            if (logEvent.Exception != null)
                text += Environment.NewLine + logEvent.Exception;
            // No switch to the main thread is needed for writing, unlike the pane creation above.
            pane?.OutputStringThreadSafe(text + Environment.NewLine);
        }
    }

    /// <summary>
    /// Raised around code that an AI request writes into the source.
    /// </summary>
    public static class VSCommonEvents
    {
        public static event Action OnCodeGenerationBegin;
        public static event Action OnCodeGenerationEnd;

        public static void CodeGenerationBegin() => OnCodeGenerationBegin?.Invoke();

        public static void CodeGenerationEnd() => OnCodeGenerationEnd?.Invoke();
    }
}
