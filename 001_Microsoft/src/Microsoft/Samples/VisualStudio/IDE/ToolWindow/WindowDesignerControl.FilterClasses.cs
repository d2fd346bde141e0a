/*
 * Nested helper classes for WindowDesignerControl, each pairing a few fields with small predicate
 * or callback methods whose signatures suit use as Func or Action delegates. Most predicates
 * compare one string with a stored string using ordinal, case-sensitive equality. That string is
 * either a CreatedDesignerControl's Name or ParentName, or the value of an XElement attribute
 * whose name comes from StringTable. Some classes hold another instance (TabPageFilter,
 * ActiveTabControlFilter, CandidateEdgeScorer, ModuleNameProvider) and read its fields only when
 * their method runs, so that instance must be filled in first. Two scorers keep the lowest
 * distance-to-zone ratio seen across repeated Consider calls, and the remaining callbacks forward
 * stored values to the owning control or to the host pipe client.
 */
#pragma warning disable CS0108, CS8618, CS0114, CS8600, CS8602, CS8632, CS8625, CS8629, CS8622

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Markup;
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl, IComponentConnector
    {
        private sealed class ObjectNameFilter
        {
            public string objectName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                // Static string.Equals with Ordinal treats two nulls as equal, so an item with a
                // null Name matches when objectName is also null.
                return string.Equals(item.Name, objectName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Holds a control name and a native handle, and can either match controls by that name or
        /// pass both values back to the owner.
        /// </summary>
        private sealed class ControlAttachState
        {
            public WindowDesignerControl Owner;
            public string controlName;
            public nint currentHandle;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Restore()
            {
                // Reads Owner, controlName and currentHandle at call time, so any change made to
                // them after this instance is set up is what UpdateControlHandle receives.
                Owner.UpdateControlHandle(controlName, currentHandle);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        private sealed class ContainerNameFilter
        {
            public string containerName;
            /// <summary>
            /// Filled in by the caller, not by Matches; TabPageFilter reads mapped.Name, so it must
            /// be non-null before that filter runs.
            /// </summary>
            public WindowDesignerManager.CreatedDesignerControl mapped;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, containerName, StringComparison.Ordinal);
            }
        }

        private sealed class TabPageFilter
        {
            public int activeIndex;
            /// <summary>
            /// Shared reference to the container filter; this filter depends on its mapped field
            /// being set.
            /// </summary>
            public WindowDesignerControl.ContainerNameFilter ContainerFilter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                // The conditions are checked left to right and stop at the first false one.
                // IsWindow is therefore only called for a non-zero handle whose control sits under
                // the mapped container on the tab at activeIndex. For example, with activeIndex 1,
                // a child on tab 0 is rejected before its handle is looked at.
                return string.Equals(item.ParentName, ContainerFilter.mapped.Name, StringComparison.Ordinal) && item.ParentTabIndex == activeIndex && item.WindowHandle != IntPtr.Zero && WindowDesignerControl.IsWindow(item.WindowHandle);
            }
        }

        /// <summary>
        /// State for searching an XElement tree while leaving out one named control, its root
        /// element and its original parent element.
        /// </summary>
        private sealed class ExcludedElementSearch
        {
            public string excludedControlName;
            public System.Xml.Linq.XElement originalXmlParent;
            public System.Xml.Linq.XElement excludedRoot;
            public WindowDesignerControl Owner;
            /// <summary>
            /// Stored for callers to invoke; no method of this class reads it.
            /// </summary>
            public Func<System.Xml.Linq.XElement, bool> ChildFilter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesExcludedName(System.Xml.Linq.XElement item)
            {
                // The ?. operator yields null when the attribute is missing, so such an element
                // matches only if excludedControlName is also null.
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, excludedControlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsNotOriginalParent(System.Xml.Linq.XElement page)
            {
                // Compares object identity, not content: a different element with identical XML
                // still counts as not the original parent.
                return !ReferenceEquals(page, originalXmlParent);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsExcludedRoot(System.Xml.Linq.XElement item)
            {
                return ReferenceEquals(item, excludedRoot);
            }
        }

        /// <summary>
        /// Tracks the best placement edge across several Consider calls; the caller must set
        /// candidateScore to a starting bound before the first call, since only strictly smaller
        /// scores replace it.
        /// </summary>
        private sealed class CandidateEdgeScorer
        {
            public double candidateScore;
            public WindowDesignerControl.PlacementEdge candidateEdge;
            public string containerName;
            public double scale;
            public WindowDesignerControl.ExcludedElementSearch Context;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Consider(WindowDesignerControl.PlacementEdge candidate, bool qualifies, double distance, double zone)
            {
                // Skipping zone <= 0 avoids dividing by zero or by a negative size. Unlike
                // DistanceScorer, distance is not range-checked, so a negative distance gives a
                // negative score that beats any non-negative one.
                if (!qualifies || zone <= 0)
                {
                    return;
                }

                // Example: distance 3 and zone 12 give 0.25, which replaces a current score of 0.5
                // and makes this candidate the edge. A later equal 0.25 does not replace it, so
                // the first edge to reach a score keeps it.
                double normalized = distance / zone;
                if (normalized < candidateScore)
                {
                    candidateScore = normalized;
                    candidateEdge = candidate;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal double GetWeight(WindowDesignerControl.PlacementEdge candidate)
            {
                // Reads Owner through Context, so Context and its Owner must be set. Example with
                // scale 1.5: when the owner's pending parent name equals containerName and its
                // pending insert edge is this candidate, the weight is 6.0; otherwise it is 12.0.
                return string.Equals(Context.Owner.pendingParentName, containerName, StringComparison.Ordinal) && Context.Owner.pendingInsertEdge == candidate ? 4.0 * scale : 8.0 * scale;
            }
        }

        /// <summary>
        /// Same name and root tests as ExcludedElementSearch, without the original-parent check.
        /// </summary>
        private sealed class ExcludedElementFilter
        {
            public string excludedControlName;
            public System.Xml.Linq.XElement excludedRoot;
            public Func<System.Xml.Linq.XElement, bool> ExcludedFilter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesExcludedName(System.Xml.Linq.XElement item)
            {
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, excludedControlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsExcludedRoot(System.Xml.Linq.XElement item)
            {
                // XElement does not overload ==, so this is a reference comparison, the same test
                // IsExcludedRoot in ExcludedElementSearch makes with ReferenceEquals.
                return item == excludedRoot;
            }
        }

        /// <summary>
        /// Keeps the edge with the lowest distance-to-zone ratio; candidateScore must hold the
        /// starting bound before the first Consider call.
        /// </summary>
        private sealed class DistanceScorer
        {
            public double candidateScore;
            public WindowDesignerControl.PlacementEdge candidateEdge;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Consider(WindowDesignerControl.PlacementEdge candidate, double distance, double zone)
            {
                // Only distances within 0 to zone inclusive count. For example, with zone 20, a
                // distance of 25 or -1 is ignored.
                if (distance < 0 || distance > zone || zone <= 0)
                {
                    return;
                }

                // Example: distance 5 in a zone of 20 scores 0.25, and the result always lies
                // between 0 and 1.
                double normalized = distance / zone;
                if (normalized < candidateScore)
                {
                    candidateScore = normalized;
                    candidateEdge = candidate;
                }
            }
        }

        private sealed class NamedControlFilter
        {
            public string name;
            public WindowDesignerManager.CreatedDesignerControl mapped;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, name, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Like TabPageFilter, but takes the container from a NamedControlFilter whose mapped field
        /// must be set first.
        /// </summary>
        private sealed class ActiveTabControlFilter
        {
            public int activeTabIndex;
            public WindowDesignerControl.NamedControlFilter Filter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                // Short-circuit order means IsWindow runs only for non-zero handles of controls on
                // the active tab of the mapped parent.
                return string.Equals(item.ParentName, Filter.mapped.Name, StringComparison.Ordinal) && item.ParentTabIndex == activeTabIndex && item.WindowHandle != IntPtr.Zero && WindowDesignerControl.IsWindow(item.WindowHandle);
            }
        }

        /// <summary>
        /// Two names used to find elements in an XElement tree by the attribute looked up through
        /// StringTable; a missing attribute matches only a null name.
        /// </summary>
        private sealed class MoveRequest
        {
            public string targetName;
            public string childName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesTarget(System.Xml.Linq.XElement item)
            {
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, targetName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesChild(System.Xml.Linq.XElement item)
            {
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, childName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Search state for one control's element: control supplies the name to find, element and
        /// originalXmlParent are compared by reference.
        /// </summary>
        private sealed class ElementSearchContext
        {
            public WindowDesignerManager.CreatedDesignerControl control;
            public string targetName;
            public System.Xml.Linq.XElement element;
            public System.Xml.Linq.XElement originalXmlParent;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesControl(System.Xml.Linq.XElement item)
            {
                // Reads control.Name on each call, so control must be non-null whenever this
                // predicate is used.
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, control.Name, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesTarget(System.Xml.Linq.XElement item)
            {
                return string.Equals(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value, targetName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsElement(System.Xml.Linq.XElement item)
            {
                // Identity test, the inverse of IsNotElement, so the two split any sequence into
                // exactly this element and everything else.
                return ReferenceEquals(item, element);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsNotOriginalParent(System.Xml.Linq.XElement page)
            {
                return !ReferenceEquals(page, originalXmlParent);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsNotElement(System.Xml.Linq.XElement item)
            {
                return !ReferenceEquals(item, element);
            }
        }

        private sealed class ControlNameRemover
        {
            public WindowDesignerControl Owner;
            public string controlName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Remove2()
            {
                // Passes controlName to the owner's HighlightControl; no removal happens in this
                // method.
                Owner.HighlightControl(controlName);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        private sealed class ParentLink
        {
            public string parentName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, parentName, StringComparison.Ordinal);
            }
        }

        private sealed class DeferredSelectionRefresh
        {
            public WindowDesignerControl Owner;
            /// <summary>
            /// Passed unchanged to SelectWindow as the last step of Run.
            /// </summary>
            public bool refreshPropertyPanelOnDeferredSelection;

            /// <summary>
            /// Resets selection, hides the loaded window in the host, then selects the window
            /// again, always in this order. Owner.designedWindowName is read when Run executes.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void Run()
            {
                Owner.ClearSelection();
                Designer.HostPipeClient.Instance().ForceActivate(Owner.designedWindowName);
                Owner.SelectWindow(refreshPropertyPanelOnDeferredSelection);
            }
        }

        private sealed class ParentLookupState
        {
            public string parentName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, parentName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Finds the DynamicComponentInfo whose 名称 equals the ComponentType of the control in hit;
        /// hit must be set before use.
        /// </summary>
        private sealed class ComponentTypeFilter
        {
            public WindowDesignerManager.CreatedDesignerControl hit;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesComponentType(WindowDesignerManager.DynamicComponentInfo item)
            {
                return string.Equals(item.名称, hit.ComponentType, StringComparison.Ordinal);
            }
        }

        private sealed class ControlNameFilter2
        {
            public string controlName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Bundles a control name, its logical parent element and a set of names, and selects
        /// dictionary entries keyed by native handle whose control belongs to that set.
        /// </summary>
        private sealed class LogicalSubtreeFilter
        {
            public string controlName;
            public System.Xml.Linq.XElement logicalParent;
            public HashSet<string> subtreeNames;

            /// <summary>
            /// Stored for callers to invoke; no method of this class reads it.
            /// </summary>
            public Func<KeyValuePair<nint, WindowDesignerManager.CreatedDesignerControl>, bool> SubtreeMatch;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesControl(System.Xml.Linq.XElement node)
            {
                return string.Equals(node.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsNotLogicalParent(System.Xml.Linq.XElement item)
            {
                return !ReferenceEquals(item, logicalParent);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsInSubtree(KeyValuePair<nint, WindowDesignerManager.CreatedDesignerControl> pair)
            {
                // HashSet<string> with the default comparer is ordinal and case-sensitive, so the
                // match rule is the same as the name predicates. subtreeNames must be filled
                // before this runs, and a pair with a null Value throws.
                return subtreeNames.Contains(pair.Value.Name);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Same shape as LogicalSubtreeFilter, using deletedNames to pick out handle-keyed entries
        /// for controls that were removed.
        /// </summary>
        private sealed class DeletedSubtreeFilter
        {
            public string controlName;
            public HashSet<string> deletedNames;

            public Func<KeyValuePair<nint, WindowDesignerManager.CreatedDesignerControl>, bool> DeletedMatch;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesControl(System.Xml.Linq.XElement node)
            {
                return string.Equals(node.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Matches(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsDeleted(KeyValuePair<nint, WindowDesignerManager.CreatedDesignerControl> pair)
            {
                // A set lookup keeps each check constant-time however many entries the dictionary
                // holds.
                return deletedNames.Contains(pair.Value.Name);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// All four predicates make the same ordinal comparison against controlName, so they return
        /// identical results for any item.
        /// </summary>
        private sealed class ControlLookup
        {
            public string controlName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool HasName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsNamed(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameName(WindowDesignerManager.CreatedDesignerControl item)
            {
                return string.Equals(item.Name, controlName, StringComparison.Ordinal);
            }
        }

        private sealed class ComponentTypeMatcher
        {
            public WindowDesignerManager.CreatedDesignerControl control;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesComponentType(WindowDesignerManager.DynamicComponentInfo item)
            {
                return string.Equals(item.名称, control.ComponentType, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Links a module name to a ComponentTypeMatcher so host events can be fetched for the
        /// matched control's component type.
        /// </summary>
        private sealed class ModuleNameProvider
        {
            public string moduleName;
            public WindowDesignerControl.ComponentTypeMatcher ComponentMatcher;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal List<Designer.HostPipeClient.WindowDescriptor> LoadModules()
            {
                // Reads ComponentMatcher.control.ComponentType at call time, so both the matcher
                // and its control must be set. The list from GetComponentEvents is returned as it
                // comes.
                return Designer.HostPipeClient.Instance().GetComponentEvents(moduleName, ComponentMatcher.control.ComponentType);
            }
        }

    }
}

#pragma warning restore CS0108, CS8618, CS0114, CS8600, CS8602, CS8632, CS8625, CS8629, CS8622
