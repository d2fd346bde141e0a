using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PinyinCompletion;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;

namespace CompletionFiltering
{
    /// <summary>
    /// 自定义 CompletionSet：把被默认过滤掉、但读音键与输入匹配的中文条目重新注入补全列表，
    /// 并按匹配分数选择最佳项
    /// </summary>
    internal sealed class FilteredCompletionSet : CompletionSet
    {
        /// <summary>
        /// Snapshot of the full list taken at construction. Filter re-injects entries only from
        /// this copy, so entries added to WritableCompletions later are never brought back.
        /// </summary>
        private readonly List<Completion> _originalCompletions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FilteredCompletionSet(string moniker, string displayName,
                                   ITrackingSpan applicableTo,
                                   IEnumerable<Completion> completions,
                                   IEnumerable<Completion> completionBuilders)
            : base(moniker, displayName, applicableTo, completions, completionBuilders)
        {
            // 保存原始补全列表副本，用于后续动态过滤重新注入
            _originalCompletions = new List<Completion>(this.Completions);
        }

        /// <summary>
        /// 默认 Filter 会把与输入前缀不匹配的条目过滤掉，
        /// 这里把读音键匹配的中文条目重新注入。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Filter()
        {
            // base.Filter must run first: it narrows the Completions view by prefix, and the view
            // is then widened below by what that narrowing hid.
            base.Filter();
            try
            {
                var applicableText = ApplicableTo?.GetText(ApplicableTo.TextBuffer.CurrentSnapshot);
                if (string.IsNullOrEmpty(applicableText))
                    return;

                // WritableCompletions keeps every entry; only the Completions view is filtered, so
                // the view is filtered again to what it shows plus the entries matched here.
                var existing = new HashSet<Completion>(this.Completions);
                foreach (var c in _originalCompletions)
                {
                    if (!existing.Contains(c) && PinyinCompletionSource.IsChineseText(c.DisplayText) && IsMatch(c.DisplayText, applicableText))
                        existing.Add(c);
                }
                (this.Completions as FilteredObservableCollection<Completion>)?.Filter(existing.Contains);
            }
            catch (Exception)
            {
                // 忽略异常
            }
        }

        /// <summary>
        /// 选择最佳匹配：已选中且以输入开头的项保持不变，
        /// 否则在中文条目中选择匹配分数最高的一项
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SelectBestMatch()
        {
            base.SelectBestMatch();
            try
            {
                var applicableText = ApplicableTo?.GetText(ApplicableTo.TextBuffer.CurrentSnapshot);
                if (string.IsNullOrEmpty(applicableText)) return;

                var status = this.SelectionStatus;
                // A selection that already starts with the typed text, ignoring case, is kept.
                // Only otherwise is a Chinese entry chosen by score.
                if (status?.Completion != null && status.IsSelected)
                {
                    var selectedText = status.Completion.DisplayText ?? "";
                    if (selectedText.StartsWith(applicableText, StringComparison.OrdinalIgnoreCase))
                        return;
                }

                Completion bestMatch = null;
                // Starting at 0 means an entry scoring 0 never wins. Because the comparison is
                // strict, a tie keeps the earliest entry in list order.
                int bestScore = 0;

                foreach (var completion in this.WritableCompletions)
                {
                    var displayText = completion.DisplayText;
                    if (!PinyinCompletionSource.IsChineseText(displayText)) continue;

                    int score = GetMatchScore(displayText, applicableText);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatch = completion;
                    }
                }

                if (bestMatch != null)
                {
                    // 设置选中状态为得分最高的匹配项
                    this.SelectionStatus = new CompletionSelectionStatus(bestMatch, true, false);
                }
            }
            catch (Exception)
            {
                // 忽略异常，避免影响补全功能
            }
        }

        /// <summary>
        /// 判断补全项是否与查询匹配
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool IsMatch(string displayText, string typedText) => GetMatchScore(displayText, typedText) > 0;

        /// <summary>
        /// 计算补全项匹配分数（越高越匹配，0=不匹配）
        /// 分数: 300/250=交叉匹配, 200=第二组读音键前缀匹配, 100=第一组读音键前缀匹配, 0=不匹配
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetMatchScore(string displayText, string typedText)
        {
            // Each score adds typedText.Length, so a longer query ranks higher within a tier. For
            // example, typing "zw" that prefixes a second-group key scores 202.
            var (initials, fullPinyins) = PinyinCompletionSource.GetReadingKeys(displayText);

            // 第二组读音键的前缀匹配（StartsWith 忽略大小写）
            foreach (var w in fullPinyins)
            {
                if (w.StartsWith(typedText, StringComparison.OrdinalIgnoreCase))
                    return 200 + typedText.Length;
            }

            // 第一组读音键的前缀匹配
            foreach (var w in initials)
            {
                if (w.StartsWith(typedText, StringComparison.OrdinalIgnoreCase))
                    return 100 + typedText.Length;
            }

            // 交叉匹配：查询与显示文本有包含中文字符的公共前缀时，
            // 用查询的剩余部分去匹配显示文本剩余部分的读音键
            int commonPrefixLength = 0;
            bool isChinese = false;
            int minLen = Math.Min(displayText.Length, typedText.Length);
            // For example, displayText="中文件" and typedText="中wj" share "中", so
            // commonPrefixLength=1 and "wj" is matched against the keys of "文件".
            while (commonPrefixLength < minLen && displayText[commonPrefixLength] == typedText[commonPrefixLength])
            {
                char c = typedText[commonPrefixLength];
                if (c >= '\u4e00' && c <= '\u9fff') isChinese = true;
                commonPrefixLength++;
            }
            // isChinese needs a common-prefix character in U+4E00..U+9FFF. commonPrefixLength <
            // typedText.Length keeps extra non-empty, and commonPrefixLength < displayText.Length
            // keeps the suffix of displayText non-empty.
            if (isChinese && commonPrefixLength > 0 && commonPrefixLength < typedText.Length && commonPrefixLength < displayText.Length)
            {
                // 公共前缀长度 commonPrefixLength，用 displayText、typedText 中的后缀做匹配
                string extra = typedText.Substring(commonPrefixLength);
                var (suffixInitials, suffixFullPinyins) = PinyinCompletionSource.GetReadingKeys(displayText.Substring(commonPrefixLength));
                foreach (var w in suffixFullPinyins)
                    if (w.StartsWith(extra, StringComparison.OrdinalIgnoreCase))
                        return 300 + typedText.Length;  // 最高交叉匹配优先级
                foreach (var w in suffixInitials)
                    if (w.StartsWith(extra, StringComparison.OrdinalIgnoreCase))
                        return 250 + typedText.Length;  // 交叉匹配优先级
            }
            return 0;
        }
    }
}
