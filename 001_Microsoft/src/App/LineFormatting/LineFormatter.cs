/*
 * Reformats a single line of the text view through EnvDTE's SmartFormat when the caret leaves that
 * line, or when a line break is inserted after non-blank text. Caret moves and buffer edits are
 * turned into tracking points and queued on the view's dispatcher, so the format runs after the
 * triggering event finishes and still finds its line if the text shifts meanwhile. During a mouse
 * drag, the line left first and the latest caret point are held in fields and handed over on
 * mouse-up. While FormatLine edits, it sets isFormatting and a view property so the handlers
 * ignore its own changes. It also wraps the edit in one undo transaction, undoes that step when
 * the line text comes out the same, and scrolls the viewport back afterwards.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;

namespace App.LineFormatting
{
    // Auto-format logic:
    // 
    // Schimbare cursor / click dintr-o linie în alta → formatează linia veche.
    // 
    // SELECTION LOSS: Nu stricăm selecția utilizatorului dacă era activă.

    internal sealed class LineFormatter
    {
        /// <summary>
        /// Marker put in the view's property bag while FormatLine edits the buffer, and
        /// OnTextBufferChanged returns while the view holds it; as a unique object instance it
        /// cannot equal any other key.
        /// </summary>
        internal static readonly object FormattingKey = new object();

        private readonly IWpfTextView textView;
        /// <summary>
        /// Used to find the buffer's undo history; when it is null, undo checks report nothing in
        /// progress and FormatLine takes the path without a transaction.
        /// </summary>
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;

        /// <summary>
        /// Set while FormatLine runs; the buffer, caret and mouse-up handlers return early while it
        /// is set, so the format's own edits and caret moves don't start another format.
        /// </summary>
        private bool isFormatting;
        /// <summary>
        /// True from queuing a dispatcher format until that format starts, so a burst of caret
        /// moves queues only one; the queued action clears it before calling FormatLine, so an
        /// exception there cannot leave it set.
        /// </summary>
        private bool formatPending;

        /// <summary>
        /// Start of the line the caret left at the first line change of a mouse drag; it is set
        /// once per drag and cleared on mouse-up or lost capture.
        /// </summary>
        private ITrackingPoint dragStartLineTrack;
        /// <summary>
        /// Caret point after the latest line change in the drag, overwritten on each such move.
        /// </summary>
        private ITrackingPoint dragEndCaretTrack;

        /// <summary>
        /// Subscribes the handlers to the view; the mouse handlers are attached only when the view
        /// has a visual element, and OnViewClosed detaches them again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal LineFormatter(IWpfTextView textView, ITextUndoHistoryRegistry undoHistoryRegistry)
        {
            this.textView = textView;
            this.undoHistoryRegistry = undoHistoryRegistry;

            this.textView.Caret.PositionChanged += OnCaretPositionChanged;
            this.textView.TextBuffer.Changed += OnTextBufferChanged;
            if (this.textView.VisualElement != null)
            {
                this.textView.VisualElement.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
                this.textView.VisualElement.LostMouseCapture += OnLostMouseCapture;
            }
            this.textView.Closed += OnViewClosed;
        }

        /// <summary>
        /// Handles typed line breaks: the first pure insertion whose text contains '\n' queues the
        /// line holding the insertion start, taken from the new snapshot, unless that line is
        /// blank; for example, pressing Enter at the end of "int x=1;" inserts the break at that
        /// line's end, so "int x=1;" itself is formatted, not the new empty line.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            if (!FeatureGating.FeatureGate.IsEnabled())
                return;

            if (isFormatting)
                return;

            // Skips edits made while the formatting marker is on the view, which covers the
            // format's own changes; edits replayed by undo or redo are also left alone below.
            if (textView.Properties.ContainsProperty(FormattingKey))
                return;

            if (IsUndoOrRedoInProgress())
                return;

            try
            {
                ITrackingPoint track = null;
                ITextSnapshot after = e.After;
                foreach (var change in e.Changes)
                {
                    // OldLength <= 0 keeps only insertions that replace nothing, so pasting text
                    // with a break over a selection does not trigger a format.
                    if (change.OldLength <= 0 && !string.IsNullOrEmpty(change.NewText) && change.NewText.IndexOf('\n') >= 0)
                    {
                        int pos = change.NewSpan.Start;
                        if (pos >= 0 && pos <= after.Length)
                        {
                            var line = after.GetLineFromPosition(pos);
                            if (!string.IsNullOrWhiteSpace(line.GetText()))
                            {
                                // With Positive tracking, text inserted exactly at the point ends
                                // up before it, so the point keeps marking this line's start until
                                // the queued format runs.
                                track = after.CreateTrackingPoint(line.Start.Position, PointTrackingMode.Positive);
                                break;
                            }
                        }
                    }
                }

                if (track == null)
                    return;

                // Background priority lets the edit and its caret update finish first; any error
                // in the deferred format is swallowed.
                textView.VisualElement.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        FormatLineAt(track);
                    }
                    catch (Exception) { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps the queued point onto the current snapshot and returns if mapping fails or the line
        /// has become blank; otherwise it formats that line, passing one fresh point as both the
        /// line and the caret argument.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FormatLineAt(ITrackingPoint target)
        {
            if (textView.IsClosed)
                return;
            var currentSnapshot = textView.TextBuffer.CurrentSnapshot;
            SnapshotPoint pos;
            try
            {
                pos = target.GetPoint(currentSnapshot);
            }
            catch
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(pos.GetContainingLine().GetText()))
                return;

            ITrackingPoint oldLineStartTrack = currentSnapshot.CreateTrackingPoint(pos.Position, PointTrackingMode.Positive);
            FormatLine(oldLineStartTrack, oldLineStartTrack);
        }

        /// <summary>
        /// Reports true when the buffer's undo history is in any state other than Idle; a missing
        /// registry, a missing history or any exception gives false, so formatting proceeds.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsUndoOrRedoInProgress()
        {
            try
            {
                var history = undoHistoryRegistry?.GetHistory(textView.TextBuffer);
                return history != null && history.State != TextUndoHistoryState.Idle;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Formats the line the caret left when it moves to another line with no selection and
        /// Shift not held; line numbers come from the event's positions, but the left line is
        /// looked up again in the current snapshot and must still exist and be non-blank.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (!FeatureGating.FeatureGate.IsEnabled())
                return;

            if (isFormatting || formatPending)
                return;

            if (IsUndoOrRedoInProgress())
                return;

            try
            {
                // skip selection drag (mouse-down may set non-empty selection first)
                if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    return;
                if (!textView.Selection.IsEmpty)
                    return;

                SnapshotPoint oldPos = e.OldPosition.BufferPosition;
                SnapshotPoint newPos = e.NewPosition.BufferPosition;

                if (oldPos.Snapshot == null || newPos.Snapshot == null)
                    return;

                if (oldPos.Snapshot.TextBuffer != newPos.Snapshot.TextBuffer)
                    return;

                int oldLineNumber = oldPos.GetContainingLine().LineNumber;
                int newLineNumber = newPos.GetContainingLine().LineNumber;

                if (oldLineNumber == newLineNumber)
                    return;

                ITextSnapshot currentSnap = textView.TextBuffer.CurrentSnapshot;
                // oldPos may belong to an older snapshot, so its line number is range-checked
                // against the current one before use.
                if (oldLineNumber < 0 || oldLineNumber >= currentSnap.LineCount)
                    return;

                if (string.IsNullOrWhiteSpace(currentSnap.GetLineFromLineNumber(oldLineNumber).GetText()))
                    return;

                // Use tracking points so positions survive if another format shifts text before deferred run.
                ITrackingPoint oldLineStartTrack = currentSnap.CreateTrackingPoint(currentSnap.GetLineFromLineNumber(oldLineNumber).Start.Position, PointTrackingMode.Positive);
                // The new caret position is clamped to the current length because it may come from
                // a different snapshot; Negative keeps the point before any text inserted at it.
                ITrackingPoint newCaretTrack = currentSnap.CreateTrackingPoint(Math.Min(newPos.Position, currentSnap.Length), PointTrackingMode.Negative);

                // While the mouse button is down, remember the move and format on mouse-up.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    // Only the line left at the first move of a drag is kept, so the format on
                    // mouse-up targets the line the drag started from.
                    if (dragStartLineTrack == null)
                    {
                        dragStartLineTrack = oldLineStartTrack;
                    }
                    dragEndCaretTrack = newCaretTrack;
                    return;
                }

                // DEFER to after caret update fully settles to avoid grid reset glitches!
                formatPending = true;
                // Send priority runs the queued format ahead of other pending dispatcher work.
                textView.VisualElement.Dispatcher.BeginInvoke(new Action(() =>
                {
                    formatPending = false;
                    try
                    {
                        FormatLine(oldLineStartTrack, newCaretTrack);
                    }
                    catch (Exception) { }
                }), System.Windows.Threading.DispatcherPriority.Send);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hands the drag's stored points to a queued FormatLine; the fields are copied and cleared
        /// before any check so a finished drag never carries into the next click, and a drag that
        /// ends with a selection formats nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ITrackingPoint oldTrack = dragStartLineTrack;
            ITrackingPoint newTrack = dragEndCaretTrack;
            dragStartLineTrack = null;
            dragEndCaretTrack = null;

            if (!FeatureGating.FeatureGate.IsEnabled())
                return;

            if (oldTrack == null || newTrack == null)
                return;

            if (isFormatting || formatPending)
                return;
            if (!textView.Selection.IsEmpty)
                return;

            formatPending = true;
            textView.VisualElement.Dispatcher.BeginInvoke(new Action(() =>
            {
                formatPending = false;
                try
                {
                    FormatLine(oldTrack, newTrack);
                }
                catch (Exception) { }
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Clears drag state when capture is lost, so a drag that ends without a mouse-up here does
        /// not format on a later click.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            dragStartLineTrack = null;
            dragEndCaretTrack = null;
        }

        /// <summary>
        /// Formats one line through EnvDTE: it maps the line-start point to a line number, gets the
        /// open document for this view's file path, and runs SmartFormat over that whole line,
        /// inside an undo transaction when a history exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FormatLine(ITrackingPoint oldLineStartTrack, ITrackingPoint newCaretTrack)
        {
            if (textView.IsClosed)
                return;

            ITextSnapshot currentSnap = textView.TextBuffer.CurrentSnapshot;
            SnapshotPoint oldLineStartPos;
            try
            {
                oldLineStartPos = oldLineStartTrack.GetPoint(currentSnap);
                // The caret point is mapped only as a check; if either mapping throws, the call
                // ends with nothing changed.
                newCaretTrack.GetPoint(currentSnap);
            }
            catch
            {
                return;
            }

            int targetLineNumber = oldLineStartPos.GetContainingLine().LineNumber;

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            if (dte == null)
                return;

            // The line number belongs to this view's buffer, so the format goes to the open
            // document that holds that buffer, which need not be the active one.
            ITextDocument textDocument;
            if (!textView.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out textDocument))
                return;
            Document doc = Microsoft.Samples.VisualStudio.IDE.ToolWindow.PropertyPanelControl.FindOpenDocument(dte, textDocument.FilePath);
            if (doc == null)
                return;

            TextDocument textDoc = null;
            try
            {
                textDoc = doc.Object("TextDocument") as TextDocument;
            }
            catch { }
            if (textDoc == null)
                return;

            isFormatting = true;

            // Save the editor scroll state before committing. Committing the format via EnvDTE
            // can rewrite the document layout and scroll the viewport to the top or cause other
            // visual jump artifacts.
            double savedLeft = textView.ViewportLeft;
            double savedTop = textView.ViewportTop;

            textView.Properties[FormattingKey] = true;
            try
            {
                ITextUndoHistory history = null;
                try
                {
                    history = undoHistoryRegistry?.GetHistory(textView.TextBuffer);
                }
                catch
                {
                    history = null;
                }

                string lineTextBeforeFormat = null;
                try
                {
                    var freshSnap = textView.TextBuffer.CurrentSnapshot;
                    if (targetLineNumber >= 0 && targetLineNumber < freshSnap.LineCount)
                    {
                        // The line's text is captured before the edit so the no-op check after it
                        // has something to compare against.
                        lineTextBeforeFormat = freshSnap.GetLineFromLineNumber(targetLineNumber).GetText();
                    }
                }
                catch
                {
                }

                if (history != null)
                {
                    // wrap meddler into a single undo block! Rollback pop if noop.
                    ITextUndoTransaction transaction = history.CreateTransaction("Curly Smart Format");
                    using (transaction)
                    {
                        try
                        {
                            var editPoint = textDoc.CreateEditPoint();
                            editPoint.MoveToLineAndOffset(targetLineNumber + 1, 1);

                            var endPoint = textDoc.CreateEditPoint();
                            endPoint.MoveToLineAndOffset(targetLineNumber + 1, 1);
                            // The end point moves to the end of the same line, so the format
                            // covers exactly that one line.
                            endPoint.EndOfLine();

                            editPoint.SmartFormat(endPoint);
                        }
                        catch (Exception) { }
                        // Complete is reached even when SmartFormat throws, since the exception is
                        // caught just above; the using block then disposes the transaction.
                        transaction.Complete();
                    }

                    // If EnvDTE didn't change the line (no-op), rollback the format's undo step so undo count doesn't increase!
                    try
                    {
                        // A null captured text means the line was out of range before the format,
                        // so no comparison is made and the undo step stays.
                        if (lineTextBeforeFormat != null)
                        {
                            var snapshotAfterFormat = textView.TextBuffer.CurrentSnapshot;
                            if (targetLineNumber >= 0 && targetLineNumber < snapshotAfterFormat.LineCount)
                            {
                                string textAfterFormat = snapshotAfterFormat.GetLineFromLineNumber(targetLineNumber).GetText();
                                if (lineTextBeforeFormat == textAfterFormat)
                                {
                                    if (history.LastUndoTransaction == transaction)
                                    {
                                        // Only the target line is compared. When its text is
                                        // unchanged, the step just completed is undone, so a
                                        // format that did nothing leaves no undo entry. A step with
                                        // no changes may not be stacked at all; the top entry is
                                        // then the user's own edit, which must stay.
                                        history.Undo(1);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    // Fallback without undo history
                    var editPoint = textDoc.CreateEditPoint();
                    editPoint.MoveToLineAndOffset(targetLineNumber + 1, 1);

                    var endPoint = textDoc.CreateEditPoint();
                    endPoint.MoveToLineAndOffset(targetLineNumber + 1, 1);
                    endPoint.EndOfLine();

                    editPoint.SmartFormat(endPoint);
                }

                // Restore viewport scroll so formatting doesn't jump the document view.
                try
                {
                    double dxLeft = savedLeft - textView.ViewportLeft;
                    // Differences of half a pixel or less are left alone, so rounding does not
                    // cause a scroll.
                    if (Math.Abs(dxLeft) > 0.5)
                    {
                        // Positive values scroll the viewport right, so the saved-minus-current
                        // difference is passed in.
                        textView.ViewScroller.ScrollViewportHorizontallyByPixels(dxLeft);
                    }

                    double dyTop = savedTop - textView.ViewportTop;
                    if (Math.Abs(dyTop) > 0.5)
                    {
                        // Positive values scroll the viewport up, so the difference is negated:
                        // with a saved top of 340 and a current top of 0, -340 is passed.
                        textView.ViewScroller.ScrollViewportVerticallyByPixels(-dyTop);
                    }
                }
                catch (Exception) { }
            }
            finally
            {
                // Runs even when the edit throws, so the handlers react again to later caret moves
                // and edits.
                isFormatting = false;
                try
                {
                    textView.Properties.RemoveProperty(FormattingKey);
                }
                catch { }
            }
        }

        /// <summary>
        /// Detaches the caret, buffer and mouse handlers, each inside its own try so that one
        /// failure does not stop the others.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnViewClosed(object sender, EventArgs e)
        {
            try
            {
                textView.Caret.PositionChanged -= OnCaretPositionChanged;
            }
            catch { }
            try
            {
                textView.TextBuffer.Changed -= OnTextBufferChanged;
            }
            catch { }
            try
            {
                if (textView.VisualElement != null)
                {
                    textView.VisualElement.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
                    textView.VisualElement.LostMouseCapture -= OnLostMouseCapture;
                }
            }
            catch { }
        }
    }
}
