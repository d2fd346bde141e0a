using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using FileExplorer;
using CodeText;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds the node for one declaration, then adds children from the matching entries of the
        /// full list b. A base-type child is added only for three owner kinds. Category children
        /// are added only when the end column is non-zero and something in b matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Explorer.Tree.TreeNodeViewModel BuildDeclarationNode(Declarations.Declaration
            a,
            System.Collections.Generic.List<Declarations.Declaration>
            b,
            Parsing.ParsedDocument
            c)
        {
            // The matcher wraps this declaration; its Matches is the filter applied to b further
            // down.
            StructuralMatcher d = new StructuralMatcher();
            d.
            structural =
                a;
            string
            e =
                CodeTextHelper
                .
                ExtractDeclaredName(
                d.
                structural.DeclarationText);
            // The identifier is the owner kind, a fixed separator and the declared name, so two
            // declarations with the same name but different owners get different identifiers.
            Explorer.Tree.TreeNodeViewModel f = Explorer.Tree.TreeNodeViewModel
                .
                Create(FormatKindPrefix
                    (
                    d.
                    structural.
                    GetOwner(),
                    e),
                    GetIcon
                    (
                    d.
                    structural.
                    GetOwner()),
                    new
                    System.
                    Collections.
                    Generic.List<Declarations.Declaration>
                    {
                        d.
                        structural
                    },
                    c,
                        d.structural.GetOwner() + StringTable.StringTable.Lookup(17194) + e);
            // Assigned only after the early returns below. The end-column check can return before
            // b is scanned at all.
            System.Collections.Generic.List<Declarations.Declaration> g;
            if (d.structural.GetOwner() == StringTable.StringTable
                .Lookup(2198) || d.structural.GetOwner() == StringTable.StringTable
                    .Lookup(2212) || d.structural.GetOwner() == StringTable.StringTable.Lookup
                        (
                        2228))
            {
                // The base-type child appears only for these three owner kinds, and only when a
                // non-blank base name is parsed from the declaration text.
                string h = ParseBaseTypeName(
                        d
                        .
                        structural
                        .
                        DeclarationText
                    );
                if (!string
                    .IsNullOrWhiteSpace(
                        h
                    ))
                {
                    Explorer.Tree.TreeNodeViewModel i = new Explorer.Tree.TreeNodeViewModel(
                        StringTable.StringTable
                        .Lookup(2160),
                        null,
                        false,
                        null,
                        GetIcon
                        (
                            StringTable.StringTable
                            .Lookup(17004)
                        )
                    );
                    i.SetItemModel(
                        c
                    );
                    // The identifier joins the declared name and the base name with a separator,
                    // so it changes if either one changes.
                    i.SetIdentifier(
                        e + StringTable.StringTable.Lookup
                            (
                                17202
                            ) + h
                    );
                    i.SetToolTip(
                        JoinNonEmpty(
                            e,
                            StringTable.StringTable
                            .Lookup(
                                2160
                            )
                        )
                    );
                    // Inserting at 0 keeps the base-type node ahead of every category node added
                    // below, whatever order the children are built in.
                    f.Children
                        .Insert(
                            0,
                            i
                        );
                }
            }
            // A zero end column returns the node with at most the base-type child, without
            // filtering b.
            if (d.structural.GetEndColumn()
                ==
                0)
                return
                    f;
            g = b.Where(
                    d
                    .
                    Matches
                )
                .
                ToList();
            // With no matching declarations, no category nodes are added, but any base-type child
            // is kept.
            if (g.Count == 0)
                return f;
            // Owner kinds not listed here get no category children even when g is non-empty.
            if (d.
                structural
                .
                GetOwner() == StringTable.StringTable
                .Lookup(2254))
                AddTypeCategoryNodes(f, g, b, c);
            else if (d.
                     structural
                     .
                     GetOwner()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(2198) || d.
                     structural
                     .
                     GetOwner()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(2212) || d.
                     structural
                     .
                     GetOwner()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(
                         2228
                     ))
                AddMemberCategoryNodes(f, g, b, c, e);
            else if (d
                .
                structural
                .
                GetOwner()
                ==
                StringTable
                .
                StringTable
                .
                Lookup(
                    2242))
                f.Children
                .
                Add(
                    Explorer.Tree.TreeNodeViewModel.Create(
                        string.Format(
                            StringTable.StringTable.Lookup(17208),
                            (object)g.Count),
                        GetIcon(
                            StringTable.StringTable
                            .Lookup(
                                16650)),
                        g,
                        c,
                        JoinNonEmpty(
                            e,
                            StringTable.StringTable
                            .Lookup(17230))
                    )
                );
            return
                f;
        }

        /// <summary>
        /// Builds one node for several declarations that share the same key text. a must be
        /// non-empty because only a[0] supplies the name and the declaration list. The only caller
        /// passes groups of two or more.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Explorer.Tree.TreeNodeViewModel BuildGroupedNode(System.Collections.Generic.List<Declarations
            .
            Declaration>
            a,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            b,
            Parsing.ParsedDocument
            c)
        {
            ScopeFilter d = new ScopeFilter();
                Declarations.Declaration
                    e =
                        a[
                            0
                        ];
                string
                    f =
                        CodeTextHelper
                        .
                        ExtractDeclaredName(e.DeclarationText);
                // Only the first declaration of the group is attached to the node. Its identifier
                // uses a different prefix from BuildDeclarationNode, so a merged node never shares
                // an identifier with a single one.
                Explorer.Tree.TreeNodeViewModel g = Explorer.Tree.TreeNodeViewModel
                    .
                    Create(FormatKindPrefix
                            (
                            StringTable.StringTable
                            .Lookup(2254),
                            f),
                            GetIcon(
                            StringTable.StringTable
                            .Lookup(2254)),
                            new
                            System.
                            Collections.
                            Generic.List<Declarations.Declaration>
                            {
                                e
                            },
                            c,
                                StringTable.StringTable
                                .Lookup(17240) + f);
            // Only declarations that have nested items contribute their nesting level. The HashSet
            // drops repeats, so two members at the same level add one id.
            d.
            scopeIds =
                new
                System.
                Collections.
                Generic.
                HashSet<int>(
                    a.Where(
                        DelegateCache.Instance.HasNestedItems)
                    .Select(
                        DelegateCache.Instance.NestingLevel)
                );
            // If no member of the group has nested items, the group node stays a leaf.
            if (d.scopeIds
                .Count
                ==
                0)
                return
                    g;
            System.
            Collections.
            Generic.
            List<Declarations.Declaration>
                h =
                    b.Where(
                            d.Matches)
                        .
                        ToList();
            if (h.Count
                ==
                0)
                return
                    g;
            AddTypeCategoryNodes(g, h, b, c);
            return
                g;
        }

        /// <summary>
        /// Splits b into categories and appends them to a in a fixed order: three counted nodes,
        /// then the grouped declarations, then one node per declaration of the second set, and the
        /// remaining kinds last. Empty categories add nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddTypeCategoryNodes(Explorer.Tree.TreeNodeViewModel a, System.Collections.Generic.List<Declarations.Declaration> b, System.Collections.Generic.List<Declarations.Declaration> c, Parsing.ParsedDocument d)
        {
            System.Collections.Generic.List<Declarations.Declaration> e = b.Where(DelegateCache.Instance.IsSpecialKindPairA).ToList();
            System.Collections.Generic.List<Declarations.Declaration> f = b.Where(DelegateCache.Instance.IsSpecialKindThirdA).ToList();
            System.Collections.Generic.List<Declarations.Declaration> g = b.Where(DelegateCache.Instance.IsFinalKind).ToList();
            System.Collections.Generic.List<Declarations.Declaration> @as = b.Where(DelegateCache.Instance.IsClosedKind).ToList();
            System.Collections.Generic.List<Declarations.Declaration> h = b.Where(DelegateCache.Instance.IsSecondKindSet).ToList();
            System.Collections.Generic.List<Declarations.Declaration> i = b.Where(DelegateCache.Instance.IsNotAnyListedKind).ToList();
            // The label is the lookup string used as a format with the count as {0}. For example,
            // five matches put 5 into the label.
            if (e.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17266), e.Count), GetIcon(StringTable.StringTable.Lookup(16618)), e, d, StringTable.StringTable.Lookup(17286)));
            if (f.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17302), f.Count), GetIcon(StringTable.StringTable.Lookup(16650)), f, d, StringTable.StringTable.Lookup(17322)));
            if (g.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17138), g.Count), GetIcon(StringTable.StringTable.Lookup(16686)), g, d, StringTable.StringTable.Lookup(17338)));
            // Keys are compared ordinally, so names that differ only in case fall into separate
            // groups. GroupBy keeps the order in which each key first appears, and that order
            // becomes the order of the child nodes.
            foreach (System.Linq.IGrouping<string, Declarations.Declaration> ev in (System.Collections.Generic.IEnumerable<System.Linq.IGrouping<string, Declarations.Declaration>>)@as.GroupBy(DelegateCache.Instance.DeclarationKeyText, (System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal).ToList())
            {
                System.Collections.Generic.List<Declarations.Declaration> l = ev.ToList();
                // A single declaration gets a normal node, and two or more are merged.
                // BuildDeclarationNode can call back into AddTypeCategoryNodes, so the tree grows
                // as deep as the matched nesting goes.
                if (l.Count == 1)
                    a.Children.Add(BuildDeclarationNode(l[0], c, d));
                else
                    a.Children.Add(BuildGroupedNode(l, c, d));
            }
            // These declarations each become their own node instead of being counted under one
            // category.
            foreach (Declarations.Declaration n in h)
                a.Children.Add(BuildDeclarationNode(n, c, d));
            if (i.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17162), i.Count), GetIcon(StringTable.StringTable.Lookup(16720)), i, d, StringTable.StringTable.Lookup(17350)));
        }

        /// <summary>
        /// Member-level version of AddTypeCategoryNodes. e is the parent's declared name and is
        /// combined with each category's suffix, so identifiers differ between parents.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddMemberCategoryNodes(Explorer.Tree.TreeNodeViewModel
            a,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            b,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            c,
            Parsing.ParsedDocument
            d,
            string
            e)
        {
            System.Collections.Generic.List<Declarations.Declaration> f = b.Where(DelegateCache.Instance.IsKind16846Or16872).ToList();
            System.Collections.Generic.List<Declarations.Declaration> g = b.Where(DelegateCache.Instance.IsKind16814).ToList();
            System.Collections.Generic.List<Declarations.Declaration> h = b.Where(DelegateCache.Instance.IsKind16782).ToList();
            System.Collections.Generic.List<Declarations.Declaration> i = b.Where(DelegateCache.Instance.IsKind16896).ToList();
            System.Collections.Generic.List<Declarations.Declaration> k = b.Where(DelegateCache.Instance.IsKind16940).ToList();
            System.Collections.Generic.List<Declarations.Declaration> l = b.Where(DelegateCache.Instance.IsKind16972).ToList();
            System.Collections.Generic.List<Declarations.Declaration> m = b.Where(DelegateCache.Instance.IsMarkerKind).ToList();
            System.Collections.Generic.List<Declarations.Declaration> @is = b.Where(DelegateCache.Instance.IsThirdKindSet).ToList();
            System.Collections.Generic.List<Declarations.Declaration> n = b.Where(DelegateCache.Instance.IsUnlistedKind).ToList();
            if (f.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17358), f.Count), GetIcon(StringTable.StringTable.Lookup(16846)), f, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17384))));
            if (g.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17398), g.Count), GetIcon(StringTable.StringTable.Lookup(16814)), g, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17422))));
            if (h.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17434), h.Count), GetIcon(StringTable.StringTable.Lookup(16782)), h, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17458))));
            if (i.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17470), i.Count), GetIcon(StringTable.StringTable.Lookup(16896)), i, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17492))));
            if (k.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17502), k.Count), GetIcon(StringTable.StringTable.Lookup(16940)), k, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17526))));
            if (l.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17538), l.Count), GetIcon(StringTable.StringTable.Lookup(16972)), l, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17562))));
            // This uses the same label format, icon and identifier suffix as the third type
            // category. Here the identifier also carries the parent name.
            if (m.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17138), m.Count), GetIcon(StringTable.StringTable.Lookup(16686)), m, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17338))));
            // Each declaration in this set becomes its own node and can receive children of its
            // own.
            foreach (Declarations.Declaration p in @is)
                a.Children.Add(BuildDeclarationNode(p, c, d));
            if (n.Count > 0)
                a.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17162), n.Count), GetIcon(StringTable.StringTable.Lookup(16720)), n, d, JoinNonEmpty(e, StringTable.StringTable.Lookup(17350))));
        }
    }
}
