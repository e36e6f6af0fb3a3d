using Garberia.CodeLens2Gpt.CodeLensVS;
using Garberia.Comment2GPT.VSIX;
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
    internal sealed class CodeLensCommandEditOptions
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x1023;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeLensCommandEditOptions"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private CodeLensCommandEditOptions(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails here before registration, so Execute can rely on package being
            // set.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // CommandId must match the command table entry in the shared CommandSet, or no menu
            // item reaches this handler.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            var cmd = new OleMenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(cmd);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static CodeLensCommandEditOptions Instance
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
                // unregistered, without a log entry.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new CodeLensCommandEditOptions(package, commandService);
            }
            catch (Exception ex)
            {
                // Failures, including cancellation through DisposalToken, are logged and swallowed
                // so the package keeps loading.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandEditOptions), nameof(InitializeAsync));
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
                // ShowOptionPage below is a UI call, so execution off the UI thread is refused
                // first.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

                // Unlike the argument-taking commands, this one reads no argument from the event,
                // so any invocation opens the page.
                Serilog.Log.Information("Command {Command} is chosen", CodeLensCommandTypes.EditOptions.ToString());
                Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt.AddDesignEvent("Command:" + nameof(CodeLensCommandEditOptions));

                // The page shown is selected by type; GeneralOptionsPage must be registered with
                // the package for the page to appear.
                package.ShowOptionPage(typeof(GeneralOptionsPage));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed rather than passed back to the shell.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandEditOptions), nameof(Execute));
            }
        }
    }
}
