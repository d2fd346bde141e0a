/*
 * Builds the explorer tree of folders, files and declarations, and draws the small coloured badge
 * icons shown beside them. RebuildTree turns the loaded documents into folder and file nodes in
 * rootNodes and nodesByPath, keeping only files that pass the search filter. For each parsed file
 * it calls AddDeclarationNodes, which adds count-labelled category nodes and then nodes for
 * top-level declarations. Icons come from GetIcon, which caches per kind the frozen images that
 * CreateIcon picks a label and colour for and RenderBadge draws. The static text helpers derive
 * labels from declarations, and GetBaseTypeName builds on GetDisplayText, which falls back to
 * GetDeclarationText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CodeText;
using Declarations;
using ApiDocs;
using FileIcons;
using Parsing;
using Explorer.Tree;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : UserControl
    {
        /// <summary>
        /// Returns the name extracted from the declaration text, qualified by its parent name when
        /// there is one; a null declaration gives an empty string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetDeclarationText(Declaration declaration)
        {
            if (declaration == null)
            {
                return string.Empty;
            }

            // When extraction yields a blank name the raw text is used instead, and null text
            // becomes empty, so name is never null when IndexOf runs below.
            var name = CodeTextHelper.ExtractDeclaredName(declaration.DeclarationText);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = declaration.DeclarationText ?? string.Empty;
            }

            // The parent name is prefixed only at a nonzero parent id. The prefix is skipped when the name
            // already contains the separator, so a name that already carries one does not get it
            // twice.
            if (declaration.GetParentId() != 0 && !string.IsNullOrWhiteSpace(declaration.GetParentName()) && name.IndexOf(StringTable.StringTable.Lookup(308), StringComparison.Ordinal) < 0)
            {
                // Example: parent name "Outer" and name "Inner" give "Outer", then the string at
                // entry 308, then "Inner".
                return declaration.GetParentName() + StringTable.StringTable.Lookup(308) + name;
            }

            return name;
        }

        /// <summary>
        /// Returns the renderer's display name, or the declaration text when the renderer gives
        /// nothing usable; null gives an empty string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetDisplayText(Declaration declaration)
        {
            if (declaration == null)
            {
                return string.Empty;
            }

            var owner = declaration.GetMemberKind();
            // These five member kinds are the same ones given the first five badge colours in
            // CreateIcon. They skip the renderer and always use the declaration text.
            if (owner == StringTable.StringTable.Lookup(2254) || owner == StringTable.StringTable.Lookup(2198) || owner == StringTable.StringTable.Lookup(2212) || owner == StringTable.StringTable.Lookup(2228) || owner == StringTable.StringTable.Lookup(2242))
            {
                return GetDeclarationText(declaration);
            }

            // A blank result from the renderer is treated as no result and falls through to the
            // same declaration text.
            var displayName = CodeHtmlRenderer.GetDisplayName(declaration);
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            return GetDeclarationText(declaration);
        }

        /// <summary>
        /// Strips a trailing generic argument list for six member kinds. For example,
        /// "List&lt;Map&lt;K,V&gt;&gt;" has its first '&lt;' at index 4, depth runs 1, 2, 1, 0, and
        /// the final '&gt;' is the last character, so "List" is returned. For "Pair&lt;A&gt;.Inner"
        /// depth reaches 0 before the end, so the loop breaks and the whole text comes back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetBaseTypeName(Declaration declaration)
        {
            var text = GetDisplayText(declaration);
            var owner = declaration != null ? declaration.GetMemberKind() : string.Empty;
            // && binds tighter than ||, so blank text returns at once whatever the owner is. Only
            // the six listed member kinds go on to have their generic suffix stripped.
            if (owner != StringTable.StringTable.Lookup(16618) && owner != StringTable.StringTable.Lookup(16782) && owner != StringTable.StringTable.Lookup(16814) && owner != StringTable.StringTable.Lookup(16846) && owner != StringTable.StringTable.Lookup(16872) && owner != StringTable.StringTable.Lookup(16896) || string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            var openIndex = text.IndexOf('<');
            // A missing '<' (-1) or a leading '<' (0) leaves the text as is; the second case keeps
            // the method from returning an empty string.
            if (openIndex <= 0)
            {
                return text;
            }

            // Depth counts nesting so inner brackets don't end the list early. Unbalanced text
            // such as "Foo<T" never reaches depth 0 and is returned unchanged.
            var depth = 0;
            for (var i = openIndex; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    depth++;
                    continue;
                }

                if (text[i] != '>')
                {
                    continue;
                }

                depth--;
                if (depth == 0 && i == text.Length - 1)
                {
                    return text.Substring(0, openIndex);
                }

                if (depth == 0)
                {
                    break;
                }
            }

            return text;
        }

        /// <summary>
        /// Clears both node collections first, so each call replaces the whole tree; with no
        /// documents the tree is simply left empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RebuildTree(string rootPath)
        {
            rootNodes.Clear();
            nodesByPath.Clear();
            if (documents.Count == 0)
            {
                return;
            }

            // Folder nodes are keyed by their combined path, ignoring case, so files under "Src"
            // and "src" share one folder node. The map lives only for this rebuild.
            var folderNodes = new Dictionary<string, TreeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
            var filter = searchBox != null ? searchBox.Text.Trim() : string.Empty;
            // Files are visited in case-insensitive relative-path order, so folders are created
            // and filled in a stable order before the final sort.
            foreach (var file in documents.OrderBy(DelegateCache.Instance.RelativePathOf, StringComparer.OrdinalIgnoreCase))
            {
                if (!MatchesFilter(file, filter))
                {
                    continue;
                }

                // Both separator characters are accepted, and empty entries are dropped so
                // "a//b.cs" or a leading separator makes no blank folder. The last segment is the
                // file itself, so the loop stops one short: "src/ui/View.cs" creates or reuses
                // folders rootPath/src and rootPath/src/ui, and a one-segment path goes straight
                // to the root list.
                var segments = file.RelativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                var folderPath = rootPath;
                TreeNodeViewModel parent = null;
                for (var i = 0; i < segments.Length - 1; i++)
                {
                    folderPath = Path.Combine(folderPath, segments[i]);
                    if (!folderNodes.TryGetValue(folderPath, out var folderNode))
                    {
                        // A new folder is attached to the previous folder of the same path, or to
                        // the root list when it is the first segment.
                        folderNode = new TreeNodeViewModel(segments[i], folderPath, true, null, FileIconHelper.GetIcon(folderPath, true));
                        if (parent == null)
                        {
                            rootNodes.Add(folderNode);
                        }
                        else
                        {
                            parent.Children.Add(folderNode);
                        }

                        folderNodes[folderPath] = folderNode;
                    }

                    parent = folderNode;
                }

                var fileName = Path.GetFileName(file.GetFullPath());
                var fileNode = new TreeNodeViewModel(fileName, file.GetFullPath(), false, file, FileIconHelper.GetIcon(file.GetFullPath(), false));
                // For a file at the root, the root folder's own name is compared instead of a
                // parent folder's name.
                var parentName = parent != null ? parent.Name : Path.GetFileName(rootPath);
                if (!string.IsNullOrEmpty(parentName))
                {
                    var baseName = Path.GetFileNameWithoutExtension(fileName);
                    var extension = Path.GetExtension(fileName);
                    // A file whose base name equals its folder's name, ignoring case, and whose
                    // extension is one of three from the string table is marked selected; for
                    // example, a folder "Widget" holding a "Widget" file with one of those
                    // extensions.
                    if (string.Equals(baseName, parentName, StringComparison.OrdinalIgnoreCase) && (string.Equals(extension, StringTable.StringTable.Lookup(2110), StringComparison.OrdinalIgnoreCase) || string.Equals(extension, StringTable.StringTable.Lookup(16916), StringComparison.OrdinalIgnoreCase) || string.Equals(extension, StringTable.StringTable.Lookup(16928), StringComparison.OrdinalIgnoreCase)))
                    {
                        fileNode.SetIsSelected(true);
                    }
                }

                if (parent == null)
                {
                    rootNodes.Add(fileNode);
                }
                else
                {
                    parent.Children.Add(fileNode);
                }

                // nodesByPath is keyed by full path so other code can find a file's node directly.
                nodesByPath[file.GetFullPath()] = fileNode;
                // Unparsed files stay leaf nodes with no declaration children.
                if (file.IsParsed)
                {
                    AddDeclarationNodes(fileNode);
                }
            }

            // Sorting runs once, after every node has been inserted, across the whole tree.
            SortNodesRecursive(rootNodes);
        }

        /// <summary>
        /// Each kind is rendered once; later calls for the same kind return the same cached image.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ImageSource GetIcon(string kind)
        {
            if (iconCache.TryGetValue(kind, out var icon))
            {
                return icon;
            }

            icon = CreateIcon(kind);
            iconCache[kind] = icon;
            return icon;
        }

        /// <summary>
        /// Kinds not matched below keep the default label from entry 852 and grey 120,120,120.
        /// Entries 16846 and 16872 share one label and colour, so their badges look the same; other
        /// kinds share a label but differ in colour.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ImageSource CreateIcon(string kind)
        {
            var label = StringTable.StringTable.Lookup(852);
            byte r = 120;
            byte g = 120;
            byte b = 120;
            if (kind == StringTable.StringTable.Lookup(2254))
            {
                label = StringTable.StringTable.Lookup(858); r = 0; g = 120; b = 212;
            }
            else if (kind == StringTable.StringTable.Lookup(2198))
            {
                label = StringTable.StringTable.Lookup(17030); r = 38; g = 154; b = 58;
            }
            else if (kind == StringTable.StringTable.Lookup(2212))
            {
                label = StringTable.StringTable.Lookup(17036); r = 117; g = 54; b = 184;
            }
            else if (kind == StringTable.StringTable.Lookup(2228))
            {
                label = StringTable.StringTable.Lookup(17042); r = 0; g = 155; b = 160;
            }
            else if (kind == StringTable.StringTable.Lookup(2242))
            {
                label = StringTable.StringTable.Lookup(17048); r = 176; g = 133; b = 0;
            }
            else if (kind == StringTable.StringTable.Lookup(16618))
            {
                label = StringTable.StringTable.Lookup(17054); r = 200; g = 90; b = 20;
            }
            else if (kind == StringTable.StringTable.Lookup(16782))
            {
                label = StringTable.StringTable.Lookup(17054); r = 20; g = 120; b = 190;
            }
            else if (kind == StringTable.StringTable.Lookup(16814))
            {
                label = StringTable.StringTable.Lookup(17054); r = 50; g = 130; b = 220;
            }
            else if (kind == StringTable.StringTable.Lookup(16846) || kind == StringTable.StringTable.Lookup(16872))
            {
                label = StringTable.StringTable.Lookup(17060); r = 60; g = 160; b = 100;
            }
            else if (kind == StringTable.StringTable.Lookup(16896))
            {
                label = StringTable.StringTable.Lookup(17066); r = 190; g = 50; b = 50;
            }
            else if (kind == StringTable.StringTable.Lookup(16650))
            {
                label = StringTable.StringTable.Lookup(17072); r = 100; g = 100; b = 120;
            }
            else if (kind == StringTable.StringTable.Lookup(16940))
            {
                label = StringTable.StringTable.Lookup(17072); r = 70; g = 110; b = 160;
            }
            else if (kind == StringTable.StringTable.Lookup(16972))
            {
                label = StringTable.StringTable.Lookup(17072); r = 120; g = 60; b = 140;
            }
            else if (kind == StringTable.StringTable.Lookup(16686))
            {
                label = StringTable.StringTable.Lookup(17078); r = 0; g = 150; b = 140;
            }
            else if (kind == StringTable.StringTable.Lookup(17004))
            {
                label = StringTable.StringTable.Lookup(17084); r = 180; g = 80; b = 40;
            }
            return RenderBadge(label, r, g, b);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ImageSource RenderBadge(string text, byte red, byte green, byte blue)
        {
            // Freezing the brush and the image makes them immutable, which lets one cached image
            // be shared by many tree nodes.
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            var drawing = new DrawingGroup();
            using (var context = drawing.Open())
            {
                // A 14 by 14 rounded square with corner radius 2.5, inset by 1, fills a 16 by 16
                // badge.
                context.DrawRoundedRectangle(brush, null, new Rect(1, 1, 14, 14), 2.5, 2.5);
                // A single lowercase letter gets 10.4 and anything else 9.2; for example "x" is
                // 10.4, while "X" and "ab" are 9.2.
                var fontSize = text.Length == 1 && char.IsLetter(text[0]) && char.IsLower(text[0]) ? 10.4 : 9.2;
                var formattedText = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, labelTypeface, fontSize, Brushes.White);
                // Text is centred and snapped to whole units: width 6 and height 12 give (5, 2).
                // Math.Round rounds halves to even, so a width of 7 gives 4.5, which rounds to 4.
                context.DrawText(formattedText, new Point(Math.Round((16 - formattedText.Width) / 2), Math.Round((16 - formattedText.Height) / 2)));
            }
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Clears existing children first, so calling it again on a populated node replaces them. A
        /// document that is missing, unparsed or without declarations leaves the node empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddDeclarationNodes(TreeNodeViewModel fileNode)
        {
            fileNode.Children.Clear();
            var document = fileNode.GetSourceItem();
            if (document == null || !document.IsParsed || document.Declarations == null || document.Declarations.Count == 0)
            {
                return;
            }

            var declarations = document.Declarations;
            // Only reportable declarations are split into the four category lists; the top-level
            // list below is drawn from all declarations.
            var reportable = declarations.Where(DelegateCache.Instance.IsReportableDeclaration).ToList();
            var primary = reportable.Where(DelegateCache.Instance.IsPrimaryKind).ToList();
            var secondary = reportable.Where(DelegateCache.Instance.IsSecondaryKind).ToList();
            var tertiary = reportable.Where(DelegateCache.Instance.IsTertiaryKind).ToList();
            var other = reportable.Where(DelegateCache.Instance.IsOtherKind).ToList();
            var topLevel = declarations.Where(DelegateCache.Instance.IsTopLevelSimpleKind).ToList();
            if (primary.Count > 0)
            {
                // The count fills the format string at entry 17090. The icon kind at entry 16618
                // maps in CreateIcon to label 17054 and colour 200,90,20. Categories are added
                // only when non-empty, in a fixed order, and always before the declaration nodes.
                fileNode.Children.Add(TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17090), primary.Count), GetIcon(StringTable.StringTable.Lookup(16618)), primary, document, StringTable.StringTable.Lookup(16606)));
            }

            if (secondary.Count > 0)
            {
                fileNode.Children.Add(TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17114), secondary.Count), GetIcon(StringTable.StringTable.Lookup(16650)), secondary, document, StringTable.StringTable.Lookup(16638)));
            }

            if (tertiary.Count > 0)
            {
                fileNode.Children.Add(TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17138), tertiary.Count), GetIcon(StringTable.StringTable.Lookup(16686)), tertiary, document, StringTable.StringTable.Lookup(16670)));
            }

            if (other.Count > 0)
            {
                // The icon kind at entry 16720 has no branch in CreateIcon, so this category's
                // badge uses the default grey label.
                fileNode.Children.Add(TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17162), other.Count), GetIcon(StringTable.StringTable.Lookup(16720)), other, document, StringTable.StringTable.Lookup(17182)));
            }

            var openDeclarations = topLevel.Where(DelegateCache.Instance.IsOpenKind).ToList();
            var remainingDeclarations = topLevel.Where(DelegateCache.Instance.IsNotOpenKind).ToList();
            // Open-kind declarations with the same normalized text, compared ordinally, form one
            // group. Groups follow the order in which their first member appears, so a single
            // declaration gets its own node and duplicates share one grouped node.
            foreach (var group in openDeclarations.GroupBy(DelegateCache.Instance.NormalizedDeclaration, StringComparer.Ordinal).ToList())
            {
                var members = group.ToList();
                if (members.Count == 1)
                {
                    fileNode.Children.Add(BuildDeclarationNode(members[0], declarations, document));
                }
                else
                {
                    fileNode.Children.Add(BuildGroupedNode(members, declarations, document));
                }
            }

            // Declarations that are not open-kind come after all open groups, in their original
            // order, one node each, without any grouping.
            foreach (var declaration in remainingDeclarations)
            {
                fileNode.Children.Add(BuildDeclarationNode(declaration, declarations, document));
            }
        }
    }
}
