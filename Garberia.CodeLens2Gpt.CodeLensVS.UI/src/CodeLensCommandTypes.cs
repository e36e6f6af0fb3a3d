namespace Garberia.CodeLens2Gpt.CodeLensVS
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
