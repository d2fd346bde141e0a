using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class EditorTests
    {
        private static object Call(string type, string method, params object[] args)
        {
            var t = typeof(StringTable.StringTable).Assembly.GetType(type, true);
            return t.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }

        [Fact]
        public void CompletionSourceKeysChineseIdentifierByFullPinyinAndInitials()
        {
            var keys = ((List<string>, List<string>))Call("PinyinCompletion.PinyinCompletionSource", "GetReadingKeys", "中文件_A1");
            Assert.Equal(new[] { "ZWJ_A1" }, keys.Item1);
            Assert.Equal(new[] { "ZhongWenJian_A1" }, keys.Item2);
        }

        [Fact]
        public void CommandFilterMatchesChineseIdentifierByFullPinyinAndInitials()
        {
            var full = (List<string>)Call("PinyinCompletion.CompletionCommandFilter", "GeneratePossiblePinyinCombinations", "中文件_A1");
            var initials = (List<string>)Call("PinyinCompletion.CompletionCommandFilter", "GeneratePinyinInitialCombinations", "中文件_A1");
            Assert.Equal(new[] { "zhongwenjian_a1" }, full);
            Assert.Equal(new[] { "zwj_a1" }, initials);
        }

        [Theory]
        [InlineData("ZhongW", 206)]
        [InlineData("zwj", 103)]
        [InlineData("中文j", 303)]
        [InlineData("中wj", 253)]
        [InlineData("wj", 0)]
        [InlineData("中x", 0)]
        public void FilteredCompletionSetScores(string typed, int score)
        {
            Assert.Equal(score, (int)Call("CompletionFiltering.FilteredCompletionSet", "GetMatchScore", "中文件", typed));
        }

        [Fact]
        public void BracketMatcherFindsPartnerSkippingCommentsAndStrings()
        {
            const string text = "f(a[1], {b\")\"}) }";
            Func<int, bool> inString = i => i >= 10 && i <= 12;
            Func<int, int> find = at => (int)Call("BracketHighlightTagging.BracketTagger", "FindPartner", new Func<int, char>(i => text[i]), text.Length, at, inString);
            Assert.Equal(14, find(1));
            Assert.Equal(1, find(14));
            Assert.Equal(5, find(3));
            Assert.Equal(8, find(13));
            Assert.Equal(-1, find(16));
            Assert.Equal(-1, find(11));
            Assert.Equal(-1, find(0));
        }
    }
}
