using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseTypeAnalysis;
using BlockRemoval;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Xunit;

namespace Tests
{
    public class EditingTests
    {
        private static FunctionCommentGenerator.FunctionInfo SumFunction()
        {
            var info = new FunctionCommentGenerator.FunctionInfo { Name = "Sum", Title = "Sum", ReturnType = "int" };
            info.Parameters.Add(new FunctionCommentGenerator.ParameterInfo { Type = "int", Name = "count" });
            info.Parameters.Add(new FunctionCommentGenerator.ParameterInfo { Type = "const char*", Name = "name" });
            // Defaults come from the source text, which may split the signature over lines.
            FunctionCommentGenerator.ApplyDefaultValues(info, "int Sum(int count = 10,\r\n        const char* name)");
            return info;
        }

        [Fact]
        public void FunctionCommentIsRegeneratedWithoutRepeatingNames()
        {
            var info = SumFunction();
            info.Parameters[0].Description = "number of items";
            info.ReturnDescription = "the total";
            string comment = FunctionCommentGenerator.BuildCommentBlock(info, "    ");
            Assert.Equal(new[] { "    /**Sum", "     * \\param count=10 number of items", "     * \\param name", "     * \\return the total", "     */" },
                comment.Replace("\r", "").Split('\n'));

            // Regenerating reads the existing block back and merges it into the fresh function info.
            var existing = new FunctionCommentGenerator.ExistingCommentInfo();
            FunctionCommentGenerator.ParseCommentLines(existing, comment.Split('\n').ToList());
            var again = SumFunction();
            FunctionCommentGenerator.MergeExistingComment(again, existing);
            Assert.Equal(comment, FunctionCommentGenerator.BuildCommentBlock(again, "    "));

            // A one-line block closes on its title line; the closing marker is not read into the title.
            var oneLine = new FunctionCommentGenerator.ExistingCommentInfo();
            FunctionCommentGenerator.ParseCommentLines(oneLine, new List<string> { "    /** Sum */" });
            Assert.Equal("Sum", oneLine.Title);
        }

        [Fact]
        public void DefaultValuesSplitOnlyOnTopLevelCommas()
        {
            var info = new FunctionCommentGenerator.FunctionInfo();
            info.Parameters.Add(new FunctionCommentGenerator.ParameterInfo { Name = "m" });
            info.Parameters.Add(new FunctionCommentGenerator.ParameterInfo { Name = "n" });
            FunctionCommentGenerator.ApplyDefaultValues(info, "void f(std::map<int, int> m, int n = 2)");
            Assert.Null(info.Parameters[0].DefaultValue);
            Assert.Equal("2", info.Parameters[1].DefaultValue);
            // A default that is a call keeps its closing parenthesis.
            FunctionCommentGenerator.ApplyDefaultValues(info, "void f(int m = g(1, 2), int n = h())");
            Assert.Equal(new[] { "g(1,2)", "h()" }, info.Parameters.Select(p => p.DefaultValue));
            // An inline body on the same line is not read into the last default.
            FunctionCommentGenerator.ApplyDefaultValues(info, "void f(int m = 1, int n = 2) { g(); }");
            Assert.Equal("2", info.Parameters[1].DefaultValue);
        }

        [Fact]
        public void BlockBoundsIgnoreBracesInLiteralsAndComments()
        {
            string text = "struct {\n    const char* s = \"}\"; // }\n    char c = '}'; /* } */\n    struct { int x; } inner;\n    MARK\n} Foo;\n";
            int mark = text.IndexOf("MARK");
            int open = BlockRemover.FindEnclosingOpenBrace(text, mark);
            Assert.Equal(text.IndexOf('{'), open);
            int close = BlockRemover.FindMatchingCloseBrace(text, open);
            Assert.Equal(text.IndexOf("} Foo"), close);
            Assert.Equal("Foo", BlockRemover.ReadIdentifier(text, close + 1));
            // Members directly inside the block are at depth 1, those of a nested block deeper.
            Assert.Equal(1, BlockRemover.GetBraceDepth(text, open, mark));
            Assert.Equal(2, BlockRemover.GetBraceDepth(text, open, text.IndexOf("int x")));
            Assert.Equal(-1, BlockRemover.FindMatchingCloseBrace("{ {", 0));
        }

        [Fact]
        public void ClosingParenthesisSkipsStringLiterals()
        {
            string text = "Call(\")\", g(')'), \"\\\")\")";
            Assert.Equal(text.Length - 1, BlockRemover.FindClosingParenthesis(text, 4));
            Assert.Equal(-1, BlockRemover.FindClosingParenthesis(text, 0));
        }

        [Fact]
        public void HeaderParsingFindsTheBaseClassVirtualsAndMarksPureOnes()
        {
            // A declaration line is the looked-up marker; the parser skips its first eight characters.
            string v = StringTable.StringTable.Lookup(44608).PadRight(8), comment = StringTable.StringTable.Lookup(42802) + " Draws";
            string header = string.Join("\r\n", "BEGIN_MESSAGE_MAPCBase {", "    " + comment, "    " + v + "void OnDraw(int x, int y) = 0;",
                "    int count;", "    " + v + "bool OnClose() override;", "};", v + "void Outside();");
            string file = Path.Combine(Path.GetTempPath(), "EditingTests_" + Guid.NewGuid().ToString("N") + ".h");
            File.WriteAllText(file, header);
            const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            Type member = typeof(BaseTypeExtractor).GetNestedType("CodeMember", Any);
            var results = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(member));
            try
            {
                typeof(BaseTypeExtractor).GetMethod("ParseMethodDeclarations", Any).Invoke(null, new object[] { file, "CBase", "CBase", results, new HashSet<string>() });
            }
            finally
            {
                File.Delete(file);
            }
            Func<object, string, object> get = (m, name) => member.GetMethod(name, Any).Invoke(m, null);
            var found = results.Cast<object>().ToList();
            Assert.Equal(new[] { "OnDraw", "OnClose" }, found.Select(m => get(m, "GetName")));
            Assert.Equal(new object[] { true, false }, found.Select(m => get(m, "get_IsPureVirtual")));
            Assert.Equal("void OnDraw(int x, int y) = 0", get(found[0], "GetDisplaySignature"));
            Assert.Equal(comment, get(found[0], "GetComment"));
            // Stub bodies forward the parameters by name.
            Assert.Equal("count, name, r", typeof(BaseTypeExtractor).GetMethod("ExtractParameterNames", Any).Invoke(null, new object[] { "int count, const char* name = 0, std::vector<int>& r" }));
        }
    }
}
