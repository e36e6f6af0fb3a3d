using System.Collections.Generic;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI.Model
{
    /// <summary>
    /// What the details panel binds to; free of WPF types.
    /// </summary>
    public class DetailsData
    {
        public List<InstructionData?> MethodInstructions { get; set; }
        public string FilePath { get; set; }
        public string ProgressText { get; set; }
        public bool ProgressTextVisibility { get; set; }
    }

    /// <summary>
    /// One saved prompt, applied to one method: the span it is sent with.
    /// </summary>
    public struct InstructionData
    {
        public enum InstructionKind
        {
            Tell,
            Edit,
        }

        public string Label { get; set; }
        public InstructionKind Kind { get; set; }
        public string Prompt { get; set; }
        public string FilePath { get; set; }
        public int TextStart { get; set; }
        public int TextLength { get; set; }
        public string ImagePath { get; set; }
    }
}
