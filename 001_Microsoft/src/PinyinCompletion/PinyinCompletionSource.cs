/*
 * Supplies completion sets for one text buffer to a Visual Studio completion session and rewrites
 * the committed text afterwards. AugmentCompletionSession subscribes to the session's events, then
 * rebuilds or swaps the sets. If text before the trigger point or before a set's span matches one
 * of three looked-up markers, sets that hold CJK items become FilteredCompletionSet. Otherwise
 * items whose display text matches a snippet shortcut get the snippet title as a suffix. While the
 * user moves through the list, the selected item's text and span are stored in instance fields,
 * and on commit that span is overwritten with the stored text. Static helpers, also exposed to
 * other components, turn Chinese text into cached initial and full-pinyin keys using a
 * char-to-readings map from an embedded resource, and snippet titles are loaded once under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CompletionFiltering;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PinyinCompletion
{
    /// <summary>
    /// 补全数据源 - 每个文本缓冲区创建一个实例
    /// </summary>
    internal sealed class PinyinCompletionSource : ICompletionSource, IDisposable
    {
        /// <summary>
        /// Buffer whose current snapshot is read for trigger detection and which is edited on
        /// commit.
        /// </summary>
        private readonly ITextBuffer _textBuffer;
        /// <summary>
        /// Set only by Dispose; once true, AugmentCompletionSession returns at once, but handlers
        /// already attached to a live session keep running.
        /// </summary>
        private bool _disposed;
        
        // 当前会话跟踪 - 用于在用户选中补全项时替换原始文本
        // 注意：本补全源是 per-buffer 的，不是 per-completion-set 的
        private string _currentSelectedText;
        /// <summary>
        /// Tracking span of the selected set, mapped to the snapshot current at commit time so that
        /// edits made after selection shift it.
        /// </summary>
        private ITrackingSpan _currentApplicableTo;
        /// <summary>
        /// Holds only the most recently augmented session, because one instance serves every
        /// session on the buffer; a new session overwrites it, and TrackCompletionSelection ignores
        /// events while it is null or dismissed.
        /// </summary>
        private ICompletionSession _currentSession;
        /// <summary>
        /// Reset to false together with the other tracking fields on commit and on dismiss.
        /// </summary>
        private bool _isTranslatorMode; // 是否是翻译补全会话
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PinyinCompletionSource(ITextBuffer textBuffer)
        {
            // No events are hooked here; subscriptions happen per session in
            // AugmentCompletionSession.
            _textBuffer = textBuffer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            if (_disposed)
                return;
            
            // Exceptions are swallowed, so completionSets keeps whatever replacements were made
            // before the throw, and handlers subscribed before it stay attached.
            try
            {
                // 保存会话引用
                _currentSession = session;
                
                // 订阅 CompletionSet 的选择变化事件
                session.SelectedCompletionSetChanged += OnSelectedCompletionSetChanged;
                
                // 订阅 Committed 事件
                session.Committed += OnSessionCommitted;
                
                // Cancel/Dismiss 事件只需要清除跟踪状态，不需要替换
                session.Dismissed += OnSessionDismissed;
                
                // 订阅当前 CompletionSet 的 SelectionStatusChanged
                if (session.SelectedCompletionSet != null)
                {
                    // SelectedCompletionSetChanged fires only on later switches, so the set
                    // selected now is hooked here; OnSelectedCompletionSetChanged moves this
                    // subscription when the selection changes.
                    session.SelectedCompletionSet.SelectionStatusChanged += OnSelectionStatusChanged;
                }
                
                // 检测翻译触发
                bool isTranslator = DetectTranslatorTrigger(session, completionSets);
                
                // 整行以 # 开头时跳过处理
                var triggerPoint = session.GetTriggerPoint(_textBuffer);
                // The '#' check runs after the subscriptions, so on such a line the session is
                // still tracked and commit still rewrites the span; only the sets are left
                // unchanged.
                if (triggerPoint is not null)
                {
                    var snap = _textBuffer.CurrentSnapshot;
                    int triggerPos = triggerPoint.GetPosition(snap);
                    var lineText = snap.GetLineFromPosition(triggerPos).GetText();
                    // TrimStart with an empty array trims white space, so a line such as "   #x"
                    // counts as starting with '#'.
                    var trimmedLine = lineText.TrimStart(Array.Empty<char>());
                    if (trimmedLine.StartsWith("#"))
                    {
                        return;
                    }
                }
                
                // 遍历所有 CompletionSet：按需替换
                for (int i = 0; i < completionSets.Count; i++)
                {
                    var currentSet = completionSets[i];
                    
                    // 翻译模式：含中文项的补全集改用过滤补全集
                    if (isTranslator)
                    {
                        // A set is swapped only if at least one item holds a CJK character; the
                        // new set gets the same completions and builders, and a CompletionSet2's
                        // filters are not passed on.
                        if (currentSet.Completions.Any(c => ContainsChinese(c.DisplayText)))
                        {
                            var newSet = new FilteredCompletionSet(
                                currentSet.Moniker,
                                currentSet.DisplayName,
                                currentSet.ApplicableTo,
                                currentSet.Completions,
                                currentSet.CompletionBuilders);
                            
                            // Removing and inserting at the same index keeps the set order and the
                            // count unchanged, so the loop index stays valid.
                            completionSets.RemoveAt(i);
                            completionSets.Insert(i, newSet);
                        }
                    }
                    else
                    {
                        // 正常处理：替换补全列表
                        var result = TransformCompletions(currentSet.Completions);
                        var transformedCompletions = result.Item1;
                        bool wasTransformed = result.Item2;
                        
                        // 检查是否包含中文项
                        bool containsChinese = transformedCompletions.Any(c => ContainsChinese(c.DisplayText));
                        
                        // Both flags are already computed, so the non-short-circuit '|' only
                        // combines them. A set is rebuilt if any suffix was attached or any CJK
                        // item exists. Items with empty display text are dropped only when the set
                        // is rebuilt; otherwise the original set stays as it was.
                        if (wasTransformed | containsChinese)
                        {
                            // 创建新的补全集合
                            CompletionSet newCompletionSet;
                            
                            // CompletionSet2 is rebuilt as CompletionSet2 with its Filters so that
                            // filter buttons survive the replacement.
                            if (currentSet is CompletionSet2 set2)
                            {
                                newCompletionSet = new CompletionSet2(
                                    currentSet.Moniker,
                                    currentSet.DisplayName,
                                    currentSet.ApplicableTo,
                                    transformedCompletions,
                                    currentSet.CompletionBuilders,
                                    set2.Filters);
                            }
                            else
                            {
                                newCompletionSet = new CompletionSet(
                                    currentSet.Moniker,
                                    currentSet.DisplayName,
                                    currentSet.ApplicableTo,
                                    transformedCompletions,
                                    currentSet.CompletionBuilders);
                            }
                            
                            completionSets.RemoveAt(i);
                            completionSets.Insert(i, newCompletionSet);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败，使用原始补全列表
            }
        }

        /// <summary>
        /// 处理 CompletionSet 切换事件
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSelectedCompletionSetChanged(object sender, ValueChangedEventArgs<CompletionSet> e)
        {
            // Moves the SelectionStatusChanged subscription from the old set to the new one, so
            // only the selected set is observed. It then records the new set's selection at once,
            // without waiting for its first status change.
            try
            {
                if (e.OldValue is not null)
                {
                    e.OldValue.SelectionStatusChanged -= OnSelectionStatusChanged;
                }
                
                if (e.NewValue is not null)
                {
                    e.NewValue.SelectionStatusChanged += OnSelectionStatusChanged;
                    TrackCompletionSelection();
                }
            }
            catch
            {
                // 静默失败
            }
        }
        
        /// <summary>
        /// 处理选择状态变化事件
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSelectionStatusChanged(object sender, ValueChangedEventArgs<CompletionSelectionStatus> e)
        {
            try
            {
                TrackCompletionSelection();
            }
            catch
            {
                // 静默失败
            }
        }
        
        /// <summary>
        /// 跟踪当前选择的补全项
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackCompletionSelection()
        {
            // Events that arrive after commit or dismiss, or for a session already closed, leave
            // the stored values untouched.
            if (_currentSession is null || _currentSession.IsDismissed)
                return;
            
            var selectedSet = _currentSession.SelectedCompletionSet;
            var selectionStatus = selectedSet?.SelectionStatus;
            
            // Only a fully selected item is recorded; a status with IsSelected false has no else
            // branch, so the previously recorded text and span remain.
            if (selectionStatus != null && selectionStatus.IsSelected && selectionStatus.Completion != null)
            {
                var completion = selectionStatus.Completion;
                
                // InsertionText wins whenever it is non-null. An empty InsertionText is stored as
                // is, and OnSessionCommitted then skips the edit because of its IsNullOrEmpty
                // check.
                _currentSelectedText = completion.InsertionText ?? completion.DisplayText;
                _currentApplicableTo = selectedSet.ApplicableTo;
                
                // 如果选中的是翻译项（描述以"翻译"开头），设置 _isTranslatorMode = true
                _isTranslatorMode = completion.Description != null && completion.Description.StartsWith("翻译");
            }
        }
        
        /// <summary>
        /// 会话提交时，如果用户选择了补全项，替换原始文本为选择的文本
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSessionCommitted(object sender, EventArgs e)
        {
            try
            {
                // All handlers are detached from the committing session first, so events it raises
                // later do not reach this instance.
                var session = sender as ICompletionSession;
                
                // 取消事件订阅
                if (session is not null)
                {
                    if (session.SelectedCompletionSet is not null)
                    {
                        session.SelectedCompletionSet.SelectionStatusChanged -= OnSelectionStatusChanged;
                    }
                    session.SelectedCompletionSetChanged -= OnSelectedCompletionSetChanged;
                    session.Committed -= OnSessionCommitted;
                    session.Dismissed -= OnSessionDismissed;
                }
                
                // Nothing was ever fully selected, or the set had no span: the buffer is left as
                // the commit produced it.
                if (string.IsNullOrEmpty(_currentSelectedText) || _currentApplicableTo is null)
                    return;
                
                var snapshot = _textBuffer.CurrentSnapshot;
                // The span is resolved against the snapshot current at commit time, so whatever it
                // covers by then is what gets replaced.
                var applicableSpan = _currentApplicableTo.GetSpan(snapshot);
                
                using (var edit = _textBuffer.CreateEdit())
                {
                    // A single edit replaces the whole mapped span with the recorded text; for
                    // example, a span covering "ab" becomes the recorded "xyz".
                    edit.Replace(applicableSpan.Span, _currentSelectedText);
                    edit.Apply();
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
            finally
            {
                // The finally block clears the state on every path, including the early return and
                // a failed edit, so the next session starts empty.
                _currentSelectedText = null;
                _currentApplicableTo = null;
                _currentSession = null;
                _isTranslatorMode = false;
            }
        }
        
        /// <summary>
        /// 会话取消时，清除跟踪状态（不替换）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSessionDismissed(object sender, EventArgs e)
        {
            try
            {
                // Detaches the same handlers as OnSessionCommitted but makes no edit; only the
                // tracking state is cleared.
                var session = sender as ICompletionSession;
                
                // 取消事件订阅
                if (session is not null)
                {
                    if (session.SelectedCompletionSet is not null)
                    {
                        session.SelectedCompletionSet.SelectionStatusChanged -= OnSelectionStatusChanged;
                    }
                    session.SelectedCompletionSetChanged -= OnSelectedCompletionSetChanged;
                    session.Committed -= OnSessionCommitted;
                    session.Dismissed -= OnSessionDismissed;
                }
                
                _currentSelectedText = null;
                _currentApplicableTo = null;
                _currentSession = null;
                _isTranslatorMode = false;
            }
            catch
            {
                // 静默失败
            }
        }

        /// <summary>
        /// 检测翻译触发 - 触发点或补全范围前出现翻译触发标记时返回 true
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DetectTranslatorTrigger(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            // Two checks run in order. First, the up to three characters ending at the trigger
            // point are tested with EndsWith against three looked-up strings. Then, for each set,
            // the two characters and the one character just before its span start are tested for
            // equality. The first match returns true, and any exception returns false.
            try
            {
                // 检查触发文本
                var snapshot = _textBuffer.CurrentSnapshot;
                var triggerPoint = session.GetTriggerPoint(_textBuffer);
                if (triggerPoint is not null)
                {
                    int pos = triggerPoint.GetPosition(snapshot);
                    // Position 0 has no preceding text. Otherwise the window is clamped at the
                    // buffer start: pos 1 gives start 0 and length 1, and pos 5 gives start 2 and
                    // length 3.
                    if (pos >= 1)
                    {
                        int start = Math.Max(0, pos - 3);
                        int len = pos - start;
                        string text = snapshot.GetText(start, len);
                        
                        // 检查触发后缀
                        if (text.EndsWith(StringTable.StringTable.Lookup(852)) ||
                            text.EndsWith(StringTable.StringTable.Lookup(112486)) ||
                            text.EndsWith(StringTable.StringTable.Lookup(308)))
                        {
                            return true;
                        }
                    }
                }
                
                // 检查 applicableTo 之前的文本
                foreach (var completionSet in completionSets)
                {
                    var applicableTo = completionSet.ApplicableTo;
                    if (applicableTo is not null)
                    {
                        var span = applicableTo.GetSpan(snapshot);
                        // A span starting at position 1 can only pass the one-character check
                        // below; position 0 passes neither.
                        if (span.Start.Position >= 2)
                        {
                            string textBefore = snapshot.GetText(span.Start.Position - 2, 2);
                            
                            // 检查 applicableTo 之前的两个字符
                            if (textBefore == StringTable.StringTable.Lookup(112486) || textBefore == StringTable.StringTable.Lookup(308))
                            {
                                return true;
                            }
                        }
                        
                        if (span.Start.Position >= 1)
                        {
                            string boundaryChar = snapshot.GetText(span.Start.Position - 1, 1);
                            if (boundaryChar == StringTable.StringTable.Lookup(852))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 静默失败
            }
            
            return false;
        }
        
        #region 性能优化 - 拼音键缓存
        
        /// <summary>
        /// Static, so shared by every buffer. It is keyed by exact text, never evicted, and stores
        /// the list instances handed back to callers.
        /// </summary>
        private static readonly Dictionary<string, (List<string> Initials, List<string> FullPinyins)> ReadingKeyCache = 
            new Dictionary<string, (List<string>, List<string>)>();
        
        /// <summary>
        /// 获取中文文本的拼音首字母键和全拼键（带缓存）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (List<string> Initials, List<string> FullPinyins) GetCachedReadingKeys(string chineseText)
        {
            // 先从缓存获取
            if (ReadingKeyCache.TryGetValue(chineseText, out var cached))
            {
                // A cache hit returns the same lists stored on the first call, so changes a caller
                // makes to them are visible on later calls.
                return cached;
            }
            
            // 计算并缓存
            var initials = GetPinyinInitials(chineseText);
            var fullPinyins = GetFullPinyins(chineseText);
            
            // 去重 + 限制数量
            var deduplicatedInitials = new List<string>();
            var seenInitials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var initialsKey in initials)
            {
                // At most five distinct keys are kept, taken in the order GetPinyinInitials
                // produced them; empty candidates are skipped without counting.
                if (deduplicatedInitials.Count >= 5)
                    break;
                if (string.IsNullOrEmpty(initialsKey))
                    continue;
                // Initials are uppercased and compared ignoring case, so candidates "zg" and "ZG"
                // both yield the single key "ZG".
                var key = initialsKey.ToUpper();
                if (seenInitials.Add(key))
                {
                    deduplicatedInitials.Add(key);
                }
            }
            
            var deduplicatedFullPinyins = new List<string>();
            var seenFullPinyins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fullPinyin in fullPinyins)
            {
                if (deduplicatedFullPinyins.Count >= 5)
                    break;
                if (string.IsNullOrEmpty(fullPinyin))
                    continue;
                // The casing is applied before the duplicate check. For a hypothetical text whose
                // one mapped character reads "li", followed by 'x', the candidate "lix" becomes
                // the key "Lix".
                var key = ApplySyllableCasing(chineseText, fullPinyin);
                if (seenFullPinyins.Add(key))
                {
                    deduplicatedFullPinyins.Add(key);
                }
            }
            
            var result = (deduplicatedInitials, deduplicatedFullPinyins);
            ReadingKeyCache[chineseText] = result;
            return result;
        }
        
        #endregion

        /// <summary>
        /// 转换补全列表 - 为有对应代码片段的项附加片段标题，同时返回是否有变更
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private (List<Completion>, bool) TransformCompletions(IList<Completion> completions)
        {
            // 预分配容量
            var transformed = new List<Completion>(completions.Count);
            // Returns every non-empty item in input order, plus a flag that is true if any item
            // matched a snippet shortcut.
            bool wasTransformed = false;
            
            // 获取片段快捷方式 → 标题
            var snippetTitles = GetSnippetTitles();
            
            foreach (var completion in completions)
            {
                // 跳过空项
                if (string.IsNullOrEmpty(completion.DisplayText))
                    continue;
                
                string snippetTitle;
                
                // Items that hold CJK characters never get a snippet suffix. The lookup ignores
                // case because the title dictionary is built with OrdinalIgnoreCase.
                if (!ContainsChinese(completion.DisplayText) && snippetTitles is not null && 
                    snippetTitles.TryGetValue(completion.DisplayText, out snippetTitle))
                {
                    // 创建富补全项，在后缀中显示片段标题
                    // 保持原始图标不变
                    var richCompletion = completion as Completion4;
                    // A plain Completion that matches is kept unchanged but still sets
                    // wasTransformed, which is enough to make AugmentCompletionSession rebuild the
                    // set.
                    if (richCompletion is not null)
                    {
                        // The copy keeps the display text, insertion text, description and icon;
                        // the title is passed as the last argument, with null in the argument
                        // before it.
                        var richItem = new Completion4(
                            richCompletion.DisplayText, 
                            richCompletion.InsertionText, 
                            richCompletion.Description,
                            richCompletion.IconMoniker,
                            richCompletion.IconAutomationText, 
                            null, 
                            snippetTitle);
                        transformed.Add(richItem);
                    }
                    else
                    {
                        // 如果不是 Completion4，保留原始 Completion
                        transformed.Add(completion);
                    }
                    wasTransformed = true;
                }
                else
                {
                    // 无对应片段标题，保持原样
                    transformed.Add(completion);
                    ContainsChinese(completion.DisplayText);
                }
            }
            
            return (transformed, wasTransformed);
        }

        /// <summary>
        /// 创建翻译补全项
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Completion CreateTranslatedCompletion(string displayText, string insertionText, Completion original, Completion4 richOriginal)
        {
            // The description is a looked-up prefix followed by the insertion text. Only the
            // Completion4 branch also gets a suffix, built from the insertion text between two
            // looked-up strings; the plain branch reuses the original IconSource.
            if (richOriginal is not null)
            {
                return new Completion4(
                    displayText,
                    insertionText,
                    StringTable.StringTable.Lookup(112610) + insertionText,
                    richOriginal.IconMoniker,
                    original.IconAutomationText,
                    null,
                    StringTable.StringTable.Lookup(53108) + insertionText + StringTable.StringTable.Lookup(102920));
            }
            
            return new Completion(
                displayText,
                insertionText,
                StringTable.StringTable.Lookup(112610) + insertionText,
                original.IconSource,
                original.IconAutomationText);
        }

        /// <summary>
        /// 检查文本是否包含中文字符（供其他组件使用）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsChineseText(string text)
        {
            // Thin wrapper over ContainsChinese for other components; it applies the same range
            // rule.
            return ContainsChinese(text);
        }

        /// <summary>
        /// 获取中文文本的拼音首字母键和全拼键（供其他组件使用）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static (List<string> Initials, List<string> FullPinyins) GetReadingKeys(string chineseText)
        {
            // Thin wrapper for other components, returning the cached lists themselves.
            return GetCachedReadingKeys(chineseText);
        }

        /// <summary>
        /// 检查文本是否包含中文字符（基本 CJK 统一表意文字 U+4E00-U+9FFF）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ContainsChinese(string text)
        {
            // The text must not be null. Only U+4E00 to U+9FFF counts, so characters outside that
            // block are not treated as Chinese, while one such character anywhere makes the whole
            // text count.
            foreach (char c in text)
            {
                if (c >= '\u4E00' && c <= '\u9FFF')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 加载汉字→拼音映射表（从嵌入资源加载）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dictionary<char, List<string>> LoadPinyinMap()
        {
            // Each line is read as a character, a tab and a reading; any further tab-separated
            // fields are ignored. Several lines for the same character add several readings in
            // file order, without duplicates. If the resource is missing the map is empty, and a
            // read failure keeps whatever was parsed before it. The static PinyinMap field is
            // filled from this method once, when the class's statics are initialized.
            var map = new Dictionary<char, List<string>>();
            
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "BEVC++19.chinese_pinyin.txt";
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is null)
                    return map;
                
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    var parts = line.Split('\t');
                    // Lines without a tab, or whose first field is not exactly one character, are
                    // skipped.
                    if (parts.Length < 2 || parts[0].Length != 1)
                        continue;
                    
                    char c = parts[0][0];
                    // Trim also removes a trailing '\r' or spaces, so readings compare cleanly
                    // with generated pinyin.
                    var pinyin = parts[1].Trim();
                    
                    if (!map.ContainsKey(c))
                        map[c] = new List<string>();
                    
                    if (!map[c].Contains(pinyin))
                        map[c].Add(pinyin);
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
            
            return map;
        }

        // 汉字 → 拼音列表 映射（从嵌入资源加载）
        // 同一汉字可有多行读音（多音字）
        private static readonly Dictionary<char, List<string>> PinyinMap = LoadPinyinMap();

        #region 性能优化 - 动态拼音候选

        /// <summary>
        /// 为文本动态生成全拼候选列表
        /// 逐字累积，多音字完全展开（笛卡尔积）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> GetFullPinyins(string chineseText)
        {
            // Starts from one empty prefix. Each mapped character multiplies the candidates by its
            // reading count, an unmapped character in U+4E00 to U+9FFF appends ".", and any other
            // character is appended as is. For "a", then a mapped character with readings r1 and
            // r2, then "b", the result is "ar1b" and "ar2b". Empty text yields a single empty
            // string.
            var results = new List<string> { "" };

            foreach (char c in chineseText)
            {
                if (PinyinMap.TryGetValue(c, out var pinyins))
                {
                    // 是汉字，获取其拼音列表（可能包含多音字）
                    var newResults = new List<string>();
                    foreach (var prefix in results)
                    {
                        foreach (var p in pinyins)
                        {
                            newResults.Add(prefix + p);
                        }
                    }
                    results = newResults;
                }
                else if (c >= '\u4E00' && c <= '\u9FFF')
                {
                    // 未知汉字，添加占位符
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] += ".";
                    }
                }
                else
                {
                    // 非汉字字符，直接追加
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] += c.ToString();
                    }
                }

                // 安全限制：防止指数级爆炸
                if (results.Count > 50)
                {
                    // Trimming after each character keeps the first 50 candidates, so later
                    // characters only expand those; they come from the first readings of earlier
                    // characters.
                    results = results.GetRange(0, 50);
                }
            }
            return results;
        }

        /// <summary>
        /// 按原中文文本的字划分全拼，每个音节首字母大写
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ApplySyllableCasing(string chineseText, string pinyin)
        {
            if (string.IsNullOrEmpty(pinyin))
                return pinyin;
            
            // Walks the original text and the pinyin in step; position is the index reached in the
            // pinyin.
            var sb = new StringBuilder();
            int position = 0;
            
            foreach (char c in chineseText)
            {
                // Only characters with map entries consume a whole syllable. Any other character
                // consumes exactly one character of the pinyin and copies it unchanged, which
                // keeps the "." placeholder and ASCII characters aligned with the output of
                // GetFullPinyins.
                if (c >= '\u4E00' && c <= '\u9FFF' && PinyinMap.TryGetValue(c, out var readings))
                {
                    // 找到与当前位置匹配的读音
                    string matched = null;
                    // Readings are tried in map order, so the first that matches at position wins,
                    // even when a longer reading would also match.
                    foreach (var reading in readings)
                    {
                        if (position + reading.Length <= pinyin.Length &&
                            pinyin.Substring(position, reading.Length).Equals(reading, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = reading;
                            break;
                        }
                    }
                    
                    if (matched != null)
                    {
                        // The first letter is uppercased and the rest is copied from the map's
                        // reading. The pinyin advances by the reading's length, so each syllable
                        // starts with a capital letter.
                        sb.Append(char.ToUpper(matched[0]));
                        sb.Append(matched.Substring(1));
                        position += matched.Length;
                    }
                    else if (position < pinyin.Length)
                    {
                        // With no matching reading, only one character is consumed and uppercased,
                        // so later characters stay aligned one to one.
                        sb.Append(char.ToUpper(pinyin[position]));
                        position++;
                    }
                }
                else if (position < pinyin.Length)
                {
                    sb.Append(pinyin[position]);
                    position++;
                }
            }
            
            if (position < pinyin.Length)
            {
                // Any pinyin left after the text is used up is appended unchanged.
                sb.Append(pinyin.Substring(position));
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// 为文本动态生成拼音首字母候选列表
        /// 多音字按不同首字母展开，字母转为小写
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> GetPinyinInitials(string chineseText)
        {
            // Uses the same expansion scheme as GetFullPinyins, but a mapped character contributes
            // the distinct lowercase first letters of its readings. A hypothetical character read
            // "chang" or "zhang" doubles the candidates with 'c' and 'z', while readings that
            // share an initial add no extra branch.
            var results = new List<string> { "" };

            foreach (char c in chineseText)
            {
                if (PinyinMap.TryGetValue(c, out var pinyins))
                {
                    // 收集该字所有读音的首字母
                    var initials = new HashSet<char>();
                    foreach (var p in pinyins)
                    {
                        initials.Add(char.ToLower(p[0]));
                    }
                    
                    var newResults = new List<string>(results.Count * initials.Count);
                    foreach (var prefix in results)
                    {
                        foreach (var initial in initials)
                        {
                            newResults.Add(prefix + initial.ToString());
                        }
                    }
                    results = newResults;
                }
                else if (c >= '\u4E00' && c <= '\u9FFF')
                {
                    // 未知汉字，添加占位符
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] += ".";
                    }
                }
                else if (char.IsLetter(c))
                {
                    // 字母转为小写追加
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] += char.ToLower(c).ToString();
                    }
                }
                else
                {
                    // 其他字符直接追加
                    for (int i = 0; i < results.Count; i++)
                    {
                        results[i] += c.ToString();
                    }
                }

                // 安全限制：防止指数级爆炸
                if (results.Count > 50)
                {
                    // The same cap of 50 as in GetFullPinyins, applied after each character.
                    results = results.GetRange(0, 50);
                }
            }
            return results;
        }

        #endregion
        
        #region 静态片段标题表（线程安全缓存）
        
        // 线程安全的懒加载词典缓存
        private static Dictionary<string, string> _cachedSnippetTitles;
        /// <summary>
        /// Written only after _cachedSnippetTitles is assigned inside the lock, so any reader that
        /// sees true also finds the dictionary set.
        /// </summary>
        private static bool _snippetTitlesInitialized;
        private static readonly object _snippetTitlesLock = new object();
        
        /// <summary>
        /// 获取代码片段标题表（外部调用入口）
        /// 返回格式: { "快捷方式": "标题" }
        /// 线程安全单例初始化
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Dictionary<string, string> GetSnippetTitles()
        {
            // The fast path runs without the lock. The result is loaded once per process and
            // shared by all buffers, and an empty dictionary from a failed load is kept for the
            // rest of the process.
            if (_snippetTitlesInitialized)
                return _cachedSnippetTitles;
            
            lock (_snippetTitlesLock)
            {
                // Re-checked inside the lock so that threads queued on it do not load a second
                // time.
                if (_snippetTitlesInitialized)
                    return _cachedSnippetTitles;
                    
                _cachedSnippetTitles = LoadSnippetTitles();
                _snippetTitlesInitialized = true;
            }
            
            return _cachedSnippetTitles;
        }
        
        /// <summary>
        /// 内部加载逻辑 - 从 Visual Studio 代码片段管理器读取片段快捷方式和标题
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dictionary<string, string> LoadSnippetTitles()
        {
            // Keys compare with OrdinalIgnoreCase, which is what makes the lookup in
            // TransformCompletions ignore case.
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // 使用 IVsTextManager 获取文本片段管理器
                var textManager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
                if (textManager is null)
                {
                    return dictionary;
                }

                // 获取 IVsTextManager2 以访问更多方法
                var textManager2 = textManager as IVsTextManager2;
                if (textManager2 is null)
                {
                    return dictionary;
                }

                // 获取文本片段管理器
                IVsExpansionManager expansionManager;
                textManager2.GetExpansionManager(out expansionManager);

                if (expansionManager is null)
                {
                    return dictionary;
                }

                // 枚举所有文本片段
                Guid languageGuid = new Guid(StringTable.StringTable.Lookup(112624));
                IVsExpansionEnumeration enumerator;
                // Requests shortcut entries, with no type filter, entries of no type included and
                // duplicates excluded.
                expansionManager.EnumerateExpansions(
                    languageGuid, 
                    1, 
                    null,  // 无类型过滤
                    0,
                    1,
                    0,
                    out enumerator);

                if (enumerator is null)
                {
                    return dictionary;
                }

                // 获取片段数量
                uint count;
                enumerator.GetCount(out count);

                // 分配内存并读取片段
                VsExpansion expansion = default(VsExpansion);
                int expansionSize = Marshal.SizeOf(expansion);
                // A single unmanaged buffer the size of VsExpansion receives each entry in turn;
                // the finally block frees it even if enumeration throws.
                IntPtr expansionPtr = Marshal.AllocCoTaskMem(expansionSize);
                
                try
                {
                    for (uint i = 0; i < count; i++)
                    {
                        uint fetched;
                        // One entry is fetched per call; when fetched is 0 the pass is skipped,
                        // and the loop still ends after count steps.
                        enumerator.Next(1, new[] { expansionPtr }, out fetched);
                        
                        if (fetched > 0)
                        {
                            expansion = (VsExpansion)Marshal.PtrToStructure(expansionPtr, typeof(VsExpansion));
                            
                            if (!string.IsNullOrEmpty(expansion.shortcut) && !string.IsNullOrEmpty(expansion.title))
                            {
                                // Entries without a shortcut or a title are skipped, and a later
                                // entry with the same shortcut, ignoring case, replaces the
                                // earlier title.
                                dictionary[expansion.shortcut] = expansion.title;
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(expansionPtr);
                }
            }
            catch (Exception)
            {
                // 静默失败 - 不影响正常的补全功能
            }

            return dictionary;
        }
        
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Only the flag is set; handlers attached to sessions are not removed here.
            _disposed = true;
        }
    }
}
