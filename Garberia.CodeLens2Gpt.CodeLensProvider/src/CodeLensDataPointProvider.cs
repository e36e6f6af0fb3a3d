/*
 * Runs in Visual Studio's CodeLens process and gives each method a lens that reports where that
 * method is. The provider makes a data point for method descriptors and connects it over a named
 * pipe, named from the Visual Studio process id, to a JSON-RPC server in that Visual Studio
 * process. Once connected, each drawing of the lens sends the method's file path, start and
 * length. Opening the details sends them again and waits for the reply before returning the
 * panel's model, which carries the data point id. Visual Studio calls Refresh back over the same
 * connection to make the lens redraw and report its span anew.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Garberia.CodeLens2Gpt.Common;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Serilog;
using StreamJsonRpc;

namespace Garberia.CodeLens2Gpt.CodeLensProvider
{
    /// <summary>
    /// Puts a CodeLens2GPT data point on every method; Visual Studio loads it in its CodeLens
    /// process.
    /// </summary>
    [Export(typeof(IAsyncCodeLensDataPointProvider))]
    [Name(Id)]
    [ContentType("code")]
    [Priority(210)]
    public class CodeLensDataPointProvider : IAsyncCodeLensDataPointProvider
    {
        public const string Id = "CodeLens2Gpt";

        public Task<bool> CanCreateDataPointAsync(CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken token)
        {
            // Any other kind of code element, such as a class or a property, gets no lens from
            // this provider.
            return Task.FromResult(descriptor.Kind == CodeElementKinds.Method);
        }

        public async Task<IAsyncCodeLensDataPoint> CreateDataPointAsync(CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken token)
        {
            var dataPoint = new CodeLensDataPoint(descriptor);
            try
            {
                // The host puts Visual Studio's process id in the context properties; if it is
                // absent or not a number, the exception lands in the catch below.
                var processId = Convert.ToInt32(descriptorContext.Properties[PredefinedCodeLensDescriptorContextPropertyNames.VisualStudioProcessId]);
                // A Visual Studio that does not answer soon leaves the data point without the
                // panel's connection rather than holding CodeLens up.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await dataPoint.ConnectAsync(processId, timeout.Token);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the data point is still returned
                // without a connection: its lens draws, but it never reports a span.
                Log.Error(ex, "Unhandled exception at {Scope}.{Location}", nameof(CodeLensDataPointProvider), nameof(CreateDataPointAsync));
            }
            return dataPoint;
        }
    }

    public class CodeLensDataPoint : IAsyncCodeLensDataPoint
    {
        /// <summary>
        /// Each pane command is sent as CommandSet plus one of these ids, and each id is paired
        /// with its button in GetDetailsAsync.
        /// </summary>
        public const int CommandGoBack = 0x100;
        public const int CommandCopyMessage = 0x1021;
        public const int CommandEditPrompts = 0x1022;
        public const int CommandEditOptions = 0x1023;
        public const int CommandTryUCA = 0x1024;
        public static readonly Guid CommandSet = new Guid("ef179d55-a06e-40b0-acd9-f2b2abf3cbde");

        /// <summary>
        /// Stays null until ConnectAsync has connected the pipe; both Get methods check it and skip
        /// reporting while it is null.
        /// </summary>
        JsonRpc rpc;

        /// <summary>
        /// A new value for every data point, and the key under which Visual Studio stores this
        /// method's span.
        /// </summary>
        public Guid DataPointId { get; } = Guid.NewGuid();
        public CodeLensDescriptor Descriptor { get; }
        public event AsyncEventHandler InvalidatedAsync;

        public CodeLensDataPoint(CodeLensDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public async Task ConnectAsync(int visualStudioProcessId, CancellationToken token)
        {
            // "." is this machine; the pipe name ends with Visual Studio's process id, so each
            // Visual Studio instance has its own pipe.
            var stream = new NamedPipeClientStream(".", CodeLensConnection.GetPipeName(visualStudioProcessId), PipeDirection.InOut, PipeOptions.Asynchronous);
            await stream.ConnectAsync(token);
            // InvalidatedAsync is for Visual Studio's CodeLens host, not a notification on the pipe.
            rpc = new JsonRpc(stream);
            // Exposes this object's public methods, such as Refresh, to calls coming from Visual
            // Studio.
            rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { NotifyClientOfEvents = false });
            rpc.StartListening();
        }

        /// <summary>
        /// Each time the lens is drawn, Visual Studio is told the method's current span.
        /// </summary>
        public async Task<CodeLensDataPointDescriptor> GetDataAsync(CodeLensDescriptorContext descriptorContext, CancellationToken token)
        {
            var span = descriptorContext.ApplicableSpan;
            // ApplicableSpan can be empty, and then nothing is sent; a notification does not wait
            // for Visual Studio to store the span.
            if (rpc != null && span.HasValue)
                await rpc.NotifyAsync(CodeLensConnection.RegisterDataPoint, DataPointId, Descriptor.FilePath, span.Value.Start, span.Value.Length);

            return new CodeLensDataPointDescriptor
            {
                Description = "CodeLens2GPT",
                TooltipText = "Send this method to AI with a prompt",
            };
        }

        /// <summary>
        /// The span is told again, and its reply awaited, so the panel these details open finds it.
        /// </summary>
        public async Task<CodeLensDetailsDescriptor> GetDetailsAsync(CodeLensDescriptorContext descriptorContext, CancellationToken token)
        {
            var span = descriptorContext.ApplicableSpan;
            // Unlike GetDataAsync, this awaits a call whose reply comes once Visual Studio has run
            // RegisterDataPoint, and the token can cancel the wait.
            if (rpc != null && span.HasValue)
                await rpc.InvokeWithCancellationAsync(CodeLensConnection.RegisterDataPoint, new object[] { DataPointId, Descriptor.FilePath, span.Value.Start, span.Value.Length }, token);

            // Headers and Entries stay empty; the panel is drawn from CustomData, which
            // CodeLensDetailsViewElementFactory turns into the panel control.
            var details = new CodeLensDetailsDescriptor
            {
                Headers = new List<CodeLensDetailHeaderDescriptor>(),
                Entries = new List<CodeLensDetailEntryDescriptor>(),
                CustomData = new List<object> { new CodeLensDetails { DataPointId = DataPointId } },
                PaneNavigationCommands = new List<CodeLensDetailPaneCommand>
                {
                    PaneCommand("Go Back", CommandGoBack),
                    PaneCommand("Copy Message", CommandCopyMessage),
                    PaneCommand("Edit Prompts", CommandEditPrompts),
                    PaneCommand("Edit Options", CommandEditOptions),
                    PaneCommand("Try UCA", CommandTryUCA),
                },
            };
            return details;
        }

        /// <summary>
        /// The commands read the data point id back from their argument, as text.
        /// </summary>
        CodeLensDetailPaneCommand PaneCommand(string displayName, int commandId) => new CodeLensDetailPaneCommand
        {
            CommandDisplayName = displayName,
            CommandId = new CodeLensDetailEntryCommand { CommandSet = CommandSet, CommandId = commandId, CommandName = displayName },
            CommandArgs = new object[] { DataPointId.ToString() },
        };

        /// <summary>
        /// Called by Visual Studio over the connection.
        /// </summary>
        public Task Refresh()
        {
            // With no handler attached, the call completes at once.
            return InvalidatedAsync?.InvokeAsync(this, EventArgs.Empty) ?? Task.CompletedTask;
        }
    }
}
