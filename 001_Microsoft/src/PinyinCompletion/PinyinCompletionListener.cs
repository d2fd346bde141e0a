/*
 * Attaches one completion command filter to each editable C/C++ text view once the application is
 * idle, keeping that filter in the view's property bag.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;

namespace PinyinCompletion
{
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("C/C++")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    [Name("中文拼音补全助手")]
    internal sealed class PinyinCompletionListener : IVsTextViewCreationListener
    {
        /// <summary>
        /// Supplied by MEF and used to turn the legacy view adapter into its WPF text view.
        /// </summary>
        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

        [Import]
        internal ICompletionBroker CompletionBroker { get; set; }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            // Attaching is queued on the current dispatcher at idle priority instead of running
            // inside this callback.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { this.AttachToView(textViewAdapter); }));
        }

        private void AttachToView(IVsTextView textViewAdapter)
        {
            // Any exception while looking up the view or building the filter is swallowed, leaving
            // that view without completion.
            try
            {
                IWpfTextView textView = EditorAdaptersFactoryService.GetWpfTextView(textViewAdapter);
                if (textView == null)
                    return;
                // Keying the property by the filter type keeps at most one filter per view, so
                // repeated calls return early.
                if (textView.Properties.ContainsProperty(typeof(CompletionCommandFilter)))
                    return;
                CompletionCommandFilter commandFilter = new CompletionCommandFilter(textViewAdapter, textView, CompletionBroker);
                textView.Properties.AddProperty(typeof(CompletionCommandFilter), commandFilter);
            }
            catch (Exception) { /*Ignore exception*/ }
        }
    }
}
