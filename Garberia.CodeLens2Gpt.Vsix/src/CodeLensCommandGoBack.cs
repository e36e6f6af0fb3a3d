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
    internal sealed class CodeLensCommandGoBack
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x100;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeLensCommandGoBack"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private CodeLensCommandGoBack(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails before registration, so Execute can use it freely.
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
        public static CodeLensCommandGoBack Instance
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

                // If the service is missing or of another type, Instance stays null and the
                // command is not registered.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new CodeLensCommandGoBack(package, commandService);
            }
            catch (Exception ex)
            {
                // Failures, including cancellation through DisposalToken, are logged and
                // swallowed.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandGoBack), nameof(InitializeAsync));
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

                // Logging and analytics happen before argument checks, so rejected calls are
                // counted too.
                Serilog.Log.Information("Command {Command} is chosen", CodeLensCommandTypes.GoBack.ToString());
                Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt.AddDesignEvent("Command:" + nameof(CodeLensCommandGoBack));

                var oleEvent = e as OleMenuCmdEventArgs;
                // Guards the cast above; non-OleMenuCmdEventArgs args throw here rather than on
                // the null dereference below.
                if (e is not OleMenuCmdEventArgs)
                    throw new InvalidCastException();
                // A missing or non-string argument is rejected with this command's name in the
                // message.
                var argStr = oleEvent.InValue as string ?? throw new InvalidOperationException(nameof(CodeLensCommandGoBack) + " requires an argument.");

                // The argument must parse as a Guid, which selects the details control that goes
                // back.
                if (!Guid.TryParse(argStr, out var dataPointId))
                    throw new InvalidOperationException(nameof(CodeLensCommandGoBack) + " requires an argument of type Guid.");

                CodeLensDetailsControl.OnCommandExecute(dataPointId, CodeLensCommandTypes.GoBack);
            }
            catch (Exception ex)
            {
                // Any exception, including from OnCommandExecute, is logged and not passed to the
                // shell.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandGoBack), nameof(Execute));
            }
        }
    }
}
