using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    /// <summary>
    /// Escape in an editor cancels the request that is writing into it; the key then does what it
    /// does anyway.
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [ContentType("code")]
    [Name("CodeLens2Gpt cancel request")]
    public class CancelRequestCommandHandler : ICommandHandler<EscapeKeyCommandArgs>
    {
        public string DisplayName => "CodeLens2GPT cancel request";

        public CommandState GetCommandState(EscapeKeyCommandArgs args) => CommandState.Unspecified;

        public bool ExecuteCommand(EscapeKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            CodeLensDetailsControl.OnCancelRequest(args.TextView);
            return false;
        }
    }
}
