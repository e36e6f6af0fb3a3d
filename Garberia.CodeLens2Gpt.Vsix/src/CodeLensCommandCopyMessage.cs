using Garberia.CodeLens2Gpt.CodeLensVS;
using Garberia.CodeLens2Gpt.CodeLensVS.UI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace Garberia.CodeLens2Gpt.Vsix
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class CodeLensCommandCopyMessage
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x1021;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeLensCommandCopyMessage"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private CodeLensCommandCopyMessage(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails here, before any command is registered, so Execute never runs
            // without a package.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // The pair of CommandSet and CommandId must match an entry in the command table;
            // otherwise the command is added but no menu item reaches it.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            // OleMenuCommand is used rather than MenuCommand so that Execute receives
            // OleMenuCmdEventArgs carrying the caller's argument.
            var cmd = new OleMenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(cmd);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static CodeLensCommandCopyMessage Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IAsyncServiceProvider ServiceProvider
        {
            get
            {
                return this.package;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            try
            {
                // Switch to the main thread - the call to AddCommand in the constructor requires
                // the UI thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

                // If the service is missing or is not an OleMenuCommandService, Instance stays
                // null and the command is never registered, with nothing logged.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new CodeLensCommandCopyMessage(package, commandService);
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation through DisposalToken, is logged and
                // swallowed so package loading continues.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandCopyMessage), nameof(InitializeAsync));
            }
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void Execute(object sender, EventArgs e)
        {
            try
            {
                // Parse arguments
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

                // Logging and the analytics event happen before the argument is checked, so
                // invalid invocations are still counted.
                Serilog.Log.Information("Command {Command} is chosen", CodeLensCommandTypes.CopyMessageToClipboard.ToString());
                Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt.AddDesignEvent("Command:" + nameof(CodeLensCommandCopyMessage));

                var oleEvent = e as OleMenuCmdEventArgs;
                // The check repeats the cast above; a null or foreign args object throws here
                // instead of a null reference on the next line.
                if (e is not OleMenuCmdEventArgs)
                    throw new InvalidCastException();
                // The argument must be a string; a missing or non-string InValue is rejected with
                // a message naming this command.
                var argStr = oleEvent.InValue as string ?? throw new InvalidOperationException(nameof(CodeLensCommandCopyMessage) + " requires an argument.");

                // Only a text that parses as a Guid is accepted; it identifies which details
                // control handles the copy.
                if (!Guid.TryParse(argStr, out var dataPointId))
                    throw new InvalidOperationException(nameof(CodeLensCommandCopyMessage) + " requires an argument of type Guid.");

                CodeLensDetailsControl.OnCommandExecute(dataPointId, CodeLensCommandTypes.CopyMessageToClipboard);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a bad argument never reaches the shell as
                // an unhandled error.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandCopyMessage), nameof(Execute));
            }
        }
    }
}
