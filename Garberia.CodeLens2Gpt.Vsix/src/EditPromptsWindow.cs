using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Garberia.CodeLens2Gpt.Vsix
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("1b56aa6a-84bb-4765-bdcd-3abcaaa5bbb2")]
    public class EditPromptsWindow : ToolWindowPane
    {
        /// <summary>
        /// A null service provider is passed to the base; the pane is created through the package's
        /// ShowToolWindowAsync.
        /// </summary>
        public EditPromptsWindow() : base(null)
        {
            // The caption is the title shown on the tool window frame.
            this.Caption = "Edit Prompts";

            // This is the user control hosted by the tool window; it is exposed to the base class 
            // using the Content property. Note that, even if this class implements IDispose, we are
            // not calling Dispose on this object. This is because ToolWindowPane calls Dispose on 
            // the object returned by the Content property.
            this.Content = new EditPromptsWindowControl();
        }
    }
}
