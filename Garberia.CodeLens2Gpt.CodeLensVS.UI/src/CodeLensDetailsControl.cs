/*
 * Keeps a static registry from data point id to a weakly referenced details panel, so command
 * handlers can find the open panel.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    public partial class CodeLensDetailsControl
    {
        private static readonly Dictionary<Guid, WeakReference<CodeLensDetailsControl>> _panelsByDataPoint = new Dictionary<Guid, WeakReference<CodeLensDetailsControl>>();
    }
}
