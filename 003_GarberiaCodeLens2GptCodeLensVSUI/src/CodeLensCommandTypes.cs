namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    /// <summary>
    /// The commands of the CodeLens details pane.
    /// </summary>
    public enum CodeLensCommandTypes
    {
        GoBack,
        CopyMessageToClipboard,
        EditPrompts,
        EditOptions,
        TryUnityCodeAssist,
    }
}
