using System;

namespace Garberia.CodeLens2Gpt.Common
{
    /// <summary>
    /// What a CodeLens data point hands to the details panel; it crosses from the CodeLens process
    /// to Visual Studio as JSON.
    /// </summary>
    public class CodeLensDetails
    {
        public Guid DataPointId { get; set; }
    }

    /// <summary>
    /// The pipe between the data points and Visual Studio: a data point tells its method's span
    /// with RegisterDataPoint, Visual Studio asks it to redraw with Refresh.
    /// </summary>
    public static class CodeLensConnection
    {
        public const string RegisterDataPoint = "RegisterDataPoint";
        public const string Refresh = "Refresh";

        public static string GetPipeName(int visualStudioProcessId) => "CodeLens2Gpt-" + visualStudioProcessId;
    }
}
