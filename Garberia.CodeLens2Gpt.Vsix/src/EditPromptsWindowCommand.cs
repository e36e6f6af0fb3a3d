using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace Garberia.CodeLens2Gpt.Vsix
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class EditPromptsWindowCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x1025;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditPromptsWindowCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private EditPromptsWindowCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails before registration; the async lambda in Execute uses it
            // unchecked.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // CommandId must match the command table entry in the shared CommandSet.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            // A plain MenuCommand is enough here because Execute reads no argument from the event.
            var menuItem = new MenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static EditPromptsWindowCommand Instance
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

                // If no OleMenuCommandService is found, Instance stays null and the menu item has
                // no handler.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new EditPromptsWindowCommand(package, commandService);
            }
            catch (Exception ex)
            {
                // Failures, including cancellation through DisposalToken, are logged and
                // swallowed.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(EditPromptsWindowCommand), nameof(InitializeAsync));
            }
        }

        /// <summary>
        /// Shows the tool window when the menu item is clicked.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        private void Execute(object sender, EventArgs e)
        {
            // This catch only covers starting RunAsync; RunAsync is not awaited, so an exception
            // inside the lambda, such as the one below, is logged by the lambda's own catch.
            try
            {
                package.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        // Get the instance number 0 of this tool window.
                        // This window is single instance so this instance is actually the only one.
                        // The last flag is set to true so that if the tool window does not exists it will be created.
                        ToolWindowPane window = await package.ShowToolWindowAsync(typeof(EditPromptsWindow), 0, true, package.DisposalToken);
                        // A null pane and a pane without a frame are both treated as failure to create
                        // the window.
                        if (window?.Frame == null)
                            throw new NotSupportedException("Cannot create tool window");
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(EditPromptsWindowCommand), nameof(Execute));
                    }
                });
            }
            catch (Exception ex)
            {
                // Only synchronous failures from scheduling the task reach this log.
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(EditPromptsWindowCommand), nameof(Execute));
            }
        }
    }
}
