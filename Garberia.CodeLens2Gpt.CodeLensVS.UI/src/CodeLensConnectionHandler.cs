using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Garberia.CodeLens2Gpt.CodeLensVS.UI;
using Garberia.CodeLens2Gpt.CodeLensVS.UI.Model;
using Garberia.CodeLens2Gpt.Common;
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;
using StreamJsonRpc;

namespace Garberia.CodeLens2Gpt.CodeLensVS
{
    /// <summary>
    /// Visual Studio's side of the connection to the CodeLens data points: one instance per
    /// connected data point, which tells its method's span; Refresh goes the other way.
    /// </summary>
    public class CodeLensConnectionHandler
    {
        static readonly ConcurrentDictionary<Guid, (string filePath, int textStart, int textLength)> spans = new ConcurrentDictionary<Guid, (string, int, int)>();
        static readonly ConcurrentDictionary<Guid, JsonRpc> connections = new ConcurrentDictionary<Guid, JsonRpc>();

        readonly List<Guid> dataPointIds = new List<Guid>();
        JsonRpc rpc;

        /// <summary>
        /// Runs for the life of Visual Studio, taking each data point's connection.
        /// </summary>
        public static async Task AcceptCodeLensConnectionsAsync()
        {
            var pipeName = CodeLensConnection.GetPipeName(Process.GetCurrentProcess().Id);
            while (true)
            {
                var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await stream.WaitForConnectionAsync();

                var handler = new CodeLensConnectionHandler();
                // Set before listening starts, so the first RegisterDataPoint keeps the connection.
                handler.rpc = new JsonRpc(stream, stream, handler);
                handler.rpc.Disconnected += (sender, e) => handler.OnDisconnected();
                handler.rpc.StartListening();
            }
        }

        void OnDisconnected()
        {
            foreach (var id in dataPointIds)
            {
                spans.TryRemove(id, out _);
                connections.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Called by a data point, over the connection, each time its lens is drawn.
        /// </summary>
        public void RegisterDataPoint(Guid dataPointId, string filePath, int textStart, int textLength)
        {
            spans[dataPointId] = (filePath, textStart, textLength);
            if (rpc != null)
                connections[dataPointId] = rpc;
            if (!dataPointIds.Contains(dataPointId))
                dataPointIds.Add(dataPointId);
        }

        /// <summary>
        /// The saved prompts, each as an instruction on the data point's method.
        /// </summary>
        public static DetailsData GetDetailsData(Guid dataPointId)
        {
            spans.TryGetValue(dataPointId, out var span);
            var instructions = new PromptData().GetRows()
                .Where(row => Enum.TryParse(row.Col2, out InstructionData.InstructionKind _))
                .Select(row =>
                {
                    var kind = (InstructionData.InstructionKind)Enum.Parse(typeof(InstructionData.InstructionKind), row.Col2);
                    return (InstructionData?)new InstructionData
                    {
                        Label = row.Col1,
                        Kind = kind,
                        Prompt = row.Col3,
                        FilePath = span.filePath,
                        TextStart = span.textStart,
                        TextLength = span.textLength,
                        ImagePath = $"src/Resources/{kind}.png",
                    };
                })
                .ToList();

            return new DetailsData
            {
                MethodInstructions = instructions,
                FilePath = span.filePath,
                ProgressText = "Waiting for the answer...",
                ProgressTextVisibility = VSSettings.Instance.IsDisplayingProgressIcon,
            };
        }

        /// <summary>
        /// Asks every connected data point to redraw, so each tells its new span.
        /// </summary>
        public static async Task RefreshAllCodeLensDataPointsAsync()
        {
            foreach (var connection in connections.Values.Distinct().ToList())
            {
                try
                {
                    await connection.NotifyAsync(CodeLensConnection.Refresh);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Refresh failed at {Location}", nameof(RefreshAllCodeLensDataPointsAsync));
                }
            }
        }
    }
}
