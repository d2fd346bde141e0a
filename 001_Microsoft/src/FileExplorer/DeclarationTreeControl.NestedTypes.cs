/*
 * Supplies the helpers and holder types behind the declaration tree: a shared DelegateCache of
 * predicates and selectors over declarations, items and tree nodes, and the background loop that
 * parses queued files. Most DelegateCache predicates compare a declaration's member kind with
 * strings fetched from StringTable by fixed keys, and several of them run the same test under
 * different names. ProcessScanQueueAsync waits for a permit and takes a ParseSession under
 * syncLock. It then marks the document as parsing through ParseOutcome.ApplyEntryStatus, calls
 * GetDeclarationsForFile, and stores the result with ParseOutcome.CommitParseResult on the
 * dispatcher. DeclarationItem pairs a declaration with its document, and StructuralMatcher and
 * ScopeFilter select members by parent id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : System.Windows.Controls.UserControl
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Single shared instance. The methods shown here read no instance fields, so one
            /// object serves every caller and is also the target of the cached ItemSymbolSelector
            /// delegate.
            /// </summary>
            internal static readonly DelegateCache Instance = new DelegateCache();
            /// <summary>
            /// Built on the first SelectSymbols call and reused afterwards; it wraps
            /// Instance.ItemSymbol. It is assigned without a lock, so two threads arriving together
            /// can each build one, and both point at the same method.
            /// </summary>
            internal static Func<DeclarationItem, Declarations.Declaration> ItemSymbolSelector;
            /// <summary>
            /// True only when the item's member kind matches none of the strings at keys 2254,
            /// 2198, 2212, 2228, 2242, 16618, 16782, 16650 and 16686. That is the same set
            /// IsNotAnyListedKind rejects, applied to a DeclarationItem instead of a bare
            /// declaration.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsOutsideExcludedKinds(DeclarationTreeControl.DeclarationItem item) { return item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(2254) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(2198) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(2212) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(2228) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(2242) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(16618) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(16782) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(16650) && item.Declaration().GetMemberKind() != StringTable.StringTable.Lookup(16686); }
            /// <summary>
            /// Delegates to GetDisplayText for the wrapped declaration; the item's document plays
            /// no part in the text.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string ToDisplayName(DeclarationTreeControl.DeclarationItem reference) { return DeclarationTreeControl.GetDisplayText(reference.Declaration()); }
            /// <summary>
            /// Unwraps the declaration. ItemSymbol and EntrySymbol do exactly the same, so any of
            /// the three serves where a selector from item to declaration is wanted.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal Declarations.Declaration ReferenceSymbol(DeclarationTreeControl.DeclarationItem reference) { return reference.Declaration(); }
            /// <summary>
            /// Joins the member kind, the separator string at key 147800 and the base type name, in
            /// that order and without trimming. A null part concatenates as empty.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string DescribeKindAndName(DeclarationTreeControl.DeclarationItem item) { return item.Declaration().GetMemberKind() + StringTable.StringTable.Lookup(147800) + DeclarationTreeControl.GetBaseTypeName(item.Declaration()); }
            /// <summary>
            /// Names a group by the base type of its first item only; the other items' base types
            /// are not consulted. A group built by GroupBy always has at least one element, so
            /// First finds one.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string DescribeGroup(System.Linq.IGrouping<string, DeclarationTreeControl.DeclarationItem> group) { return DeclarationTreeControl.GetBaseTypeName(group.First<DeclarationTreeControl.DeclarationItem>().Declaration()); }
            /// <summary>
            /// Returns a lazy projection of the group to declarations. Nothing is read until the
            /// caller enumerates it, and each enumeration walks the group again.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal System.Collections.Generic.IEnumerable<Declarations.Declaration> SelectSymbols(System.Linq.IGrouping<string, DeclarationTreeControl.DeclarationItem> group) { return group.Select<DeclarationTreeControl.DeclarationItem, Declarations.Declaration>(DeclarationTreeControl.DelegateCache.ItemSymbolSelector ?? (DeclarationTreeControl.DelegateCache.ItemSymbolSelector = new System.Func<DeclarationTreeControl.DeclarationItem, Declarations.Declaration>(DeclarationTreeControl.DelegateCache.Instance.ItemSymbol))); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal Declarations.Declaration ItemSymbol(DeclarationTreeControl.DeclarationItem item) { return item.Declaration(); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal Declarations.Declaration EntrySymbol(DeclarationTreeControl.DeclarationItem item) { return item.Declaration(); }
            /// <summary>
            /// Returns the document's RelativePath as stored, without changing separators or case.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string RelativePathOf(Parsing.ParsedDocument item) { return item.RelativePath; }
            /// <summary>
            /// At parent id zero this and IsTopLevelSimpleKind never both hold. This one excludes the
            /// five kinds 2254, 2198, 2212, 2228 and 2242, and that one requires them. Extension
            /// methods are left out here regardless of kind.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsReportableDeclaration(Declarations.Declaration e) { return e.GetParentId() == 0 && !ApiDocs.CodeHtmlRenderer.IsExtensionMethod(e) && e.GetMemberKind() != StringTable.StringTable.Lookup(2254) && e.GetMemberKind() != StringTable.StringTable.Lookup(2198) && e.GetMemberKind() != StringTable.StringTable.Lookup(2212) && e.GetMemberKind() != StringTable.StringTable.Lookup(2228) && e.GetMemberKind() != StringTable.StringTable.Lookup(2242); }
            /// <summary>
            /// Tests only the kind at key 16618. IsSpecialKindPairA also accepts this kind,
            /// together with 16782.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsPrimaryKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16618); }
            /// <summary>
            /// Same test as IsSpecialKindThirdA.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsSecondaryKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16650); }
            /// <summary>
            /// Same test as IsFinalKind and IsMarkerKind.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsTertiaryKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16686); }
            /// <summary>
            /// Negation of the three preceding tests. When the keys 16618, 16650 and 16686 give
            /// distinct strings, exactly one of IsPrimaryKind, IsSecondaryKind, IsTertiaryKind and
            /// IsOtherKind is true for any declaration.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsOtherKind(Declarations.Declaration e) { return e.GetMemberKind() != StringTable.StringTable.Lookup(16618) && e.GetMemberKind() != StringTable.StringTable.Lookup(16650) && e.GetMemberKind() != StringTable.StringTable.Lookup(16686); }
            /// <summary>
            /// Unlike IsReportableDeclaration, this test ignores extension methods. A top-level
            /// extension method of kind 2254 passes here, while a top-level extension method of any
            /// other kind fails both tests.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsTopLevelSimpleKind(Declarations.Declaration e) { return e.GetParentId() == 0 && (e.GetMemberKind() == StringTable.StringTable.Lookup(2254) || e.GetMemberKind() == StringTable.StringTable.Lookup(2198) || e.GetMemberKind() == StringTable.StringTable.Lookup(2212) || e.GetMemberKind() == StringTable.StringTable.Lookup(2228) || e.GetMemberKind() == StringTable.StringTable.Lookup(2242)); }
            /// <summary>
            /// Same test as IsClosedKind; IsNotOpenKind is its exact negation.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsOpenKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(2254); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsNotOpenKind(Declarations.Declaration e) { return e.GetMemberKind() != StringTable.StringTable.Lookup(2254); }
            /// <summary>
            /// Gives the same result as DeclarationKeyText: the name ExtractDeclaredName pulls out
            /// of the raw declaration text.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string NormalizedDeclaration(Declarations.Declaration e) { return CodeText.CodeTextHelper.ExtractDeclaredName(e.DeclarationText); }
            /// <summary>
            /// True exactly when DeclarationId returns non-zero.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool HasNestedItems(Declarations.Declaration e) { return e.GetId() != 0; }
            /// <summary>
            /// Returns the declaration's own id, the value StructuralMatcher compares child parent
            /// ids against.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal int DeclarationId(Declarations.Declaration e) { return e.GetId(); }
            /// <summary>
            /// True for either kind 16618 or kind 16782; IsKind16782 tests the second one alone.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsSpecialKindPairA(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16618) || e.GetMemberKind() == StringTable.StringTable.Lookup(16782); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsSpecialKindThirdA(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16650); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsFinalKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16686); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsClosedKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(2254); }
            /// <summary>
            /// Identical to IsThirdKindSet. Both cover the five top-level kinds except 2254.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsSecondKindSet(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(2198) || e.GetMemberKind() == StringTable.StringTable.Lookup(2212) || e.GetMemberKind() == StringTable.StringTable.Lookup(2228) || e.GetMemberKind() == StringTable.StringTable.Lookup(2242); }
            /// <summary>
            /// Rejects the union of IsSpecialKindPairA, IsSpecialKindThirdA, IsFinalKind,
            /// IsClosedKind and IsSecondKindSet. For example, a declaration of kind 16814 passes
            /// and one of kind 2198 does not.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsNotAnyListedKind(Declarations.Declaration e) { return e.GetMemberKind() != StringTable.StringTable.Lookup(16618) && e.GetMemberKind() != StringTable.StringTable.Lookup(16782) && e.GetMemberKind() != StringTable.StringTable.Lookup(16650) && e.GetMemberKind() != StringTable.StringTable.Lookup(16686) && e.GetMemberKind() != StringTable.StringTable.Lookup(2254) && e.GetMemberKind() != StringTable.StringTable.Lookup(2198) && e.GetMemberKind() != StringTable.StringTable.Lookup(2212) && e.GetMemberKind() != StringTable.StringTable.Lookup(2228) && e.GetMemberKind() != StringTable.StringTable.Lookup(2242); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string DeclarationKeyText(Declarations.Declaration e) { return CodeText.CodeTextHelper.ExtractDeclaredName(e.DeclarationText); }
            /// <summary>
            /// Accepts either of two kinds; IsUnlistedKind excludes both of them.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16846Or16872(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16846) || e.GetMemberKind() == StringTable.StringTable.Lookup(16872); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16814(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16814); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16782(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16782); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16896(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16896); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16940(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16940); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsKind16972(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16972); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsMarkerKind(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(16686); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsThirdKindSet(Declarations.Declaration e) { return e.GetMemberKind() == StringTable.StringTable.Lookup(2198) || e.GetMemberKind() == StringTable.StringTable.Lookup(2212) || e.GetMemberKind() == StringTable.StringTable.Lookup(2228) || e.GetMemberKind() == StringTable.StringTable.Lookup(2242); }
            /// <summary>
            /// Excludes the twelve kinds covered by IsKind16846Or16872, IsKind16814, IsKind16782,
            /// IsKind16896, IsKind16940, IsKind16972, IsMarkerKind and IsThirdKindSet. Kinds 2254,
            /// 16618 and 16650 are not in that list, so a declaration of kind 2254 passes here
            /// although IsNotAnyListedKind rejects it.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsUnlistedKind(Declarations.Declaration e) { return e.GetMemberKind() != StringTable.StringTable.Lookup(16846) && e.GetMemberKind() != StringTable.StringTable.Lookup(16872) && e.GetMemberKind() != StringTable.StringTable.Lookup(16814) && e.GetMemberKind() != StringTable.StringTable.Lookup(16782) && e.GetMemberKind() != StringTable.StringTable.Lookup(16896) && e.GetMemberKind() != StringTable.StringTable.Lookup(16940) && e.GetMemberKind() != StringTable.StringTable.Lookup(16972) && e.GetMemberKind() != StringTable.StringTable.Lookup(16686) && e.GetMemberKind() != StringTable.StringTable.Lookup(2198) && e.GetMemberKind() != StringTable.StringTable.Lookup(2212) && e.GetMemberKind() != StringTable.StringTable.Lookup(2228) && e.GetMemberKind() != StringTable.StringTable.Lookup(2242); }
            /// <summary>
            /// This method and the next two are thin accessors over a tree node, in a form that can
            /// be passed as a delegate.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsChildSelected(Explorer.Tree.TreeNodeViewModel child) { return child.GetIsSelected(); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool IsChildDirectory(Explorer.Tree.TreeNodeViewModel child) { return child.GetIsDirectory(); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string ChildName(Explorer.Tree.TreeNodeViewModel child) { return child.Name; }
            /// <summary>
            /// StartPosition and NestingDepth return GetLine and GetDepth unchanged, so they can
            /// serve as key selectors.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal int StartPosition(Declarations.Declaration x) { return x.GetLine(); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal int NestingDepth(Declarations.Declaration x) { return x.GetDepth(); }
            /// <summary>
            /// Trim throws on a null line, whereas HasContent below accepts null and returns false
            /// for it.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal string TrimLine(string line) { return line.Trim(); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal bool HasContent(string line) { return !string.IsNullOrWhiteSpace(line); }
            /// <summary>
            /// Routes through the static activeInstance with a null sender, so that field must be
            /// set before this runs.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal void CopyActiveDocumentText() { DeclarationTreeControl.activeInstance.CopyDocumentText(null, System.EventArgs.Empty); }
        }
        /// <summary>
        /// Holds one document's parse result together with the view it updates. session and View
        /// must be set before either method runs.
        /// </summary>
        private sealed class ParseOutcome
        {
            /// <summary>
            /// Taken from PickNextScanJob, and non-null by the time either method runs.
            /// </summary>
            public Sessions.ParseSession session;
            /// <summary>
            /// Assigned only from the return value of GetDeclarationsForFile, so it stays null when
            /// parsing threw.
            /// </summary>
            public System.Collections.Generic.List<Declarations.Declaration> declarations;
            /// <summary>
            /// Out value of GetDeclarationsForFile. A blank value means the status text gets no
            /// engine suffix.
            /// </summary>
            public string parseEngine;
            /// <summary>
            /// A non-null value marks the parse as failed and selects the failure status.
            /// </summary>
            public System.Exception parseError;
            /// <summary>
            /// Both methods touch this control's tree, preview and counts, so they are called
            /// through its dispatcher.
            /// </summary>
            public DeclarationTreeControl View;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal void ApplyEntryStatus()
            {
                // The entry status is stored on the document before the selection check, so it is
                // set whether or not this document is selected.
                this.session.GetDocument().StatusText = StringTable.StringTable.Lookup(147806);
                // Paths are compared ignoring case. Only the selected document refreshes the
                // status bar and preview.
                if (string.Equals(this.View.SelectedFilePath, this.session.GetDocument().GetFullPath(), System.StringComparison.OrdinalIgnoreCase))
                {
                    this.View.UpdateStatusText(this.session.GetDocument());
                    this.View.ShowStatusMessage(this.session.GetDocument(), null);
                    // Replaces the preview with a page built by RenderError from the string at key
                    // 147816. That page stays until CommitParseResult reloads the preview for a
                    // document that is still selected.
                    this.View.LoadPreview(ApiDocs.CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(147816)));
                }

                // Counts are refreshed for every document, selected or not.
                this.View.UpdateCounts();
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal void CommitParseResult()
            {
                // All document fields are written before the tree is touched, so RebuildTree and
                // AddDeclarationNodes see the new declarations and flags.
                this.session.GetDocument().Declarations = this.declarations;
                this.session.GetDocument().ParseEngine = this.parseEngine;
                // IsParsed and HasFailed are always set as opposites, both derived from
                // parseError.
                this.session.GetDocument().IsParsed = this.parseError == null;
                this.session.GetDocument().HasFailed = this.parseError != null;
                // On success the format gets the declaration count and an engine suffix. For
                // example, 12 declarations from engine E give the arguments 12 and the 147878
                // string plus E plus the 102920 string, while a blank engine gives an empty
                // suffix. declarations.Count is read only on this branch, where it was assigned. A
                // failure uses the fixed string at key 2544.
                this.session.GetDocument().StatusText = this.parseError == null ? string.Format(StringTable.StringTable.Lookup(147854), this.declarations.Count, string.IsNullOrWhiteSpace(this.parseEngine) ? string.Empty : StringTable.StringTable.Lookup(147878) + this.parseEngine + StringTable.StringTable.Lookup(102920)) : StringTable.StringTable.Lookup(2544);
                // A missing search box counts as no filter. The text is trimmed, so whitespace
                // alone also counts as no filter.
                string filter = this.View.searchBox == null ? string.Empty : this.View.searchBox.Text.Trim();
                // Looks up by full path whether the document already has a tree node; the
                // dictionary's key comparer decides how case is handled.
                bool hasNode = this.View.nodesByPath.ContainsKey(this.session.GetDocument().GetFullPath());
                // With a filter active, a successfully parsed document that had no node may now
                // match, so the whole tree is rebuilt from lastDirectory. Otherwise an existing
                // node only gets its declaration children. A document with no node and no filter,
                // or a failed document with no node, leaves the tree unchanged.
                if (!string.IsNullOrWhiteSpace(filter) && !hasNode && this.parseError == null)
                    this.View.RebuildTree(DeclarationTreeControl.lastDirectory);
                else if (this.View.nodesByPath.TryGetValue(this.session.GetDocument().GetFullPath(), out Explorer.Tree.TreeNodeViewModel node))
                    this.View.AddDeclarationNodes(node);
                // Loads the real preview only if this document is still the selection once the
                // parse has finished.
                if (string.Equals(this.View.SelectedFilePath, this.session.GetDocument().GetFullPath(), System.StringComparison.OrdinalIgnoreCase))
                    this.View.LoadFilePreview(this.session.GetDocument());
                this.View.UpdateCounts();
            }
        }
        /// <summary>
        /// Takes one queued file per permit of loadSignal, parses it off the UI thread and hands
        /// the result to the UI thread. Runs until the token is cancelled.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessScanQueueAsync(System.Threading.CancellationToken token)
        {
            // The semaphore is read once under syncLock. If loadSignal is later replaced, this
            // loop keeps waiting on the one it captured here.
            SemaphoreSlim signal;
            lock (syncLock) signal = loadSignal;
            while (true)
            {
                // Each permit allows one pick attempt. Cancellation makes WaitAsync throw
                // OperationCanceledException, which ends the loop and leaves the returned task
                // cancelled.
                await signal.WaitAsync(token);
                // A fresh outcome per file, so each pair of dispatcher callbacks sees only its own
                // results.
                ParseOutcome context = new ParseOutcome { View = this };
                // The pick runs under syncLock, the same lock that guards loadSignal.
                lock (syncLock) context.session = PickNextScanJob();
                // An empty pick consumes the permit and goes back to waiting.
                if (context.session == null) continue;
                // Kept in a local so both dispatcher callbacks use the same document object.
                Parsing.ParsedDocument document = context.session.GetDocument();
                // Dispatcher.Invoke blocks until the UI thread has run the callback, so the entry
                // status is in place before parsing starts.
                Dispatcher.Invoke(new Action(delegate () { document.IsParsing = true; context.ApplyEntryStatus(); }));
                try
                {
                    // Any exception from the parse is kept in parseError instead of ending the
                    // loop, so one failing file does not stop the queue.
                    context.declarations = GetDeclarationsForFile(document.GetFullPath(), out context.parseEngine);
                }
                catch (Exception ex)
                {
                    context.parseError = ex;
                }
                // The session is marked complete whether the parse succeeded or failed.
                context.session.SetIsComplete(true);
                token.ThrowIfCancellationRequested();
                // IsParsing is cleared and the result is written in the same UI-thread callback,
                // so UI code never sees one change without the other.
                Dispatcher.Invoke(new Action(delegate () { document.IsParsing = false; context.CommitParseResult(); }));
            }
        }

        /// <summary>
        /// One declaration together with the parsed file it comes from.
        /// </summary>
        private sealed class DeclarationItem
        {
            /// <summary>
            /// Both fields are fixed at construction, so an item is a read-only pair.
            /// </summary>
            private readonly Declarations.Declaration declaration;
            private readonly Parsing.ParsedDocument document;
            public DeclarationItem(Declarations.Declaration declaration, Parsing.ParsedDocument document) { this.declaration = declaration; this.document = document; }
            public Declarations.Declaration Declaration() { return declaration; }
            public Parsing.ParsedDocument Document() { return document; }
        }

        /// <summary>
        /// Matches the members of one type: the entries whose parent id is the type's own id.
        /// </summary>
        private sealed class StructuralMatcher
        {
            /// <summary>
            /// Must be set before Matches runs, because Matches reads parent.GetId() on every call.
            /// </summary>
            public Declarations.Declaration parent;
            /// <summary>
            /// Example: with parent id 7, an entry whose parent id is 7 matches. Top-level entries
            /// have parent id 0 and match only a parent whose own id is 0.
            /// </summary>
            internal bool Matches(Declarations.Declaration x) { return x.GetParentId() == parent.GetId(); }
        }

        /// <summary>
        /// Matches the members of any of several types, by their parent id.
        /// </summary>
        private sealed class ScopeFilter
        {
            /// <summary>
            /// Must be set before Matches runs. Membership uses the HashSet's comparer, so each
            /// test is a hash lookup rather than a scan.
            /// </summary>
            public System.Collections.Generic.HashSet<int> scopeIds;
            /// <summary>
            /// Example: with scopeIds {3, 9}, entries whose parent id is 3 or 9 match. Adding 0 to
            /// the set would also take in top-level entries.
            /// </summary>
            internal bool Matches(Declarations.Declaration x) { return scopeIds.Contains(x.GetParentId()); }
        }
    }
}
