/*
 * Keeps the designer's per-window XML state in step with edits. Property values are written to and
 * read from XML elements, edits are recorded on per-window undo stacks, and Undo replays their old
 * values. Writes and undo replays call MarkDirty, while a successful SaveWindowXml or a discard
 * from a close prompt calls ClearDirty; both raise dirtyStateChanged only when the dirty set
 * really changes. The close prompts read the dirty set, then save or discard, and answer a
 * repeated request within 500 ms with the stored previous answer. Undo pops the top entry, gathers
 * consecutive entries of the same kind and nonzero group id, applies their old values and moves
 * them to the redo stack, which RecordPropertyChange empties on every new edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ItemModel;
using ProjectPaths;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerManager
    {
        /// <summary>
        /// Writes one property to targetElem or, when none is given, to the window's root element.
        /// Four property names share the four slots of one combined attribute that is split on a
        /// separator; every other name is written as its own attribute. Any exception is swallowed,
        /// so a failed write is not reported to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteXmlPropertyValue(WindowXmlData winData, string propName, string textVal, XElement targetElem = null)
        {
            try
            {
                // With no loaded root there is nothing to write, so it returns without doing
                // anything.
                if (winData?.RootElement == null) return;
                XElement elem = targetElem ?? winData.RootElement;
                // A null value is written as the empty string, not skipped.
                string cVal = textVal ?? "";

                // These four names have no attribute of their own; each one is a slot in the
                // combined attribute.
                if (propName == StringTable.StringTable.Lookup(133886) || propName == StringTable.StringTable.Lookup(133894) ||
                    propName == StringTable.StringTable.Lookup(133870) || propName == StringTable.StringTable.Lookup(133878))
                {
                    // When the combined attribute is absent, a default string from the table is
                    // split instead, so the first write can still fill a slot as long as that
                    // default yields four parts.
                    string[] sparts = (elem.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(138740)).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                    // Only a value that splits into exactly four parts is updated. Any other count
                    // leaves the attribute as it is and drops the new value. For example, a stored
                    // value with three separators gives four parts and one slot is replaced, while
                    // one with two separators gives three parts and nothing is written.
                    if (sparts.Length == 4)
                    {
                        if (propName == StringTable.StringTable.Lookup(133870)) sparts[0] = cVal;
                        else if (propName == StringTable.StringTable.Lookup(133878)) sparts[1] = cVal;
                        else if (propName == StringTable.StringTable.Lookup(133886)) sparts[2] = cVal;
                        else if (propName == StringTable.StringTable.Lookup(133894)) sparts[3] = cVal;

                        // Rejoining with the same separator keeps the other three slots exactly as
                        // they were read.
                        string combinedVal = string.Join(StringTable.StringTable.Lookup(99150), sparts);
                        elem.SetAttributeValue(StringTable.StringTable.Lookup(136618), combinedVal);
                    }
                }
                else
                {
                    // For the other names, a value that starts with a digit and has a dot after
                    // its first character is cut at the first dot. For example, "12.5" is written
                    // as "12", while "a.b" and ".5" stay whole.
                    string colorName = cVal;
                    int dotIdx = cVal.IndexOf('.');
                    // The dotIdx > 0 test runs first, so an empty value never reaches the cVal[0]
                    // index.
                    if (dotIdx > 0 && char.IsDigit(cVal[0]))
                    {
                        colorName = cVal.Substring(0, dotIdx);
                    }

                    // Two exact values are replaced by other table strings before writing. The
                    // comparison is ordinal and case-sensitive.
                    if (colorName == StringTable.StringTable.Lookup(133864)) colorName = StringTable.StringTable.Lookup(50456);
                    else if (colorName == StringTable.StringTable.Lookup(140976)) colorName = StringTable.StringTable.Lookup(50442);

                    // SetAttributeValue adds or replaces the attribute. An empty value still
                    // writes an empty attribute rather than removing it.
                    elem.SetAttributeValue(propName, colorName);
                }
            }
            catch { }
        }
        /// <summary>
        /// Looks up the loaded window by name and searches its tree for the first descendant whose
        /// GetNameOrIndex equals controlName, then writes the property there and marks the window
        /// dirty. Returns false when the window, its root or the control is missing, or on any
        /// exception. WriteXmlPropertyValue swallows its own errors, so true means the control was
        /// found, not that the value changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateChildControlXmlProperty(string windowName, string controlName, string propertyName, string propertyTextValue)
        {
            try
            {
                WindowXmlData winData = null;
                // The lock covers only the dictionary lookup; the XML itself is edited after the
                // lock is released.
                lock (loadedWindows) loadedWindows.TryGetValue(windowName, out winData);
                if (winData?.RootElement == null) return false;

                // Descendants walks in document order and excludes the root, so if two controls
                // resolve to the same name, the earlier one is edited.
                XElement childElem = winData.RootElement.Descendants().FirstOrDefault(el => el.GetNameOrIndex() == controlName);

                if (childElem == null) return false;

                WriteXmlPropertyValue(winData, propertyName, propertyTextValue, childElem);
                // The window is marked dirty even when the written value equals the old one.
                MarkDirty(windowName);
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Reads one property back, using the same slot rules as WriteXmlPropertyValue. Returns the
        /// empty string when there is no root or on any exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadXmlPropertyValue(WindowXmlData winData, string propName, XElement targetElem = null)
        {
            try
            {
                if (winData?.RootElement == null) return "";
                XElement elem = targetElem ?? winData.RootElement;

                // The four slot names are looked up in the combined attribute before their own
                // attribute.
                if (propName == StringTable.StringTable.Lookup(133886) || propName == StringTable.StringTable.Lookup(133894) ||
                    propName == StringTable.StringTable.Lookup(133870) || propName == StringTable.StringTable.Lookup(133878))
                {
                    string paramVal = elem.Attribute(StringTable.StringTable.Lookup(136618))?.Value;
                    // An absent or empty combined attribute, or one that does not split into four
                    // parts, falls through to the lookup by the property's own name below.
                    if (!string.IsNullOrEmpty(paramVal))
                    {
                        string[] parts = paramVal.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                        if (parts.Length == 4)
                        {
                            string resultVal = "";
                            if (propName == StringTable.StringTable.Lookup(133870)) resultVal = parts[0];
                            else if (propName == StringTable.StringTable.Lookup(133878)) resultVal = parts[1];
                            else if (propName == StringTable.StringTable.Lookup(133886)) resultVal = parts[2];
                            else if (propName == StringTable.StringTable.Lookup(133894)) resultVal = parts[3];
                            // With exactly four parts, the slot is returned even when it is empty.
                            return resultVal;
                        }
                    }
                }

                XAttribute attr = elem.Attribute(propName);
                // A missing attribute is resolved by GetEffectivePropertyValue, with the empty
                // string passed as the fallback.
                if (attr == null) return GetEffectivePropertyValue(elem, propName, "");
                return attr.Value ?? "";
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Pushes one property edit onto the window's undo stack, creating the stack on first use,
        /// and empties its redo stack so redo cannot replay past a new edit. Returns false and
        /// pushes nothing when the old and new values are equal, or on any exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RecordPropertyChange(string windowName, string propertyName, string oldValue, string newValue, int propertyIndex, int propertyType, long groupId = 0, string objectName = null)
        {
            try
            {
                // A groupId of 0 takes currentGroupId, so edits made under one group id are later
                // undone together. If that is also 0, the entry is ungrouped and Undo takes it
                // alone.
                if (groupId == 0) groupId = currentGroupId;
                // String == compares values ordinally, so two nulls also count as equal and record
                // nothing.
                if (oldValue == newValue) return false;
                if (!undoStacks.ContainsKey(windowName))
                    undoStacks[windowName] = new Stack<PropertyChange>();
                undoStacks[windowName].Push(new PropertyChange
                {
                    PropertyName = propertyName,
                    OldValue = oldValue,
                    NewValue = newValue,
                    PropertyIndex = propertyIndex,
                    PropertyType = propertyType,
                    GroupId = groupId,
                    ObjectName = objectName
                });
                // Redo is cleared only after the push has succeeded.
                if (redoStacks.ContainsKey(windowName))
                    redoStacks[windowName].Clear();
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Drops both stacks for the window. A later RecordPropertyChange or Undo creates fresh,
        /// empty stacks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearUndoRedoStacks(string windowName)
        {
            if (string.IsNullOrEmpty(windowName)) return;
            try
            {
                if (undoStacks.ContainsKey(windowName))
                    undoStacks.Remove(windowName);
                if (redoStacks.ContainsKey(windowName))
                    redoStacks.Remove(windowName);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// HashSet.Add reports whether the name was new, so dirtyStateChanged fires with true once
        /// per change from clean to dirty, and only after the lock has been released.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkDirty(string windowName)
        {
            if (string.IsNullOrEmpty(windowName)) return;
            bool wasAdded = false;
            lock (dirtyWindowNamesLock)
            {
                wasAdded = dirtyWindowNames.Add(windowName);
            }
            if (wasAdded)
            {
                dirtyStateChanged?.Invoke(windowName, true);
            }
        }
        /// <summary>
        /// Mirrors MarkDirty. Handlers hear false only when the name was in the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearDirty(string windowName)
        {
            if (string.IsNullOrEmpty(windowName)) return;
            bool wasRemoved = false;
            lock (dirtyWindowNamesLock)
            {
                wasRemoved = dirtyWindowNames.Remove(windowName);
            }
            if (wasRemoved)
            {
                dirtyStateChanged?.Invoke(windowName, false);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasUnsavedChanges(string windowName)
        {
            lock (dirtyWindowNamesLock)
            {
                return dirtyWindowNames.Contains(windowName);
            }
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can loop over it while saves remove
        /// names from the live set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetAllUnsavedWindowNames()
        {
            lock (dirtyWindowNamesLock)
            {
                return new List<string>(dirtyWindowNames);
            }
        }
        /// <summary>
        /// Under the loadedWindows lock, writes the window's XML to its file, flushes its
        /// CustomDataStore scope and, when translateCpp is true, runs code generation; only after
        /// all of this is the dirty flag cleared. Returns false when the window is not loaded,
        /// lacks a document or path, or when any step throws. A failed generation comes after the
        /// file and custom data are written, yet it still leaves the window dirty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SaveWindowXml(string windowName, bool translateCpp = true, bool waitForMakeBec = false)
        {
            try
            {
                WindowXmlData data = null;
                bool saved = false;
                lock (loadedWindows)
                {
                    if (loadedWindows.TryGetValue(windowName, out data))
                    {
                        if (data?.XmlDocument != null && !string.IsNullOrEmpty(data.XmlFilePath))
                        {
                            XmlWriterSettings settings = new XmlWriterSettings
                            {
                                Indent = true,
                                Encoding = Encoding.UTF8,
                                OmitXmlDeclaration = false
                            };

                            // What is saved is the document returned by RemoveDefaultAttributes,
                            // not data.XmlDocument itself.
                            XDocument xDoc = RemoveDefaultAttributes(data.XmlDocument);
                            // The file is written through FullEndElementXmlWriter with
                            // indentation, UTF-8 and an XML declaration, and the writer is
                            // disposed before the custom data flush.
                            using (var xw = FullEndElementXmlWriter.Create(data.XmlFilePath, settings))
                            {
                                xDoc.Save(xw);
                            }

                            CustomDataStore.FlushScope(data.ProjectPath, data.WindowName);

                            if (translateCpp)
                            {
                                // waitForMakeBec is passed through unchanged to the generator.
                                ItemStatus result = WindowDesignerCodeGen.WindowDesignerSync.GenerateInsideIde(data.XmlFilePath, waitForMakeBec);
                                // A result whose GetEnabled is false becomes an exception carrying
                                // its label, and the outer catch turns that into a false return.
                                if (!result.GetEnabled())
                                {
                                    throw new InvalidOperationException(StringTable.StringTable.Lookup(141124) + result.GetLabel());
                                }
                            }
                            saved = true;
                        }
                    }
                }
                // ClearDirty runs after the loadedWindows lock is released, so dirtyStateChanged
                // handlers do not run while it is held.
                if (!saved) return false;
                ClearDirty(windowName);
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Saves each name from a snapshot of the dirty set and ignores each result; a window that
        /// fails to save stays in the set, which the close prompt checks afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveAllUnsaved()
        {
            var names = GetAllUnsavedWindowNames();
            foreach (var wName in names)
            {
                SaveWindowXml(wName, true, waitForMakeBec: false);
            }
        }

        /// <summary>
        /// Returns true when closing may proceed. With nothing unsaved, it returns at once without
        /// a prompt. Yes saves everything, Cancel refuses, and any other answer discards each
        /// window's custom data scope and clears its dirty flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShowCloseConfirmationDialog(string context)
        {
            var unsavedNames = GetAllUnsavedWindowNames();
            if (unsavedNames.Count == 0) return true;

            long nowTick = Environment.TickCount;
            // A second request within 500 ms repeats the previous answer stored in
            // lastCloseDialogAnswer instead of showing another dialog. A stored tick of 0 means no
            // dialog has been shown yet.
            if (nowTick - lastCloseDialogTick < 500 && lastCloseDialogTick != 0)
            {
                return lastCloseDialogAnswer;
            }
            // The tick is stored before the prompt is shown, so the 500 ms window is measured from
            // the start of this prompt, not from the answer.
            lastCloseDialogTick = nowTick;

            // The prompt text is a table string followed by all unsaved window names, joined with
            // a table separator.
            string joinedNames = string.Join(StringTable.StringTable.Lookup(43184), unsavedNames);
            var result = System.Windows.MessageBox.Show(
                StringTable.StringTable.Lookup(141156) + joinedNames,
                StringTable.StringTable.Lookup(141202),
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Exclamation
            );

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // The close goes on only when every window saved; one that failed stays dirty.
                SaveAllUnsaved();
                lastCloseDialogAnswer = GetAllUnsavedWindowNames().Count == 0;
                return lastCloseDialogAnswer;
            }
            else if (result == System.Windows.MessageBoxResult.Cancel)
            {
                lastCloseDialogAnswer = false;
                return false;
            }

            // The discard path walks the names captured before the prompt. A window that is no
            // longer loaded skips the custom data discard but still has its dirty flag cleared.
            foreach (var wName in unsavedNames)
            {
                WindowXmlData data = GetLoadedWindow(wName);
                if (data != null)
                {
                    CustomDataStore.DiscardScope(data.ProjectPath, data.WindowName);
                }
                ClearDirty(wName);
            }
            // The stored answer lets a repeat request within 500 ms skip the prompt and close as
            // well.
            lastCloseDialogAnswer = true;
            return true;
        }

        /// <summary>
        /// Single-window form of the close prompt. It returns true at once for a window with no
        /// unsaved changes, and otherwise keeps the same Yes, Cancel and other-answer rules.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShowSingleCloseConfirmationDialog(string windowName, string context)
        {
            if (!HasUnsavedChanges(windowName)) return true;

            long nowTick = Environment.TickCount;
            // This is a per-window 500 ms debounce. The previous answer for the window is kept in
            // closeDialogAnswers.
            if (closeDialogTicks.TryGetValue(windowName, out long prevTick))
            {
                if (nowTick - prevTick < 500)
                {
                    // Returns the answer stored by the earlier prompt for this window.
                    return closeDialogAnswers[windowName];
                }
            }
            // The tick is stored per window before the prompt is shown, so the debounce of one
            // window does not affect another.
            closeDialogTicks[windowName] = nowTick;

            var result = System.Windows.MessageBox.Show(
                StringTable.StringTable.Lookup(141156) + windowName,
                StringTable.StringTable.Lookup(141202),
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Exclamation
            );

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // The close goes on only when the save succeeded.
                closeDialogAnswers[windowName] = SaveWindowXml(windowName, true, waitForMakeBec: false);
                return closeDialogAnswers[windowName];
            }
            else if (result == System.Windows.MessageBoxResult.Cancel)
            {
                closeDialogAnswers[windowName] = false;
                return false;
            }
            
            // Discards the custom data scope and the dirty flag of this window only.
            WindowXmlData data = GetLoadedWindow(windowName);
            if (data != null)
            {
                CustomDataStore.DiscardScope(data.ProjectPath, data.WindowName);
            }
            ClearDirty(windowName);
            closeDialogAnswers[windowName] = true;
            return true;
        }
        /// <summary>
        /// A window that never recorded an edit has no stack and counts as having no undo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasUndo(string windowName)
        {
            return undoStacks.ContainsKey(windowName) && undoStacks[windowName].Count > 0;
        }
        /// <summary>
        /// A window with no redo stack counts as having no redo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasRedo(string windowName)
        {
            return redoStacks.ContainsKey(windowName) && redoStacks[windowName].Count > 0;
        }
        /// <summary>
        /// Same as the detailed overload, with the reported name and value dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Undo(string windowName)
        {
            string unused1, unused2;
            return Undo(windowName, out unused1, out unused2);
        }
        /// <summary>
        /// Reports the last entry that the list-returning Undo applied. Grouped property undos
        /// apply entries newest first, so this is the oldest entry of the group. Rect and structure
        /// undos return true with an empty list, so both outputs stay null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Undo(string windowName, out string propertyName, out string propertyValue)
        {
            propertyName = null;
            propertyValue = null;

            List<(string Name, string Value)> changes;
            if (!Undo(windowName, out changes))
                return false;

            if (changes.Count > 0)
            {
                propertyName = changes[changes.Count - 1].Name;
                propertyValue = changes[changes.Count - 1].Value;
            }
            return true;
        }
        /// <summary>
        /// Undoes the top entry of the window's undo stack, together with the consecutive entries
        /// that share its kind and nonzero group id, and moves the applied entries to the redo
        /// stack. The Last history fields are reset first, so callers see only this call's results,
        /// even when it fails. Returns false when there is nothing to undo, nothing could be
        /// applied, or on any exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Undo(string windowName, out List<(string Name, string Value)> appliedChanges)
        {
            appliedChanges = new List<(string Name, string Value)>();
            LastStructureHistoryChange = null;
            LastStructureHistoryChanges = new List<StructureHistoryChange>();
            LastControlRectHistoryChange = null;
            LastControlRectHistoryChanges = new List<ControlRectHistoryChange>();
            LastPropertyHistoryObjectName = null;
            LastWindowSnapshotHistory = false;
            try
            {
                if (!undoStacks.ContainsKey(windowName) || undoStacks[windowName].Count == 0)
                    return false;

                // The redo stack is created before any branch needs to push to it.
                if (!redoStacks.ContainsKey(windowName))
                    redoStacks[windowName] = new Stack<PropertyChange>();

                PropertyChange first = undoStacks[windowName].Pop();

                // A snapshot entry restores the whole window from OldWindowSnapshot. If restoring
                // fails, the entry goes back onto the undo stack, so the history is unchanged.
                if (first.Kind == PropertyChange.ChangeKind.WindowSnapshot)
                {
                    WindowXmlData snapshotTarget = GetLoadedWindow(windowName);
                    if (snapshotTarget != null && RestoreWindowSnapshot(snapshotTarget, first.OldWindowSnapshot))
                    {
                        redoStacks[windowName].Push(first);
                        LastPropertyHistoryObjectName = first.ObjectName;
                        LastWindowSnapshotHistory = true;
                        // The reported value is a fixed table string, not the snapshot content.
                        appliedChanges.Add((first.PropertyName, StringTable.StringTable.Lookup(136716)));
                        MarkDirty(windowName);
                        return true;
                    }

                    undoStacks[windowName].Push(first);
                    return false;
                }

                // A custom data entry reapplies OldData. The reported value is a table string when
                // that data is non-empty, and the empty string otherwise.
                if (first.Kind == PropertyChange.ChangeKind.CustomData)
                {
                    WindowXmlData targetWindowForData = GetLoadedWindow(windowName);
                    if (targetWindowForData != null && ApplyCustomData(targetWindowForData, first, first.OldData))
                    {
                        redoStacks[windowName].Push(first);
                        LastPropertyHistoryObjectName = first.ObjectName;
                        appliedChanges.Add((first.PropertyName, first.OldData != null && first.OldData.Length > 0 ? StringTable.StringTable.Lookup(136716) : string.Empty));
                        MarkDirty(windowName);
                        return true;
                    }

                    undoStacks[windowName].Push(first);
                    return false;
                }

                // Rect entries are undone by setting each control back to its old rectangle.
                if (first.Kind == PropertyChange.ChangeKind.ControlRect)
                {
                    List<PropertyChange> rectChanges = new List<PropertyChange> { first };
                    if (first.GroupId != 0)
                    {
                        // Gathering stops at the first entry that differs in kind or group id. For
                        // example, with entries from the top R(5), R(5), P(5), R(5), one undo
                        // takes the first two rect entries, and the last R(5) needs a later undo.
                        while (undoStacks[windowName].Count > 0 &&
                               undoStacks[windowName].Peek().Kind == PropertyChange.ChangeKind.ControlRect &&
                               undoStacks[windowName].Peek().GroupId == first.GroupId)
                        {
                            rectChanges.Add(undoStacks[windowName].Pop());
                        }
                    }

                    List<ControlRectHistoryChange> rectChangesApplied = new List<ControlRectHistoryChange>();
                    // Entries are applied in pop order, which is newest first.
                    foreach (var change in rectChanges)
                    {
                        // SetControlRect is called with the entry's OldValue. An entry that fails
                        // is not pushed to redo and is not put back on the undo stack.
                        if (SetControlRect(windowName, change.ControlName, change.OldValue))
                        {
                            redoStacks[windowName].Push(change);
                            rectChangesApplied.Add(new ControlRectHistoryChange { ControlName = change.ControlName, Rect = change.OldValue });
                        }
                    }

                    // When no entry was applied, it returns false without marking the window
                    // dirty.
                    if (rectChangesApplied.Count == 0)
                        return false;

                    LastControlRectHistoryChanges = rectChangesApplied;
                    // The single rect field holds the last applied entry, which is the oldest one
                    // of the group.
                    LastControlRectHistoryChange = rectChangesApplied[rectChangesApplied.Count - 1];
                    MarkDirty(windowName);
                    return true;
                }

                // Structure entries invert their change: a recorded creation is undone by removing
                // the element, and a deletion by inserting it again.
                if (first.Kind == PropertyChange.ChangeKind.ControlDeletion || first.Kind == PropertyChange.ChangeKind.ControlCreation)
                {
                    List<PropertyChange> structChanges = new List<PropertyChange> { first };
                    if (first.GroupId != 0)
                    {
                        while (undoStacks[windowName].Count > 0 &&
                               undoStacks[windowName].Peek().Kind == first.Kind &&
                               undoStacks[windowName].Peek().GroupId == first.GroupId)
                        {
                            structChanges.Add(undoStacks[windowName].Pop());
                        }
                    }

                    List<StructureHistoryChange> structChangesApplied = new List<StructureHistoryChange>();
                    foreach (var change in structChanges)
                    {
                        bool success = change.Kind == PropertyChange.ChangeKind.ControlCreation ? RemoveControlElement(windowName, change) : InsertControlElement(windowName, change);
                        if (success)
                        {
                            // When the entry carries a snapshot with RootXml, the whole window is
                            // then restored from it; the result of that restore is not checked.
                            if (change.OldWindowSnapshot?.RootXml != null)
                            {
                                WindowXmlData targetWindow = GetLoadedWindow(windowName);
                                if (targetWindow != null) RestoreWindowSnapshot(targetWindow, change.OldWindowSnapshot);
                            }
                            redoStacks[windowName].Push(change);
                            structChangesApplied.Add(CreateStructureChange(change));
                        }
                    }

                    if (structChangesApplied.Count == 0)
                        return false;

                    LastStructureHistoryChanges = structChangesApplied;
                    LastStructureHistoryChange = structChangesApplied[structChangesApplied.Count - 1];
                    MarkDirty(windowName);
                    return true;
                }

                // Plain property entries follow, grouped by the same consecutive kind and group id
                // rule.
                long groupId = first.GroupId;
                List<PropertyChange> changes = new List<PropertyChange> { first };

                if (groupId != 0)
                {
                    // Like the branches above, only consecutive entries of the same kind and group
                    // id are gathered.
                    while (undoStacks[windowName].Count > 0 && undoStacks[windowName].Peek().Kind == first.Kind && undoStacks[windowName].Peek().GroupId == groupId)
                    {
                        changes.Add(undoStacks[windowName].Pop());
                    }
                }

                WindowXmlData targetWindowState = GetLoadedWindow(windowName);
                if (targetWindowState == null) return false;

                bool anyApplied = false;
                foreach (var changeObj in changes)
                {
                    // Each entry moves to redo before it is applied, so it sits there even when
                    // its value cannot be converted or its target cannot be resolved.
                    redoStacks[windowName].Push(changeObj);
                    
                    // ConvertPropertyValue turns the text OldValue into bytes according to
                    // PropertyType. A null result skips the entry.
                    byte[] valueBytes = ConvertPropertyValue(changeObj.PropertyType, changeObj.OldValue);
                    
                    string originalObjectName;
                    string nativePropertyName;
                    if (valueBytes != null && TryResolveTarget(targetWindowState, changeObj, out originalObjectName, out nativePropertyName))
                    {
                        // TryResolveTarget supplies the object and native property name, and
                        // ApplyPropertyChange receives them along with the index, the bytes and
                        // the text old value.
                        ApplyPropertyChange(nativePropertyName, originalObjectName, changeObj.PropertyIndex, valueBytes, changeObj.PropertyName, changeObj.OldValue, false, windowName);
                        // After the loop, this holds the object of the last applied entry.
                        LastPropertyHistoryObjectName = originalObjectName;
                        appliedChanges.Add((changeObj.PropertyName, changeObj.OldValue));
                        anyApplied = true;
                    }
                }

                // Window bounds are applied again only when the last applied object is the window
                // itself and some entry in the group names a StructuredPanelItemsProperty.
                if (anyApplied && string.Equals(LastPropertyHistoryObjectName, windowName, StringComparison.Ordinal))
                {
                    if (changes.Any(x => StructuredPanelItemsProperty.IsPropertyName(x.PropertyName)))
                    {
                        ApplyWindowBounds(targetWindowState);
                    }
                }

                // The window is marked dirty only when at least one entry was applied.
                if (anyApplied)
                    MarkDirty(windowName);
                return anyApplied;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Same as the detailed overload, with the reported name and value dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Redo(string windowName)
        {
            string unused1, unused2;
            return Redo(windowName, out unused1, out unused2);
        }
        /// <summary>
        /// Reports the last entry of the list that the list-returning Redo fills, leaving both
        /// outputs null when that list is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Redo(string windowName, out string propertyName, out string propertyValue)
        {
            propertyName = null;
            propertyValue = null;

            List<(string Name, string Value)> changes;
            if (!Redo(windowName, out changes))
                return false;

            if (changes.Count > 0)
            {
                propertyName = changes[changes.Count - 1].Name;
                propertyValue = changes[changes.Count - 1].Value;
            }
            return true;
        }
    }
}
