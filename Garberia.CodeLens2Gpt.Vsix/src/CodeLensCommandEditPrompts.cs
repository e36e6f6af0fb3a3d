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
    internal sealed class CodeLensCommandEditPrompts
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x1022;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="CodeLensCommandEditPrompts"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private CodeLensCommandEditPrompts(AsyncPackage package, OleMenuCommandService commandService)
        {
            // A null package fails before registration; Execute and
            // ExecuteDisplayEditPromptsWindow both use it unchecked.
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
        public static CodeLensCommandEditPrompts Instance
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

                // If no OleMenuCommandService is found, Instance stays null and the command is
                // silently not registered.
                OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
                if (commandService != null)
                    Instance = new CodeLensCommandEditPrompts(package, commandService);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandEditPrompts), nameof(InitializeAsync));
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
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

                Serilog.Log.Information("Command {Command} is chosen", CodeLensCommandTypes.EditPrompts.ToString());
                Garberia.UnityCodeAssist.ProjectData.AnalyticsCodeLens2Gpt.AddDesignEvent("Command:" + nameof(CodeLensCommandEditPrompts));

                // The argument is checked the same way as in the other commands even though the
                // parsed Guid is then unused; a missing or non-Guid argument still aborts before
                // the window opens.
                var oleEvent = e as OleMenuCmdEventArgs;
                if (e is not OleMenuCmdEventArgs)
                    throw new InvalidCastException();
                var argStr = oleEvent.InValue as string ?? throw new InvalidOperationException(nameof(CodeLensCommandEditPrompts) + " requires an argument.");

                if (!Guid.TryParse(argStr, out var dataPointId))
                    throw new InvalidOperationException(nameof(CodeLensCommandEditPrompts) + " requires an argument of type Guid.");

                // The call returns right away; the window is shown asynchronously and its own
                // failures are logged inside.
                ExecuteDisplayEditPromptsWindow(package);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensCommandEditPrompts), nameof(Execute));
            }
        }

        /// <summary>
        /// Shows the prompt editing tool window and refreshes its control; being static and taking
        /// the package, it can be called from outside this command.
        /// </summary>
        internal static void ExecuteDisplayEditPromptsWindow(AsyncPackage package)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                // RunAsync is not awaited, so errors would otherwise be lost in the returned task;
                // this catch logs them.
                try
                {
                    // Get the instance number 0 of this tool window.
                    // This window is single instance so this instance is actually the only one.
                    // The last flag is set to true so that if the tool window does not exists it will be created.
                    ToolWindowPane window = await package.ShowToolWindowAsync(typeof(EditPromptsWindow), 0, true, package.DisposalToken);
                    // A missing pane or frame means the window could not be created; it is logged
                    // and nothing is refreshed.
                    if (window is null || window.Frame is null)
                    {
                        Serilog.Log.Error("Cannot create edit prompts window");
                        return;
                    }
                    else
                    {
                        // UpdateContentData runs only when the pane and its Content have the
                        // expected types; other types are skipped silently.
                        if (window is EditPromptsWindow editPromptsWindow)
                        {
                            if (editPromptsWindow.Content is EditPromptsWindowControl editPromptsWindowControl)
                            {
                                editPromptsWindowControl.UpdateContentData();
                            }
                        }
                        // Log info
                        AnalyticsManager.OnGuiEvent("EditPromptsWindow_Display");
                        // The GUI event is recorded only when a frame exists, whatever the pane
                        // type.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the other handlers, this message carries only the location and no
                    // scope.
                    Serilog.Log.Error(ex, "Unhandled exception at {Location}", nameof(ExecuteDisplayEditPromptsWindow));
                }
            });
        }

        
    }
}
