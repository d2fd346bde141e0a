using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiDocs;
using Declarations;
using CodeText;
using Parsing;
using Xunit;

namespace Tests
{
    public class BrowserTests
    {
        static string L(int id) { return StringTable.StringTable.Lookup(id); }

        // A class with a method, a documented field and a nested struct, then a free function.
        // Keywords and the statement terminator are the ones the parser looks up.
        static List<Declaration> ReadSample()
        {
            string end = ";" + L(42796);
            string source = string.Join("\n",
                L(44420) + " Widget {",
                "    int Size()" + end,
                "    " + L(42802) + " Number of items",
                "    int count" + end,
                "    " + L(44404) + " Inner {",
                "        int depth" + end,
                "    };",
                "};",
                "int Free(int a)" + end);
            return Read(source);
        }

        static List<Declaration> Read(string source)
        {
            string dir = Path.Combine(Path.GetTempPath(), "BrowserTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "widget.h");
                File.WriteAllText(file, source);
                return CodeTextHelper.ReadDeclarations(file);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static Declaration Find(List<Declaration> all, string text)
        {
            return all.Single(d => d.DeclarationText.StartsWith(text, StringComparison.Ordinal));
        }

        [Fact]
        public void ReadDeclarationsFindsTypesMembersAndNesting()
        {
            List<Declaration> all = ReadSample();
            Assert.Equal(6, all.Count);
            Declaration widget = Find(all, L(44420)), size = Find(all, "int Size"), count = Find(all, "int count");
            Declaration inner = Find(all, L(44404)), depth = Find(all, "int depth"), free = Find(all, "int Free");

            Assert.Equal("Widget", CodeTextHelper.ExtractDeclaredName(widget.DeclarationText));
            Assert.Equal("Inner", CodeTextHelper.ExtractDeclaredName(inner.DeclarationText));
            Assert.Equal(L(2212), widget.GetMemberKind());
            Assert.Equal(L(2198), inner.GetMemberKind());
            Assert.Equal(L(16814), size.GetMemberKind());
            Assert.Equal(L(16940), count.GetMemberKind());
            Assert.Equal(L(16618), free.GetMemberKind());

            // Members carry their type's id as parent id; top-level declarations carry 0.
            Assert.NotEqual(widget.GetId(), inner.GetId());
            foreach (Declaration member in new[] { size, count, inner })
            {
                Assert.Equal(widget.GetId(), member.GetParentId());
                Assert.Equal("Widget", member.GetParentName());
            }
            Assert.Equal(inner.GetId(), depth.GetParentId());
            Assert.Equal(0, widget.GetParentId());
            Assert.Equal(0, free.GetParentId());
            Assert.Equal(2, depth.GetDepth());

            // Start line, end line of the type block, and the doc comment above the field.
            Assert.Equal(1, widget.GetLine());
            Assert.Equal(8, widget.GetEndLine());
            Assert.Equal(4, count.GetLine());
            Assert.Contains("Number of items", count.GetDocComment());

            // A shift in an initializer does not hide the semicolon that ends the statement.
            List<Declaration> shifted = Read("int Mask = 1 << 3;" + L(42796) + "\nint Next();" + L(42796));
            Assert.Equal(2, shifted.Count);
            Assert.StartsWith("int Next", shifted[1].DeclarationText);
        }

        [Fact]
        public void RenderDocumentWritesTheClassAndEachNestedMemberOnce()
        {
            List<Declaration> all = ReadSample();
            ParsedDocument document = new ParsedDocument();
            document.SetFullPath("widget.h");
            document.Declarations = all;
            Declaration widget = Find(all, L(44420));

            string html = CodeHtmlRenderer.RenderDocument("Doc", document, new List<Declaration> { widget });

            // Every declaration block opens with a row that carries its source line.
            foreach (Declaration declaration in all)
            {
                string row = L(50468) + declaration.GetLine() + L(16042);
                int expected = declaration.DeclarationText.StartsWith("int Free", StringComparison.Ordinal) ? 0 : 1;
                Assert.Equal(expected, html.Split(new[] { row }, StringSplitOptions.None).Length - 1);
                Assert.Equal(expected > 0, html.Contains(declaration.DeclarationText));
            }
        }

        [Fact]
        public void RenderDependencyTreeWalksTheBaseListOnce()
        {
            var bases = new Dictionary<string, string> { { "Base", "Root" }, { "Root", "Widget" } };
            var asked = new List<string>();
            Func<string, string> resolve = name => { asked.Add(name); return bases.TryGetValue(name, out string list) ? list : null; };

            string html = CodeHtmlRenderer.RenderDependencyTree("Widget|" + L(45974) + "Base, Mixin", resolve);

            // Each name is resolved once, and the way back to the root ends the walk.
            Assert.Equal(new[] { "Base", "Root", "Mixin" }, asked);
            string anchor = L(16180);
            int root = html.IndexOf(anchor + "Root" + L(45958), StringComparison.Ordinal);
            int baseNode = html.IndexOf(anchor + "Base" + L(45958), StringComparison.Ordinal);
            int mixin = html.IndexOf(anchor + "Mixin" + L(45958), StringComparison.Ordinal);
            int widget = html.LastIndexOf(anchor + "Widget" + L(45958), StringComparison.Ordinal);
            Assert.True(root >= 0 && root < baseNode && baseNode < mixin && mixin < widget);
            Assert.Contains(L(45974).Trim(), html.Substring(baseNode, mixin - baseNode));

            Assert.Contains(L(45390), CodeHtmlRenderer.RenderDependencyTree("Widget|", resolve));
        }
    }
}
