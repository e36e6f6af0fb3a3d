/*
 * Builds the CodeLens details panel: when the editor asks for a WPF element for a CodeLensDetails
 * model, it returns a CodeLensDetailsControl for that text view.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Garberia.CodeLens2Gpt.Common;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    /// <summary>
    /// Turns the CodeLensDetails a data point hands over into the details panel.
    /// </summary>
    [Export(typeof(IViewElementFactory))]
    [Name("CodeLens2Gpt details view element factory")]
    [TypeConversion(from: typeof(CodeLensDetails), to: typeof(FrameworkElement))]
    [Order]
    public class CodeLensDetailsViewElementFactory : IViewElementFactory
    {
        public TView CreateViewElement<TView>(ITextView textView, object model) where TView : class
        {
            // A request for any other view type, or with any other model, yields null.
            if (typeof(FrameworkElement) != typeof(TView) || !(model is CodeLensDetails details))
                return null;

            return new CodeLensDetailsControl(textView, details) as TView;
        }
    }
}
