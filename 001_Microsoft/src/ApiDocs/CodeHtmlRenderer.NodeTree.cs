/*
 * Renders a member tree as two parallel HTML streams: one line per node in a navigation list, and
 * one details block per node. WriteNode visits nodes depth-first, gives each node a numbered id,
 * and recurses into its children. Each details block is filled from one of two sources.
 * RenderSignature builds a dependency tree from a "root|dependencies" string. RenderDeclarations
 * lays out a node's declarations in source-line order. The shared counter ties each list entry to
 * its details block through the same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        /// <summary>
        /// Writes one node and then its subtree in pre-order, so ids count upward from the
        /// counter's starting value in visiting order. The node's list entry goes to nodes and its
        /// details block goes to details, both under the same id. Each node's details block is
        /// closed before its children are written, so the blocks come out as siblings rather than
        /// nested. The class and colour are chosen by the first test that matches: an identifier,
        /// then annotations, then a substring in the name; otherwise the defaults apply.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteNode(Explorer.Tree.TreeNodeViewModel node, int depth, StringBuilder nodes, StringBuilder details, ref int counter, Func<string, string> resolve)
        {
            int index = counter++;
            var id = StringTable.StringTable.Lookup(71200) + index;
            string cssClass = StringTable.StringTable.Lookup(71214);
            string color = StringTable.StringTable.Lookup(852);
            if (node.GetIdentifier() != null)
            {
                cssClass = StringTable.StringTable.Lookup(71228);
                color = StringTable.StringTable.Lookup(17084);
            }
            else if (node.GetAnnotations() != null && node.GetAnnotations().Count > 0)
            {
                // Only the first annotation decides the styling, and any further annotations are
                // ignored here.
                var first = node.GetAnnotations()[0];
                // The class is the lowercased member kind, but the colour tests compare the kind
                // exactly. A kind matching none of them keeps the default colour set above.
                cssClass = first.GetMemberKind().ToLowerInvariant();
                var kind = first.GetMemberKind();
                if (kind == StringTable.StringTable.Lookup(2254))
                {
                    color = StringTable.StringTable.Lookup(858);
                }
                else if (kind == StringTable.StringTable.Lookup(2198))
                {
                    color = StringTable.StringTable.Lookup(17030);
                }
                else if (kind == StringTable.StringTable.Lookup(2212))
                {
                    color = StringTable.StringTable.Lookup(17036);
                }
                else if (kind == StringTable.StringTable.Lookup(2228))
                {
                    color = StringTable.StringTable.Lookup(17042);
                }
                else if (kind == StringTable.StringTable.Lookup(2242))
                {
                    color = StringTable.StringTable.Lookup(17048);
                }
                else if (kind == StringTable.StringTable.Lookup(16618))
                {
                    color = StringTable.StringTable.Lookup(17054);
                }
                else if (kind == StringTable.StringTable.Lookup(16782)
                    || kind == StringTable.StringTable.Lookup(16814))
                {
                    color = StringTable.StringTable.Lookup(17054);
                }
                else if (kind == StringTable.StringTable.Lookup(16846)
                    || kind == StringTable.StringTable.Lookup(16872))
                {
                    color = StringTable.StringTable.Lookup(17060);
                }
                else if (kind == StringTable.StringTable.Lookup(16896))
                {
                    color = StringTable.StringTable.Lookup(17066);
                }
                else if (kind == StringTable.StringTable.Lookup(16650))
                {
                    color = StringTable.StringTable.Lookup(17072);
                }
                else if (kind == StringTable.StringTable.Lookup(16940)
                    || kind == StringTable.StringTable.Lookup(16972))
                {
                    color = StringTable.StringTable.Lookup(17072);
                }
                else if (kind == StringTable.StringTable.Lookup(16686))
                {
                    color = StringTable.StringTable.Lookup(17078);
                }
            }
            else if ((node.Name ?? "").ToLowerInvariant().Contains(StringTable.StringTable.Lookup(71254)))
            {
                cssClass = StringTable.StringTable.Lookup(71228);
                color = StringTable.StringTable.Lookup(17084);
            }
            // Each level adds 16 to a base of 12, so a node at depth 2 gets 12 + 2*16 = 44.
            var indent = 12 + depth * 16;
            nodes.Append(StringTable.StringTable.Lookup(71262)).Append(id).Append(StringTable.StringTable.Lookup(71368)).Append(indent).Append(StringTable.StringTable.Lookup(71418));
            nodes.Append(StringTable.StringTable.Lookup(71432)).Append(HtmlEncode(cssClass)).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(color)).Append(StringTable.StringTable.Lookup(49134));
            nodes.Append(StringTable.StringTable.Lookup(71494)).Append(HtmlEncode(node.Name)).Append(StringTable.StringTable.Lookup(49134));
            nodes.AppendLine(StringTable.StringTable.Lookup(45958));
            details.Append(StringTable.StringTable.Lookup(71546)).Append(id).AppendLine(StringTable.StringTable.Lookup(16042));
            details.AppendLine(StringTable.StringTable.Lookup(71636));
            // This repeats the same test order used for styling, so a node styled by its
            // identifier also gets its signature rendered in the details, even when it has
            // annotations too.
            if (node.GetIdentifier() != null)
            {
                details.AppendLine(RenderSignature(node.GetIdentifier(), resolve));
            }
            else if (node.GetAnnotations() != null && node.GetAnnotations().Count > 0)
            {
                details.AppendLine(RenderDeclarations(node.GetDocument(), node.GetAnnotations()));
            }
            else
            {
                details.AppendLine(StringTable.StringTable.Lookup(71794));
            }
            details.AppendLine(StringTable.StringTable.Lookup(71870));
            details.AppendLine(StringTable.StringTable.Lookup(50120));
            // Each child is written one level deeper and shares the same counter and output
            // buffers. A null Children list simply ends the recursion.
            if (node.Children != null) foreach (var child in node.Children) WriteNode(child, depth + 1, nodes, details, ref counter, resolve);
        }

        /// <summary>
        /// Sorts the given declarations by line, and on a null or empty list returns a fixed
        /// placeholder. It passes the writers both the subset and the full document list, also
        /// sorted by line. When the document or its declarations are null, that full list falls
        /// back to the subset itself.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string RenderDeclarations(Parsing.ParsedDocument document, List<Declarations.Declaration> declarations, bool compact = false)
        {
            var sorted = declarations != null ? declarations.OrderBy(d => d.GetLine()).ToList() : new List<Declarations.Declaration>();
            if (sorted.Count == 0) return StringTable.StringTable.Lookup(71942);
            var html = new StringBuilder();
            var all = document != null && document.Declarations != null ? document.Declarations.OrderBy(d => d.GetLine()).ToList() : sorted;
            // A single declaration whose kind is in DirectDeclarationKinds is written as one type
            // block. Any other case, including a single declaration of another kind, goes through
            // WriteMembers.
            if (sorted.Count == 1 && DirectDeclarationKinds.Contains(sorted[0].GetMemberKind()))
                WriteTypeBlock(html, sorted[0], all, compact, false);
            else
                WriteMembers(html, sorted, all, compact, false);
            return html.ToString();
        }

        /// <summary>
        /// Expects the text before the first '|' to be the root and the rest to be its dependency
        /// list. A blank signature, a missing '|', or a list that parses to nothing all return the
        /// same placeholder. For example, "A|..." gives the root "A" once trimmed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string RenderSignature(string signature, Func<string, string> resolve)
        {
            if (string.IsNullOrWhiteSpace(signature)) return StringTable.StringTable.Lookup(72018);
            var separatorIndex = signature.IndexOf('|');
            if (separatorIndex < 0) return StringTable.StringTable.Lookup(72018);
            var root = signature.Substring(0, separatorIndex).Trim();
            var dependencies = ParseDependencies(signature.Substring(separatorIndex + 1).Trim());
            if (dependencies.Count == 0) return StringTable.StringTable.Lookup(72018);
            // This one ordinally compared set starts with the root and is passed to every
            // AppendTreeNode call. Every branch of this render therefore shares it, rather than
            // each dependency getting its own.
            var visited = new HashSet<string>(StringComparer.Ordinal) { root };
            var html = new StringBuilder();
            html.AppendLine(StringTable.StringTable.Lookup(45406));
            html.AppendLine(StringTable.StringTable.Lookup(72084));
            html.AppendLine(StringTable.StringTable.Lookup(72272));
            // A single dependency is written directly. Two or more are each wrapped in their own
            // block inside an enclosing group.
            if (dependencies.Count == 1)
            {
                AppendTreeNode(html, dependencies[0].Item1, dependencies[0].Item2, resolve, visited);
            }
            else
            {
                html.AppendLine(StringTable.StringTable.Lookup(72420));
                foreach (var dependency in dependencies)
                {
                    html.AppendLine(StringTable.StringTable.Lookup(72600));
                    AppendTreeNode(html, dependency.Item1, dependency.Item2, resolve, visited);
                    html.AppendLine(StringTable.StringTable.Lookup(50120));
                }
                html.AppendLine(StringTable.StringTable.Lookup(66318));
            }
            // The root's anchor is appended after all dependency subtrees, just before the closing
            // markup.
            AppendAnchor(html, root, true);
            html.AppendLine(StringTable.StringTable.Lookup(66598));
            html.AppendLine(StringTable.StringTable.Lookup(45958));
            return html.ToString();
        }
    }
}
