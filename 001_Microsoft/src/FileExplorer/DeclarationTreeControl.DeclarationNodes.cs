/*
 * Builds the tree-node view models for a parsed document's declarations. BuildDeclarationNode
 * makes the node for one declaration and, depending on its member kind, adds a base-type child and
 * category children taken from the full declaration list. AddTypeCategoryNodes and
 * AddMemberCategoryNodes split a filtered member list into lists by kind, add a counted node for
 * each non-empty list, and call back into BuildDeclarationNode, or BuildGroupedNode for
 * declarations that share key text, for kinds shown one by one. These calls are mutually
 * recursive. A branch stops when a filter matches nothing, an id is zero, or no kind needs
 * individual nodes. allDeclarations and document are passed through every level unchanged, and
 * only members is filtered again at each level.
 */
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
        /// full list allDeclarations. A base-type child is added only for three member kinds.
        /// Category children are added only when the id is non-zero and something in
        /// allDeclarations matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Explorer.Tree.TreeNodeViewModel BuildDeclarationNode(Declarations.Declaration
            declaration,
            System.Collections.Generic.List<Declarations.Declaration>
            allDeclarations,
            Parsing.ParsedDocument
            document)
        {
            // The matcher wraps this declaration; its Matches is the filter applied to
            // allDeclarations further down.
            StructuralMatcher matcher = new StructuralMatcher();
            // parent must be set before Matches is passed to Where below. From here on, every use
            // of the declaration goes through matcher.parent, which is the same object as the
            // declaration argument.
            matcher.
            parent =
                declaration;
            // The declared name is reused for the node identifier, the base node's identifier and
            // tooltip, and the parentName passed to AddMemberCategoryNodes, so all identifiers
            // under this node share it.
            string
            name =
                CodeTextHelper
                .
                ExtractDeclaredName(
                matcher.
                parent.DeclarationText);
            // The identifier is the member kind, a fixed separator and the declared name, so two
            // declarations with the same name but different kinds get different identifiers.
            Explorer.Tree.TreeNodeViewModel node = Explorer.Tree.TreeNodeViewModel
                .
                Create(FormatKindPrefix
                    (
                    matcher.
                    parent.
                    GetMemberKind(),
                    name),
                    GetIcon
                    (
                    matcher.
                    parent.
                    GetMemberKind()),
                    new
                    System.
                    Collections.
                    Generic.List<Declarations.Declaration>
                    {
                        matcher.
                        parent
                    },
                    document,
                        matcher.parent.GetMemberKind() + StringTable.StringTable.Lookup(17194) + name);
            // Assigned only after the early returns below. The end-column check can return before
            // allDeclarations is scanned at all.
            System.Collections.Generic.List<Declarations.Declaration> members;
            // The same three kind lookups are tested again below to choose AddMemberCategoryNodes.
            // Changing one set without the other would separate the kinds that get a base-type
            // child from the kinds that get member categories.
            if (matcher.parent.GetMemberKind() == StringTable.StringTable
                .Lookup(2198) || matcher.parent.GetMemberKind() == StringTable.StringTable
                    .Lookup(2212) || matcher.parent.GetMemberKind() == StringTable.StringTable.Lookup
                        (
                        2228))
            {
                // The base-type child appears only for these three member kinds, and only when a
                // non-blank base name is parsed from the declaration text.
                string baseName = ParseBaseTypeName(
                        matcher
                        .
                        parent
                        .
                        DeclarationText
                    );
                // A null, empty or whitespace-only result from ParseBaseTypeName adds no child,
                // and the method carries on to the id check.
                if (!string
                    .IsNullOrWhiteSpace(
                        baseName
                    ))
                {
                    // Unlike the Create calls, this uses the constructor directly, so the
                    // document, identifier and tooltip are set by the three calls that follow
                    // rather than passed in.
                    Explorer.Tree.TreeNodeViewModel baseNode = new Explorer.Tree.TreeNodeViewModel(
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
                    baseNode.SetDocument(
                        document
                    );
                    // The identifier is the declared name, a looked-up separator, then the base
                    // name. For name A and base B it is A, the separator, then B, which keeps it
                    // distinct from identifiers that start with the kind.
                    baseNode.SetIdentifier(
                        name + StringTable.StringTable.Lookup
                            (
                                17202
                            ) + baseName
                    );
                    // The tooltip combines the declared name with the same label used as the base
                    // node's text.
                    baseNode.SetToolTip(
                        JoinNonEmpty(
                            name,
                            StringTable.StringTable
                            .Lookup(
                                2160
                            )
                        )
                    );
                    // Inserting at index 0 puts the base node ahead of any children node already
                    // has. The category children added later are appended after it.
                    node.Children
                        .Insert(
                            0,
                            baseNode
                        );
                }
            }
            // A zero id returns the node with at most the base-type child, without
            // filtering allDeclarations.
            if (matcher.parent.GetId()
                ==
                0)
                return
                    node;
            // members keeps the order of allDeclarations, and that order fixes the order of the
            // category contents and of the child nodes built individually below.
            members = allDeclarations.Where(
                    matcher
                    .
                    Matches
                )
                .
                ToList();
            // With no matches, the node is returned without category children, even for the kinds
            // handled below.
            if (members.Count == 0)
                return node;
            // Member kinds not listed here get no category children even when members is
            // non-empty.
            if (matcher.
                parent
                .
                GetMemberKind() == StringTable.StringTable
                .Lookup(2254))
                AddTypeCategoryNodes(node, members, allDeclarations, document);
            else if (matcher.
                     parent
                     .
                     GetMemberKind()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(2198) || matcher.
                     parent
                     .
                     GetMemberKind()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(2212) || matcher.
                     parent
                     .
                     GetMemberKind()
                     ==
                     StringTable.StringTable
                     .
                     Lookup(
                         2228
                     ))
                AddMemberCategoryNodes(node, members, allDeclarations, document, name);
            else if (matcher
                .
                parent
                .
                GetMemberKind()
                ==
                StringTable
                .
                StringTable
                .
                Lookup(
                    2242))
                node.Children
                .
                Add(
                    Explorer.Tree.TreeNodeViewModel.Create(
                        string.Format(
                            StringTable.StringTable.Lookup(17208),
                            members.Count),
                        GetIcon(
                            StringTable.StringTable
                            .Lookup(
                                16650)),
                        members,
                        document,
                        JoinNonEmpty(
                            name,
                            StringTable.StringTable
                            .Lookup(17230))
                    )
                );
            // Kinds other than the five tested above reach here with no children, or only the
            // base-type child for the three listed kinds.
            return
                node;
        }

        /// <summary>
        /// Builds one node for several declarations that share the same key text. group must be
        /// non-empty because only group[0] supplies the name and the declaration list. The only
        /// caller passes groups of two or more.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Explorer.Tree.TreeNodeViewModel BuildGroupedNode(System.Collections.Generic.List<Declarations
            .
            Declaration>
            group,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            allDeclarations,
            Parsing.ParsedDocument
            document)
        {
            // The filter is built from the whole group rather than one declaration, so the grouped
            // node's children combine the scopes of every group entry.
            ScopeFilter filter = new ScopeFilter();
                // Only first appears in the node's declaration list and supplies the name. The
                // other entries contribute only their ids to the filter.
                Declarations.Declaration
                    first =
                        group[
                            0
                        ];
                string
                    name =
                        CodeTextHelper
                        .
                        ExtractDeclaredName(first.DeclarationText);
                // The label and icon always use the 2254 kind lookup, not first's own kind. The
                // identifier is a fixed looked-up prefix plus the name, with no kind, unlike the
                // kind-separator-name form in BuildDeclarationNode.
                Explorer.Tree.TreeNodeViewModel node = Explorer.Tree.TreeNodeViewModel
                    .
                    Create(FormatKindPrefix
                            (
                            StringTable.StringTable
                            .Lookup(2254),
                            name),
                            GetIcon(
                            StringTable.StringTable
                            .Lookup(2254)),
                            new
                            System.
                            Collections.
                            Generic.List<Declarations.Declaration>
                            {
                                first
                            },
                            document,
                                StringTable.StringTable
                                .Lookup(17240) + name);
            // Only entries with nested items give ids, and the HashSet removes duplicates. For
            // example, a group of three where two entries have nested items with ids 5 and 9 gives
            // {5, 9}.
            filter.
            scopeIds =
                new
                System.
                Collections.
                Generic.
                HashSet<int>(
                    group.Where(
                        DelegateCache.Instance.HasNestedItems)
                    .Select(
                        DelegateCache.Instance.DeclarationId)
                );
            // If no group entry has nested items, the node is returned without scanning
            // allDeclarations.
            if (filter.scopeIds
                .Count
                ==
                0)
                return
                    node;
            // Members from every scope in the set are merged into one list in allDeclarations
            // order, so one set of category nodes covers all group entries.
            System.
            Collections.
            Generic.
            List<Declarations.Declaration>
                members =
                    allDeclarations.Where(
                            filter.Matches)
                        .
                        ToList();
            if (members.Count
                ==
                0)
                return
                    node;
            // Grouped nodes always get type-level categories, never member-level ones, whatever
            // kinds the group entries have.
            AddTypeCategoryNodes(node, members, allDeclarations, document);
            return
                node;
        }

        /// <summary>
        /// Splits members into categories and appends them to parent in a fixed order: three
        /// counted nodes, then the grouped declarations, then one node per declaration of the
        /// second set, and the remaining kinds last. Empty categories add nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddTypeCategoryNodes(Explorer.Tree.TreeNodeViewModel parent, System.Collections.Generic.List<Declarations.Declaration> members, System.Collections.Generic.List<Declarations.Declaration> allDeclarations, Parsing.ParsedDocument document)
        {
            // The six lists are filtered from members independently. Nothing here forces them to
            // be disjoint, so which category a declaration lands in depends entirely on the
            // DelegateCache predicates.
            System.Collections.Generic.List<Declarations.Declaration> primary = members.Where(DelegateCache.Instance.IsSpecialKindPairA).ToList();
            System.Collections.Generic.List<Declarations.Declaration> secondary = members.Where(DelegateCache.Instance.IsSpecialKindThirdA).ToList();
            System.Collections.Generic.List<Declarations.Declaration> tertiary = members.Where(DelegateCache.Instance.IsFinalKind).ToList();
            // Declarations in groupable get no counted node. They become child nodes themselves
            // through the grouping loop below.
            System.Collections.Generic.List<Declarations.Declaration> groupable = members.Where(DelegateCache.Instance.IsClosedKind).ToList();
            System.Collections.Generic.List<Declarations.Declaration> individual = members.Where(DelegateCache.Instance.IsSecondKindSet).ToList();
            System.Collections.Generic.List<Declarations.Declaration> other = members.Where(DelegateCache.Instance.IsNotAnyListedKind).ToList();
            // Each counted node's text formats the list's count into a looked-up pattern, so
            // primary with 4 entries puts 4 into that pattern. The identifier here is a fixed
            // lookup with no parent name, so these identifiers repeat across different type nodes.
            if (primary.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17266), primary.Count), GetIcon(StringTable.StringTable.Lookup(16618)), primary, document, StringTable.StringTable.Lookup(17286)));
            if (secondary.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17302), secondary.Count), GetIcon(StringTable.StringTable.Lookup(16650)), secondary, document, StringTable.StringTable.Lookup(17322)));
            if (tertiary.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17138), tertiary.Count), GetIcon(StringTable.StringTable.Lookup(16686)), tertiary, document, StringTable.StringTable.Lookup(17338)));
            // GroupBy with an ordinal comparer matches keys by exact characters, case included,
            // and yields groups in order of first appearance. For example, keys X, Y, X give group
            // X with two entries, then Y with one.
            foreach (System.Linq.IGrouping<string, Declarations.Declaration> group in groupable.GroupBy(DelegateCache.Instance.DeclarationKeyText, System.StringComparer.Ordinal).ToList())
            {
                System.Collections.Generic.List<Declarations.Declaration> groupMembers = group.ToList();
                // A key with one declaration is built like any other declaration, with its
                // kind-based identifier and its own matcher. Two or more go to BuildGroupedNode as
                // a single node.
                if (groupMembers.Count == 1)
                    parent.Children.Add(BuildDeclarationNode(groupMembers[0], allDeclarations, document));
                else
                    parent.Children.Add(BuildGroupedNode(groupMembers, allDeclarations, document));
            }
            // Each individual entry recurses through BuildDeclarationNode, so deeper nesting under
            // a type comes from here and from the grouping loop.
            foreach (Declarations.Declaration declaration in individual)
                parent.Children.Add(BuildDeclarationNode(declaration, allDeclarations, document));
            // The remaining-kinds node is always appended last, after every individually built
            // child.
            if (other.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17162), other.Count), GetIcon(StringTable.StringTable.Lookup(16720)), other, document, StringTable.StringTable.Lookup(17350)));
        }

        /// <summary>
        /// Member-level version of AddTypeCategoryNodes. parentName is the parent's declared name
        /// and is combined with each category's suffix, so identifiers differ between parents.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddMemberCategoryNodes(Explorer.Tree.TreeNodeViewModel
            parent,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            members,
            System.
            Collections.
            Generic.List<Declarations.Declaration>
            allDeclarations,
            Parsing.ParsedDocument
            document,
            string
            parentName)
        {
            // There is no grouping step at this level, so BuildGroupedNode is never reached from
            // member categories. Only the individual list recurses.
            System.Collections.Generic.List<Declarations.Declaration> f = members.Where(DelegateCache.Instance.IsKind16846Or16872).ToList();
            System.Collections.Generic.List<Declarations.Declaration> g = members.Where(DelegateCache.Instance.IsKind16814).ToList();
            System.Collections.Generic.List<Declarations.Declaration> h = members.Where(DelegateCache.Instance.IsKind16782).ToList();
            System.Collections.Generic.List<Declarations.Declaration> i = members.Where(DelegateCache.Instance.IsKind16896).ToList();
            System.Collections.Generic.List<Declarations.Declaration> k = members.Where(DelegateCache.Instance.IsKind16940).ToList();
            System.Collections.Generic.List<Declarations.Declaration> l = members.Where(DelegateCache.Instance.IsKind16972).ToList();
            // tertiary uses the same label, icon and suffix lookups as its counterpart in
            // AddTypeCategoryNodes. Only its identifier differs, by the parentName prefix.
            System.Collections.Generic.List<Declarations.Declaration> tertiary = members.Where(DelegateCache.Instance.IsMarkerKind).ToList();
            // Entries in individual become full declaration nodes below rather than being counted.
            System.Collections.Generic.List<Declarations.Declaration> individual = members.Where(DelegateCache.Instance.IsThirdKindSet).ToList();
            System.Collections.Generic.List<Declarations.Declaration> other = members.Where(DelegateCache.Instance.IsUnlistedKind).ToList();
            // Each counted node's identifier is JoinNonEmpty of parentName and a per-category
            // suffix lookup. Two parents with different declared names therefore get different
            // identifiers for the same category.
            if (f.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17358), f.Count), GetIcon(StringTable.StringTable.Lookup(16846)), f, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17384))));
            // The icon lookup number matches the kind number in the predicate's name, and the same
            // pairing holds for the h, i, k and l nodes that follow.
            if (g.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17398), g.Count), GetIcon(StringTable.StringTable.Lookup(16814)), g, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17422))));
            if (h.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17434), h.Count), GetIcon(StringTable.StringTable.Lookup(16782)), h, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17458))));
            if (i.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17470), i.Count), GetIcon(StringTable.StringTable.Lookup(16896)), i, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17492))));
            if (k.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17502), k.Count), GetIcon(StringTable.StringTable.Lookup(16940)), k, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17526))));
            if (l.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17538), l.Count), GetIcon(StringTable.StringTable.Lookup(16972)), l, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17562))));
            // Appended after the six kind nodes, so member-level categories always appear in this
            // fixed order whenever they are non-empty.
            if (tertiary.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17138), tertiary.Count), GetIcon(StringTable.StringTable.Lookup(16686)), tertiary, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17338))));
            // Each entry recurses with the full allDeclarations, so its own children are found by
            // filtering the whole list again with a new matcher.
            foreach (Declarations.Declaration declaration in individual)
                parent.Children.Add(BuildDeclarationNode(declaration, allDeclarations, document));
            // Uses the same text, icon and suffix lookups as the type-level remaining-kinds node,
            // with parentName added in front so the identifier is specific to this parent.
            if (other.Count > 0)
                parent.Children.Add(Explorer.Tree.TreeNodeViewModel.Create(string.Format(StringTable.StringTable.Lookup(17162), other.Count), GetIcon(StringTable.StringTable.Lookup(16720)), other, document, JoinNonEmpty(parentName, StringTable.StringTable.Lookup(17350))));
        }
    }
}
