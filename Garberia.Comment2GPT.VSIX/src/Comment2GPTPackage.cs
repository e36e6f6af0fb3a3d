using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace Garberia.Comment2GPT.VSIX
{
    /// <summary>
    /// The class Visual Studio loads: it provides the options page and, once loaded, starts error
    /// tracking, copies the page into VSSettings and starts analytics.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideOptionPage(typeof(GeneralOptionsPage), "Comment2GPT", "General", 0, 0, true)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class Comment2GPTPackage : AsyncPackage
    {
        public const string PackageGuidString = "3c1f2d9e-6b4a-4f7e-9a55-0d8e2b7c41a6";

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Sync ends with ELogger.OnOptionsChanged, so the logger that Initialize set up takes
            // the page's logging options.
            ErrorTrackerManager.Initialize();
            ((GeneralOptionsPage)GetDialogPage(typeof(GeneralOptionsPage))).Sync();
            AnalyticsManager.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AnalyticsManager.End(false);
            base.Dispose(disposing);
        }
    }
}
