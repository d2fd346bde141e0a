/*
 * Supplies Visual Studio with a completion source for C/C++ text buffers, keeping one
 * PinyinCompletionSource per buffer in its property bag.
 */
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;

namespace PinyinCompletion
{
    #region Provider definition

    /// <summary>
    /// This class causes a CompletionSource to be created when the text view is created.
    /// </summary>
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("C/C++")]
    [Name("中文拼音补全源")]
    internal sealed class PinyinCompletionSourceProvider : ICompletionSourceProvider
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            // The property bag is keyed by the result type, so later requests for the same buffer
            // get back the stored instance.
            return textBuffer.Properties.GetOrCreateSingletonProperty(delegate
            {
                // Runs only on the first request for this buffer.
                return new PinyinCompletionSource(textBuffer);
            });
        }
    }

    #endregion //Provider definition
}
