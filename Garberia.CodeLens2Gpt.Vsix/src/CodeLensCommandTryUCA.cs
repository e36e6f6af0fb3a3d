using Garberia.CodeLens2Gpt.CodeLensVS;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Threading.Tasks;

namespace Garberia.CodeLens2Gpt.Vsix
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class CodeLensCommandTryUCA
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x1024;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeLensCommandTryUCA"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private CodeLensCommandTryUCA(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails before registration; Execute passes it to ShowMessageBox as the
            // service provider.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // CommandId must match the command table entry in the shared CommandSet.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            var cmd = new OleMenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(cmd);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static CodeLensCommandTryUCA Instance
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

                // A missing or differently typed service leaves Instance null and the command
                // unregistered, with nothing logged.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new CodeLensCommandTryUCA(package, commandService);
            }
            catch (Exception ex)
            {
                // Failures, including cancellation through DisposalToken, are logged and
                // swallowed.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandTryUCA), nameof(InitializeAsync));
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
                // ShowMessageBox is a UI call, so execution off the UI thread is refused.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

                // This command takes no argument; every invocation logs, counts, and shows the
                // box.
                Serilog.Log.Information("Command {Command} is chosen", CodeLensCommandTypes.TryUnityCodeAssist.ToString());
                Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt.AddDesignEvent("Command:" + nameof(CodeLensCommandTryUCA));

                // CurrentCulture formats the text for the user's locale; the result names this
                // type's full name.
                string message = string.Format(CultureInfo.CurrentCulture, "Inside {0}.MenuItemCallback()", this.GetType().FullName);
                string title = "CodeLensCommandTryUCA";

                // Show a message box to prove we were here
                VsShellUtilities.ShowMessageBox(
                    this.package,
                    message,
                    title,
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                // Exceptions, including from the message box, are logged and swallowed.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandTryUCA), nameof(Execute));
            }
        }
    }
}
