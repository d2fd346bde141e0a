/*
 * Intercepts editor commands ahead of the next command target to steer the completion list towards
 * Pinyin matches for Chinese identifiers and to open completion sooner. Exec handles typing before
 * and after forwarding it: Return, Tab and some punctuation can commit the selected item through
 * AcceptPinyinCompletion, and separators dismiss open sessions. Identifier characters either
 * restart a short timer or queue ApplyPinyinFiltering, which scores every completion and selects
 * the best one. Backspace restarts a debounce timer whose handler re-opens or refilters
 * completion. Scoring uses Pinyin readings that LoadPinyinReadings reads once into a static table,
 * and every step swallows its exceptions so the command still reaches the next target.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio;

namespace PinyinCompletion
{
    /// <summary>
    /// Command filter that intercepts typing for accelerated IntelliSense triggering
    /// and Pinyin completion.
    /// </summary>
    internal sealed class CompletionCommandFilter : IOleCommandTarget
    {
        /// <summary>
        /// View whose buffer, caret and completion sessions every helper reads; sessions are always
        /// looked up through the broker for this view.
        /// </summary>
        private readonly ITextView _textView;
        private readonly ICompletionBroker _completionBroker;
        /// <summary>
        /// Next handler in the command chain, filled in by AddCommandFilter. Every command this
        /// filter does not fully consume is forwarded here, and synthetic COMPLETEWORD and TAB
        /// commands are also sent here directly, bypassing this filter's own Exec.
        /// </summary>
        private readonly IOleCommandTarget _nextTarget;
        private readonly IVsTextView _vsTextView;
        /// <summary>
        /// 140 ms debounce for filtering after member access: each qualifying keystroke calls Stop
        /// then Start, so ApplyPinyinFiltering runs only once typing pauses for the whole interval.
        /// </summary>
        private DispatcherTimer _triggerTimer;
        /// <summary>
        /// 50 ms debounce for Backspace: a run of deletions results in a single
        /// AccelerateIntelliSenseTrigger call 50 ms after the last one.
        /// </summary>
        private DispatcherTimer _signatureHelpDebounceTimer;

        // Pinyin filtering state
        private static bool _pinyinFilterApplied = false;
        /// <summary>
        /// Static, like _pinyinFilterApplied, so shared by every filter instance. Once set,
        /// SchedulePinyinFilterRetry never builds another retry timer, and no code here clears it.
        /// </summary>
        private static bool _pinyinFilterRetryScheduled = false;
        /// <summary>
        /// Character-to-readings table built once per type load from the embedded resource; an
        /// empty table is possible if the resource is missing, in which case Chinese characters
        /// only produce "?" placeholders and Pinyin scoring never matches.
        /// </summary>
        private static readonly Dictionary<char, List<string>> _pinyinReadings = LoadPinyinReadings();

        /// <summary>
        /// Registers itself in the view's command chain and sets up both debounce timers;
        /// DispatcherTimer ticks run on the dispatcher of the creating thread.
        /// </summary>
        public CompletionCommandFilter(IVsTextView vsTextView, ITextView textView, ICompletionBroker completionBroker)
        {
            _textView = textView;
            _completionBroker = completionBroker;
            _vsTextView = vsTextView;

            // The out parameter receives the previous head of the chain, which QueryStatus and
            // Exec rely on being non-null.
            _vsTextView.AddCommandFilter(this, out _nextTarget);

            // Timer for trigger identifier
            _triggerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            // Each tick stops the timer first, so a tick fires once per restart rather than
            // repeatedly.
            _triggerTimer.Tick += OnTriggerTimerTick;

            _signatureHelpDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _signatureHelpDebounceTimer.Tick += OnSignatureHelpDebounceTick;
        }
        
        #region IOleCommandTarget Impl

        /// <summary>
        /// Adds no command state of its own; every status query is answered by the next target
        /// unchanged.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return _nextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        /// <summary>
        /// Runs in three phases: pre-processing that may consume Return or Tab, dismissal of
        /// sessions before separator characters, then forwarding followed by post-processing that
        /// schedules filtering or a completion trigger. Only the Return/Tab path can stop the
        /// command from reaching the next target.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Any exception in this first phase is swallowed so the keystroke is still forwarded
            // below.
            try
            {
                if (pguidCmdGroup == VSConstants.VSStd2K)
                {
                    // When a selected item is committed here, S_OK is returned without forwarding,
                    // so the Return or Tab itself is never inserted into the buffer.
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN || 
                        nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB)
                    {
                        // The blocked-line check runs first, so on a line whose text before the
                        // caret starts with the looked-up prefix, Return and Tab always pass
                        // straight through.
                        if (!IsAcceptBlockedOnCurrentLine() && AcceptPinyinCompletion())
                        {
                            return VSConstants.S_OK;
                        }
                    }
                    
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
                    {
                        // For TYPECHAR, pvaIn holds a VARIANT carrying the character as an
                        // unsigned 16-bit value, hence the double cast.
                        char typedChar = (char)(ushort)System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(pvaIn);
                        
                        // A space closes every open session without committing, so the space is
                        // typed as plain text.
                        if (typedChar == ' ')
                        {
                            var sessions = _completionBroker.GetSessions(_textView);
                            if (sessions != null)
                            {
                                foreach (var session in sessions)
                                {
                                    if (!session.IsDismissed)
                                    {
                                        session.Dismiss();
                                    }
                                }
                            }
                        }
                        
                        // On '.' or '>' with a selected item, the item is committed first; the
                        // character itself then still goes to the next target, giving for example
                        // "Foo" followed by ".".
                        if (typedChar == '.' || typedChar == '>')
                        {
                            var sessions = _completionBroker.GetSessions(_textView);
                            if (sessions != null && sessions.Count > 0)
                            {
                                foreach (var session in sessions)
                                {
                                    if (!session.IsDismissed)
                                    {
                                        var cSet = session.SelectedCompletionSet;
                                        // Only an item the session itself marks as selected is
                                        // committed; a list that is open but has no selection is
                                        // left alone.
                                        if (cSet != null && cSet.SelectionStatus?.IsSelected == true)
                                        {
                                            AcceptPinyinCompletion();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Read again separately because the first phase may have thrown; '\0' means this is
            // not a typing command or the character could not be read, and it disables both the
            // dismissal and the post-processing that depend on it.
            char typedCharForDismiss = '\0';
            if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                try {
                    typedCharForDismiss = (char)(ushort)System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(pvaIn);
                } catch { }
            }

            // Dismiss completion session BEFORE typing special characters
            if (typedCharForDismiss != '\0' && !char.IsLetterOrDigit(typedCharForDismiss) && typedCharForDismiss != '_')
            {
                // Separator here means anything except letters, digits, '_' and characters in
                // U+4E00–U+9FFF. Ideographs in that range count as identifier characters, so
                // typing one keeps the completion list open.
                if (typedCharForDismiss < '\u4E00' || typedCharForDismiss > '\u9FFF')
                {
                    try
                    {
                        var sessions = _completionBroker.GetSessions(_textView);
                        if (sessions != null)
                        {
                            foreach (var session in sessions)
                            {
                                if (!session.IsDismissed)
                                {
                                    session.Dismiss();
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // The next target's result is what Exec returns on every path except a consumed Return
            // or Tab.
            int result = _nextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);

            try
            {
                if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
                {
                    // Uses the same identifier test as above: letters, digits, '_' or
                    // U+4E00–U+9FFF.
                    if (char.IsLetterOrDigit(typedCharForDismiss) || typedCharForDismiss == '_' || (typedCharForDismiss >= '\u4E00' && typedCharForDismiss <= '\u9FFF'))
                    {
                        // Inside comments or strings nothing is scheduled, but the already
                        // forwarded keystroke's result is still returned.
                        if (IsInsideCommentOrString()) return result;

                        bool isTriggerIdentifierActive = false;
                        var sessions = _completionBroker.GetSessions(_textView);
                        // Only the first session is inspected; a member-access context ("->", "::"
                        // or ".") before its applicable span selects the debounced path.
                        if (sessions != null && sessions.Count > 0 && IsTriggerIdentifierSelected(sessions[0]))
                        {
                            isTriggerIdentifierActive = true;
                        }
                        
                        // After member access the list is still being filled, so filtering waits
                        // for a 140 ms pause; otherwise it is queued right away and any pending
                        // debounce is cancelled so filtering does not run twice.
                        if (isTriggerIdentifierActive)
                        {
                            _triggerTimer.Stop();
                            _triggerTimer.Start();
                        }
                        else
                        {
                            _triggerTimer.Stop();
                            // BeginInvoke queues the work on the current dispatcher, so filtering
                            // runs after this command returns instead of inside it.
                            Dispatcher.CurrentDispatcher.BeginInvoke(
                                DispatcherPriority.Normal,
                                new Action(ApplyPinyinFiltering));
                        }
                    }
                }

                // Backspace never opens completion directly; it only restarts the debounce, and
                // the tick later decides from the text left before the caret.
                if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.BACKSPACE)
                {
                    if (IsInsideCommentOrString()) return result;
                    _signatureHelpDebounceTimer.Stop();
                    _signatureHelpDebounceTimer.Start();
                }
            }
            catch { }

            return result;
        }
        #endregion

        #region IntelliSense Trigger
        /// <summary>
        /// Commits the selected item of the first live session that has one and returns true;
        /// returns false when there is no session, no selection or an error. The typed span is
        /// replaced rather than the session's own commit being used, so the text can be trimmed
        /// against what already precedes the span.
        /// </summary>
        private bool AcceptPinyinCompletion()
        {
            try
            {
                var sessions = _completionBroker.GetSessions(_textView);
                if (sessions == null || sessions.Count == 0) return false;

                foreach (var session in sessions)
                {
                    if (session.IsDismissed) continue;
                    var completionSet = session.SelectedCompletionSet;
                    var selection = completionSet?.SelectionStatus;
                    if (selection != null && selection.IsSelected && selection.Completion != null)
                    {
                        var comp = selection.Completion;
                        // Falls back to the display text when the item has no separate insertion
                        // text; this value is also the key used for the snippet lookup below.
                        string insertionText = comp.InsertionText ?? comp.DisplayText;
                        // Items whose description starts with this fixed prefix are never followed
                        // by the snippet TAB below.
                        bool isTriggerIdentifier = comp.Description != null && comp.Description.StartsWith("BEV++ Trigger Identifier");
                        
                        var appTo = completionSet.ApplicableTo;
                        if (appTo != null)
                        {
                            var snapshot = _textView.TextBuffer.CurrentSnapshot;
                            var typedSpan = appTo.GetSpan(snapshot);
                            string typedText = typedSpan.GetText();
                            
                            string contextBefore = "";
                            // Takes up to 5 characters before the typed span; at the start of the
                            // buffer the context stays empty and the full insertion text is used.
                            if (typedSpan.Start.Position > 0)
                            {
                                int start = Math.Max(0, typedSpan.Start.Position - 5);
                                contextBefore = snapshot.GetText(start, typedSpan.Start.Position - start);
                            }

                            string textToInsert = insertionText;
                            // If the insertion text repeats the context plus what was typed, only
                            // its last typedText.Length characters are inserted. Example: context
                            // "std::", typed "vec", insertion "std::vec": merged equals insertion,
                            // overlapLen 0, Substring(5) gives "vec", so "std::" is not written
                            // twice.
                            if (!string.IsNullOrEmpty(contextBefore) && !string.IsNullOrEmpty(typedText) && insertionText.Length > typedText.Length)
                            {
                                string mergedText = contextBefore + typedText;
                                if (insertionText.EndsWith(mergedText, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    int overlapLen = insertionText.Length - mergedText.Length;
                                    // The match is case-insensitive but the replacement keeps the
                                    // insertion text's own casing, so typed "VEC" becomes "vec".
                                    textToInsert = insertionText.Substring(overlapLen + contextBefore.Length);
                                }
                            }

                            // One edit makes the replacement a single buffer change; it is applied
                            // before the session is dismissed.
                            using (var edit = _textView.TextBuffer.CreateEdit())
                            {
                                edit.Replace(typedSpan, textToInsert);
                                edit.Apply();
                            }
                        }
                        
                        // Dismissed even when there is no applicable span and nothing was
                        // inserted, so the caller still treats the key as consumed.
                        session.Dismiss();
                        
                        if (!isTriggerIdentifier)
                        {
                            try
                            {
                                // When the committed text is one of the known snippet titles, a
                                // TAB goes straight to the next target right after the title is
                                // inserted; sending it through this filter would run the
                                // Return/Tab commit logic again.
                                var snippetTitles = PinyinCompletionSource.GetSnippetTitles();
                                if (snippetTitles != null && snippetTitles.ContainsKey(insertionText))
                                {
                                    Guid cmdGroup = Microsoft.VisualStudio.VSConstants.VSStd2K;
                                    _nextTarget.Exec(ref cmdGroup, (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
                                }
                            }
                            catch (Exception) { }
                        }
                        
                        // Only the first session with a selected item is handled; later sessions
                        // are not examined.
                        return true;
                    }
                }
            }
            catch (System.Exception) { }
            return false;
        }

        /// <summary>
        /// Stopping first makes the debounce one-shot: the filter runs once per restart.
        /// </summary>
        private void OnTriggerTimerTick(object sender, EventArgs e)
        {
            _triggerTimer.Stop();
            ApplyPinyinFiltering();
        }

        /// <summary>
        /// Scores every item of the first session's selected set against the typed span and selects
        /// the highest score; it does not remove items. With no session at all it may start the
        /// one-time retry timer, and any failure is swallowed.
        /// </summary>
        private void ApplyPinyinFiltering()
        {
            try
            {
                var sessions = _completionBroker.GetSessions(_textView);
                if (sessions == null || sessions.Count == 0)
                {
                    if (!_pinyinFilterApplied)
                        SchedulePinyinFilterRetry();
                    return;
                }

                // Only the first session is used, matching the checks in Exec.
                var session = sessions[0];
                if (session.IsDismissed) return;

                var completionSet = session.SelectedCompletionSet;
                if (completionSet?.Completions == null) return;

                var appTo = completionSet.ApplicableTo;
                if (appTo == null) return;

                // The applicable span's text is what the user typed for the current word; an empty
                // span leaves the selection unchanged.
                string typedText = appTo.GetText(appTo.TextBuffer.CurrentSnapshot);
                if (string.IsNullOrEmpty(typedText)) return;

                IsTriggerIdentifierSelected(session);

                Completion bestMatch = null;
                int bestScore = -1;

                int validPinyinMatches = 0;

                // A lower-case query ranks case-insensitive prefix matches much lower, so "fo"
                // prefers Pinyin matches over "Foo" while "FO" still ranks "Foo" well.
                bool typedIsLower = typedText.Length > 0 && typedText == typedText.ToLowerInvariant();

                foreach (var comp in completionSet.Completions)
                {
                    string displayText = comp.DisplayText;
                    if (string.IsNullOrEmpty(displayText)) continue;

                    int score = 0;

                    // Ordinal prefix scores 400 plus the query length and an exact match adds 100.
                    // Example: typed "Fo" gives "Foo" 402 and "Fo" 502. Case-insensitive matches
                    // score 80 or 200 plus length, plus 50 if exact.
                    if (displayText.StartsWith(typedText, StringComparison.Ordinal))
                    {
                        score = 400 + typedText.Length;
                        if (displayText.Length == typedText.Length) score += 100;
                    }
                    else if (displayText.StartsWith(typedText, StringComparison.OrdinalIgnoreCase))
                    {
                        score = typedIsLower ? 80 + typedText.Length : 200 + typedText.Length;
                        if (displayText.Length == typedText.Length) score += 50;
                    }

                    // Items containing any ideograph are also scored by Pinyin, and the larger of
                    // the two scores is kept.
                    if (IsChineseText(displayText))
                    {
                        validPinyinMatches++;
                        var fullPinyinVariants = GeneratePossiblePinyinCombinations(displayText);
                        var initialVariants = GeneratePinyinInitialCombinations(displayText);
                        int pinyinScore = 0;

                        // Full-reading prefix scores 250 plus length. For example, if X reads "ab"
                        // and Y reads "cd", then "abc" matches the variant "abcd" and scores 253.
                        foreach (var variant in fullPinyinVariants)
                        {
                            if (variant.StartsWith(typedText, StringComparison.OrdinalIgnoreCase))
                            {
                                pinyinScore = Math.Max(pinyinScore, 250 + typedText.Length);
                                break;
                            }
                        }
                        // Initials are tried only without a full-reading match and score 150 plus
                        // length; for the same X and Y, "ac" matches "ac" and scores 152.
                        if (pinyinScore == 0)
                        {
                            foreach (var pinyin in initialVariants)
                            {
                                if (pinyin.StartsWith(typedText, StringComparison.OrdinalIgnoreCase))
                                {
                                    pinyinScore = Math.Max(pinyinScore, 150 + typedText.Length);
                                    break;
                                }
                            }
                        }

                        // Mixed input: a shared literal prefix containing an ideograph, followed
                        // by Pinyin for the rest. With display "XY" and typed "Xc", the prefix is
                        // 1, the remainder "c" is matched against Y's readings and scores 350 + 2,
                        // above a plain ordinal prefix of the same length.
                        if (pinyinScore == 0)
                        {
                            int prefixLen = 0;
                            bool containsChineseInPrefix = false;
                            for (int i = 0; i < Math.Min(displayText.Length, typedText.Length); i++)
                            {
                                if (displayText[i] != typedText[i]) break;
                                char c = typedText[i];
                                if (c >= '\u4E00' && c <= '\u9FFF') containsChineseInPrefix = true;
                                prefixLen++;
                            }

                            // Needs a non-empty common prefix that includes an ideograph and
                            // leaves text on both sides; a typed string that fully matches the
                            // display text never reaches this branch.
                            if (containsChineseInPrefix && prefixLen > 0 && prefixLen < typedText.Length && prefixLen < displayText.Length)
                            {
                                string typedRemainder = typedText.Substring(prefixLen);
                                string remainingChineseDisplayText = displayText.Substring(prefixLen);
                                
                                var remainingRegular = GeneratePossiblePinyinCombinations(remainingChineseDisplayText);
                                var remainingInitials = GeneratePinyinInitialCombinations(remainingChineseDisplayText);

                                foreach (var p in remainingRegular)
                                {
                                    if (p.StartsWith(typedRemainder, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Full readings of the remainder score 350, initials 320,
                                        // each plus the whole typed length.
                                        pinyinScore = 350 + typedText.Length;
                                        break;
                                    }
                                }
                                
                                if (pinyinScore == 0)
                                {
                                    foreach (var pinyin in remainingInitials)
                                    {
                                        if (pinyin.StartsWith(typedRemainder, StringComparison.OrdinalIgnoreCase))
                                        {
                                            pinyinScore = 320 + typedText.Length;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Items without ideographs keep only their plain prefix score.
                        score = Math.Max(score, pinyinScore);
                    }

                    // Strict comparison keeps the earlier item when scores tie, so list order
                    // breaks ties.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatch = comp;
                    }
                }

                // A best score of 0 means nothing matched; the selection is then left as the
                // session set it.
                if (bestMatch != null && bestScore > 0)
                {
                    SetSelection(completionSet, bestMatch);
                    _pinyinFilterApplied = true;
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Polls every 500 ms, up to 10 ticks, for a live session and runs filtering once one
        /// appears. The static flags mean at most one such timer is ever created, and it is never
        /// started after a filter has already been applied.
        /// </summary>
        private void SchedulePinyinFilterRetry()
        {
            // Both flags are static, so one instance's retry or success suppresses retries for
            // every view.
            if (_pinyinFilterRetryScheduled || _pinyinFilterApplied) return;
            _pinyinFilterRetryScheduled = true;

            var capturedView = _textView;
            var capturedBroker = _completionBroker;

            // Captured by the lambda; counts ticks so polling ends after about 5 seconds.
            int retryCount = 0;
            var retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

            retryTimer.Tick += (s, e) =>
            {
                try
                {
                    retryCount++;

                    // Another path may already have applied a filter while this timer was waiting.
                    if (_pinyinFilterApplied)
                    {
                        retryTimer.Stop();
                        return;
                    }

                    var sessions = capturedBroker.GetSessions(capturedView);
                    // Only a live first session counts, the same condition ApplyPinyinFiltering
                    // checks.
                    if (sessions != null && sessions.Count > 0 && !sessions[0].IsDismissed)
                    {
                        retryTimer.Stop();
                        ApplyPinyinFiltering();
                    }
                    else if (retryCount >= 10)
                    {
                        // Giving up also sets the applied flag, so no later call starts another
                        // retry.
                        retryTimer.Stop();
                        _pinyinFilterApplied = true;
                    }
                }
                catch
                {
                    retryTimer.Stop();
                    _pinyinFilterApplied = true;
                }
            };
            retryTimer.Start();
        }

        /// <summary>
        /// Replaces the set's selection with the given item marked selected and not unique, then
        /// reports whether the set kept it.
        /// </summary>
        private static bool SetSelection(CompletionSet completionSet, Completion completion)
        {
            try
            {
                // Selection only: the item is highlighted, and committing still needs Return, Tab
                // or the punctuation path in Exec.
                completionSet.SelectionStatus = new CompletionSelectionStatus(completion, true, false);
                return completionSet.SelectionStatus?.Completion == completion && completionSet.SelectionStatus.IsSelected;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Signature Help
        /// <summary>
        /// Runs once per burst of Backspace presses, 50 ms after the last one.
        /// </summary>
        private void OnSignatureHelpDebounceTick(object sender, EventArgs e)
        {
            _signatureHelpDebounceTimer.Stop();
            AccelerateIntelliSenseTrigger();
        }

        /// <summary>
        /// Looks at the text left before the caret after deletion. A separator closes sessions and
        /// reopens completion only after ".", "-&gt;" or "::"; an identifier fragment either
        /// refilters a live session or issues COMPLETEWORD and then filters.
        /// </summary>
        private void AccelerateIntelliSenseTrigger()
        {
            try
            {
                var snapshot = _textView.TextBuffer.CurrentSnapshot;
                int caret = _textView.Caret.Position.BufferPosition.Position;

                // At the start of the buffer there is nothing to complete, so every open session
                // is closed.
                if (caret < 1)
                {
                    var sessions = _completionBroker.GetSessions(_textView);
                    if (sessions != null) foreach (var s in sessions) if (!s.IsDismissed) s.Dismiss();
                    return;
                }

                char prevChar = snapshot[caret - 1];

                // Same separator test as Exec: not a letter, digit, '_' or ideograph.
                bool isPunctuation = !char.IsLetterOrDigit(prevChar) && prevChar != '_';

                // Example: after deleting back to "obj." the previous character is '.', so
                // sessions are closed and a fresh COMPLETEWORD lists the members of obj.
                if (isPunctuation && (prevChar < '\u4E00' || prevChar > '\u9FFF'))
                {
                    // "->" and "::" need two characters, and caret >= 2 keeps the lookback inside
                    // the buffer.
                    bool isMemberAccessTrigger = false;
                    if (prevChar == '.') isMemberAccessTrigger = true;
                    else if (prevChar == '>' && caret >= 2 && snapshot[caret - 2] == '-') isMemberAccessTrigger = true;
                    else if (prevChar == ':' && caret >= 2 && snapshot[caret - 2] == ':') isMemberAccessTrigger = true;

                    var existingSessions = _completionBroker.GetSessions(_textView);
                    if (existingSessions != null)
                    {
                        foreach (var s in existingSessions)
                        {
                            if (!s.IsDismissed) s.Dismiss();
                        }
                    }

                    // Other separators only close sessions and do not reopen completion.
                    if (isMemberAccessTrigger)
                    {
                        Guid cmdGroup = Microsoft.VisualStudio.VSConstants.VSStd2K;
                        _nextTarget.Exec(ref cmdGroup, (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                    return;
                }

                // Walks back over letters, digits, '_' and ideographs to find the start of the
                // word ending at the caret; for "obj.na" with the caret at the end it stops at
                // 'n', giving length 2.
                int identifierStart = caret;
                while (identifierStart > 0)
                {
                    char c = snapshot[identifierStart - 1];
                    if (char.IsLetterOrDigit(c) || c == '_' || (c >= '\u4E00' && c <= '\u9FFF'))
                        identifierStart--;
                    else
                        break;
                }

                int identifierLength = caret - identifierStart;
                // A zero length cannot normally happen here because prevChar was an identifier
                // character, but it guards the scans below.
                if (identifierLength < 1) return;

                // A run made only of digits such as "42" is a number, so it returns without
                // opening completion.
                bool hasLetterOrChinese = false;
                for (int i = identifierStart; i < caret; i++)
                {
                    char c = snapshot[i];
                    if (c >= '\u4E00' && c <= '\u9FFF')
                        hasLetterOrChinese = true;
                    else if (char.IsLetter(c) || c == '_')
                        hasLetterOrChinese = true;
                }

                if (!hasLetterOrChinese) return;

                // Detects member access just before the word; for "obj.na" this is true because
                // the character before 'n' is '.'.
                bool afterPunctuation = false;
                if (identifierStart >= 1)
                {
                    char beforeIdentifier = snapshot[identifierStart - 1];
                    if (beforeIdentifier == '.') afterPunctuation = true;
                    else if (beforeIdentifier == '>' && identifierStart >= 2 && snapshot[identifierStart - 2] == '-') afterPunctuation = true;
                    else if (beforeIdentifier == ':' && identifierStart >= 2 && snapshot[identifierStart - 2] == ':') afterPunctuation = true;
                }

                // A word directly after a single or double quote is treated as literal text and
                // left alone.
                if (identifierStart >= 1)
                {
                    char delimiter = snapshot[identifierStart - 1];
                    if (delimiter == '"' || delimiter == '\'')
                    {
                        return;
                    }
                }

                // With a live session the list is refined rather than reopened: after member
                // access it is debounced, otherwise it is filtered immediately because no new list
                // has to arrive first.
                var currentSessions = _completionBroker.GetSessions(_textView);
                if (currentSessions != null && currentSessions.Count > 0 && !currentSessions[0].IsDismissed)
                {
                    if (afterPunctuation)
                    {
                        _triggerTimer.Stop();
                        _triggerTimer.Start();
                    }
                    else
                    {
                        _triggerTimer.Stop();
                        ApplyPinyinFiltering();
                    }
                    return;
                }

                // Without a session, COMPLETEWORD goes straight to the next target to open one,
                // and filtering is scheduled to run afterwards.
                if (afterPunctuation)
                {
                    Guid cmdGroup = Microsoft.VisualStudio.VSConstants.VSStd2K;
                    _nextTarget.Exec(ref cmdGroup, (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero);
                    _triggerTimer.Stop();
                    _triggerTimer.Start();
                }
                else
                {
                    Guid cmdGroup = Microsoft.VisualStudio.VSConstants.VSStd2K;
                    _nextTarget.Exec(ref cmdGroup, (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero);
                    _triggerTimer.Stop();
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(ApplyPinyinFiltering));
                }
            }
            catch (System.Exception) { }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// True when the caret line's text up to the caret, with indentation trimmed, starts with
        /// the looked-up prefix; Exec then lets Return and Tab pass through uncommitted. Errors
        /// yield false, which leaves commits allowed.
        /// </summary>
        private bool IsAcceptBlockedOnCurrentLine()
        {
            try
            {
                SnapshotPoint? caretPoint = _textView.Caret?.Position.BufferPosition;
                if (!caretPoint.HasValue)
                    return false;

                var line = caretPoint.Value.GetContainingLine();
                if (line == null)
                    return false;

                int column = caretPoint.Value.Position - line.Start.Position;
                column = Math.Max(0, Math.Min(column, line.Length));
                // The column is clamped to the line length so Substring cannot go out of range.
                return line.GetText().Substring(0, column).TrimStart().StartsWith(StringTable.StringTable.Lookup(44398));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether the caret is in a comment or string, first through the buffer's
        /// classifier via reflection and then by text heuristics. Any failure yields false, which
        /// lets completion proceed.
        /// </summary>
        private bool IsInsideCommentOrString()
        {
            try
            {
                SnapshotPoint? caretPoint = _textView.Caret?.Position.BufferPosition;
                if (!caretPoint.HasValue)
                    return false;

                // Classifier errors are swallowed separately so the text heuristics below still
                // run.
                try
                {
                    object classifier = null;
                    var properties = _textView.TextBuffer.Properties;
                    if (properties.TryGetProperty<object>(typeof(IClassifier), out classifier) ||
                        properties.TryGetProperty<object>(StringTable.StringTable.Lookup(112310), out classifier))
                    {
                        // The classifier is found under the IClassifier type key or a looked-up
                        // key, and its method is called by looked-up name with a zero-length span
                        // at the caret.
                        var getSpansMethod = classifier.GetType().GetMethod(StringTable.StringTable.Lookup(112334));
                        if (getSpansMethod != null)
                        {
                            var caretSpan = new SnapshotSpan(caretPoint.Value, 0);
                            // A result that is not enumerable is skipped and the text checks below
                            // decide.
                            var spans = getSpansMethod.Invoke(classifier, new object[] { caretSpan }) as System.Collections.IEnumerable;
                            if (spans != null)
                            {
                                foreach (object span in spans)
                                {
                                    // Each span's type and name are read by looked-up property
                                    // names; a span missing either property is skipped.
                                    var typeProperty = span.GetType().GetProperty(StringTable.StringTable.Lookup(112382));
                                    if (typeProperty != null)
                                    {
                                        object classificationType = typeProperty.GetValue(span);
                                        var nameProperty = classificationType.GetType().GetProperty(StringTable.StringTable.Lookup(112422));
                                        if (nameProperty != null)
                                        {
                                            // The name is lowercased before the substring checks,
                                            // so they are case-insensitive; a null name becomes
                                            // empty and never matches.
                                            string classificationName = nameProperty.GetValue(classificationType)?.ToString().ToLowerInvariant() ?? "";
                                            if (classificationName.Contains(StringTable.StringTable.Lookup(111600)) ||
                                                classificationName.Contains(StringTable.StringTable.Lookup(111618)) ||
                                                classificationName.Contains(StringTable.StringTable.Lookup(112454)))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Text heuristics start here, used when the classifier is missing or found no
                // match.
                var snapshot = _textView.TextBuffer.CurrentSnapshot;
                var line = caretPoint.Value.GetContainingLine();
                string lineText = line.GetText();
                int caretColumn = caretPoint.Value.Position - line.Start.Position;
                string trimmedLine = lineText.TrimStart();

                // A line starting with any of three looked-up prefixes counts as inside. The one
                // exception starts with the 43330 prefix and has the caret at least two columns
                // past the indentation.
                if (trimmedLine.StartsWith(StringTable.StringTable.Lookup(42802)) ||
                    trimmedLine.StartsWith(StringTable.StringTable.Lookup(42810)) ||
                    trimmedLine.StartsWith(StringTable.StringTable.Lookup(53134)))
                {
                    if (trimmedLine.StartsWith(StringTable.StringTable.Lookup(43330)) && caretColumn >= lineText.Length - trimmedLine.Length + 2)
                        return false;
                    return true;
                }

                // Scans back up to 100 lines: a line starting with the 42810 prefix before any
                // line containing the 43330 text counts as inside, and the first line containing
                // that text ends the scan.
                int lineNumber = line.LineNumber;
                for (int n = lineNumber - 1; n >= Math.Max(0, lineNumber - 100); n--)
                {
                    string previousLine = snapshot.GetLineFromLineNumber(n).GetText().TrimStart();
                    if (previousLine.StartsWith(StringTable.StringTable.Lookup(42810)))
                        return true;
                    if (previousLine.StartsWith(StringTable.StringTable.Lookup(43330)) || previousLine.Contains(StringTable.StringTable.Lookup(43330)))
                        break;
                }

                // Scans the current line up to the caret, tracking double-quote parity and comment
                // starts, which are only recognised while the quote count is even.
                int quoteCount = 0;
                bool inLineComment = false;
                bool inBlockComment = false;
                for (int i = 0; i < caretColumn; i++)
                {
                    if (inLineComment)
                        break;

                    if (inBlockComment)
                    {
                        if (i < caretColumn - 1 && lineText[i] == '*' && lineText[i + 1] == '/')
                        {
                            inBlockComment = false;
                            i++;
                        }
                    }
                    else
                    {
                        // A quote preceded by a backslash is not counted. Example: for s = "a\"b
                        // with the caret at the end, only the first quote counts, the count is 1
                        // and the result is true.
                        if (lineText[i] == '"' && (i == 0 || lineText[i - 1] != '\\'))
                        {
                            quoteCount++;
                            continue;
                        }

                        // The i < caretColumn - 1 guard keeps the two-character lookahead inside
                        // the scanned range, so a '/' directly before the caret is not treated as
                        // a comment start.
                        if (quoteCount % 2 == 0 && i < caretColumn - 1 && lineText[i] == '/' && lineText[i + 1] == '/')
                        {
                            inLineComment = true;
                        }
                        else if (quoteCount % 2 == 0 && i < caretColumn - 1 && lineText[i] == '/' && lineText[i + 1] == '*')
                        {
                            inBlockComment = true;
                            i++;
                        }
                    }
                }

                // Odd parity means an unclosed string before the caret; an unclosed block comment
                // also counts as inside.
                if (quoteCount % 2 != 0 || inLineComment || inBlockComment)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reports whether the session's applicable span directly follows "-&gt;", "::" or ".",
        /// reading at most the two characters before it. A span at the buffer start or any error
        /// yields false.
        /// </summary>
        private bool IsTriggerIdentifierSelected(ICompletionSession session)
        {
            try
            {
                var completionSet = session.SelectedCompletionSet;
                if (completionSet?.ApplicableTo == null)
                    return false;

                var snapshot = _textView.TextBuffer.CurrentSnapshot;
                var typedSpan = completionSet.ApplicableTo.GetSpan(snapshot);
                if (typedSpan.Start.Position < 1)
                    return false;

                // Clamped at 0 so a span starting at position 1 reads only one character, which
                // can still match ".".
                int contextStart = Math.Max(0, typedSpan.Start.Position - 2);
                int contextLength = typedSpan.Start.Position - contextStart;
                string beforeContext = snapshot.GetText(contextStart, contextLength);

                // Exec and ApplyPinyinFiltering use this to tell member-access lists, which get
                // the 140 ms debounce, from plain word completion.
                if (beforeContext.EndsWith("->")) return true;
                if (beforeContext.EndsWith("::")) return true;
                if (beforeContext.EndsWith(".")) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True if any character is in U+4E00–U+9FFF; one ideograph anywhere is enough.
        /// </summary>
        private static bool IsChineseText(string text)
        {
            foreach (char c in text)
            {
                if (c >= '\u4E00' && c <= '\u9FFF')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds reading strings for the text as a Cartesian product. A character in the table
        /// multiplies the list by its readings, an ideograph not in the table appends "?", and
        /// anything else is appended lowercased. Example: two characters with 2 readings each give
        /// 4 strings.
        /// </summary>
        private static List<string> GeneratePossiblePinyinCombinations(string chineseText)
        {
            var result = new List<string> { "" };

            foreach (char c in chineseText)
            {
                // An empty input returns a single empty string, which is a prefix match for
                // nothing except an empty query.
                if (_pinyinReadings.TryGetValue(c, out var pinyinOptions))
                {
                    var newResult = new List<string>();
                    foreach (var existing in result)
                    {
                        foreach (var option in pinyinOptions)
                        {
                            newResult.Add(existing + option);
                        }
                    }
                    result = newResult;
                }
                else if (c >= '\u4E00' && c <= '\u9FFF')
                {
                    // "?" never equals a typed letter, so an unknown ideograph stops any prefix
                    // from matching past it.
                    for (int i = 0; i < result.Count; i++)
                        result[i] += "?";
                }
                else
                {
                    for (int i = 0; i < result.Count; i++)
                        result[i] += char.ToLower(c);
                }

                // Capped at 100 after every character to bound growth; because the list is ordered
                // by earlier characters first, the variants kept favour the first readings of the
                // leading characters.
                if (result.Count > 100)
                    result = result.GetRange(0, 100);
            }

            return result;
        }

        /// <summary>
        /// Same product as above, but each reading contributes only its first letter. Letters are
        /// lowercased, and other characters such as digits and '_' are kept as they are.
        /// </summary>
        private static List<string> GeneratePinyinInitialCombinations(string chineseText)
        {
            var result = new List<string> { "" };

            foreach (char c in chineseText)
            {
                if (_pinyinReadings.TryGetValue(c, out var pinyinOptions))
                {
                    var newResult = new List<string>();
                    foreach (var existing in result)
                    {
                        foreach (var option in pinyinOptions)
                        {
                            // option[0] is the reading's initial; for X reading "ab" and Y reading
                            // "cd" the result is "ac".
                            newResult.Add(existing + option[0]);
                        }
                    }
                    result = newResult;
                }
                else if (c >= '\u4E00' && c <= '\u9FFF')
                {
                    // Unknown ideographs again become "?", so initials past them never match.
                    for (int i = 0; i < result.Count; i++)
                        result[i] += "?";
                }
                else if (char.IsLetter(c))
                {
                    for (int i = 0; i < result.Count; i++)
                        result[i] += char.ToLower(c);
                }
                else
                {
                    for (int i = 0; i < result.Count; i++)
                        result[i] += c;
                }

                // Same 100-entry cap as the full-reading list.
                if (result.Count > 100)
                    result = result.GetRange(0, 100);
            }

            return result;
        }

        /// <summary>
        /// Reads the embedded table once into a dictionary. Each line is tab-separated, with a
        /// single character first and a reading second; other lines are skipped.
        /// </summary>
        private static Dictionary<char, List<string>> LoadPinyinReadings()
        {
            var result = new Dictionary<char, List<string>>();

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "cecli_plugin.src.pinyin_initchar_map.txt";

                // A missing resource yields an empty table rather than an error.
                var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                    return result;

                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var parts = line.Split('\t');
                        // Fields after the second are ignored, and a first field longer than one
                        // character skips the line.
                        if (parts.Length >= 2 && parts[0].Length == 1)
                        {
                            char hanzi = parts[0][0];
                            string pinyin = parts[1].Trim();

                            // A character listed on several lines collects all its readings in
                            // file order.
                            if (!result.ContainsKey(hanzi))
                                result[hanzi] = new List<string>();

                            // Duplicate readings for the same character are dropped, so the
                            // product functions do not produce repeated variants.
                            if (!result[hanzi].Contains(pinyin))
                                result[hanzi].Add(pinyin);
                        }
                    }
                }
            }
            catch (System.Exception) { }

            // An exception part-way through returns whatever was read up to that point.
            return result;
        }
        #endregion
    }
}
