/*
 * Loads in the background once a solution exists and sets the extension up. On the main thread it
 * records itself as Instance, syncs the options into VSSettings, starts error tracking and
 * analytics, and registers the pane commands and the tool window command one after another. It
 * then starts accepting CodeLens pipe connections without waiting on them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Garberia.CodeLens2Gpt.CodeLensVS;
using Garberia.Comment2GPT.VSIX;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace Garberia.CodeLens2Gpt.Vsix
{
    /// <summary>
    /// The class Visual Studio loads: it provides the Edit Prompts tool window and the options
    /// page, registers the commands and opens the panel's side of the CodeLens connection.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideBindingPath]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(EditPromptsWindow))]
    [ProvideOptionPage(typeof(GeneralOptionsPage), "CodeLens2GPT", "General", 0, 0, true)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class VsixPackage : AsyncPackage
    {
        public const string PackageGuidString = "8f0b5c2e-4d7a-4b1f-a3c6-2e9d7f150b34";

        /// <summary>
        /// Null until InitializeAsync has run.
        /// </summary>
        public static VsixPackage Instance { get; private set; }

        /// <summary>
        /// Visual Studio creates the page on first use and keeps it for later calls.
        /// </summary>
        public GeneralOptionsPage GeneralOptions => (GeneralOptionsPage)GetDialogPage(typeof(GeneralOptionsPage));

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // All the later steps run on the main thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            Instance = this;

            ErrorTrackerManager.Initialize();
            // The saved prompts and keys reach VSSettings, where the panel reads them.
            GeneralOptions.Sync();
            AnalyticsManager.Start();

            // Each registration is awaited before the next one starts.
            await CodeLensCommandGoBack.InitializeAsync(this);
            await CodeLensCommandCopyMessage.InitializeAsync(this);
            await CodeLensCommandEditPrompts.InitializeAsync(this);
            await CodeLensCommandEditOptions.InitializeAsync(this);
            await CodeLensCommandTryUCA.InitializeAsync(this);
            await EditPromptsWindowCommand.InitializeAsync(this);

            // The accept loop never ends, so it is not awaited; FileAndForget reports any fault
            // under this name instead of leaving it unobserved.
            CodeLensConnectionHandler.AcceptCodeLensConnectionsAsync().FileAndForget("vs/CodeLens2GPT/AcceptCodeLensConnections");
        }

        protected override void Dispose(bool disposing)
        {
            // Analytics are ended only on a managed dispose.
            if (disposing)
                AnalyticsManager.End(false);
            base.Dispose(disposing);
        }
    }
}
