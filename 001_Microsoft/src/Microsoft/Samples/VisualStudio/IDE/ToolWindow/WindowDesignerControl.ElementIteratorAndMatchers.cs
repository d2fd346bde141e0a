/*
 * Holds the small helper objects that WindowDesignerControl uses as enumerators, predicates and
 * deferred callbacks over its XML layout and its created designer controls. ElementIterator walks
 * the direct children of one container element. It yields each child that carries the attribute
 * keyed by StringTable.StringTable.Lookup(134806), and for any other child it yields whatever
 * GetNamedElements returns. Most other classes hold one value, such as a name, a control or a
 * history change, and expose a method that compares it ordinally with a CreatedDesignerControl's
 * Name or an element's attribute, for LINQ calls such as FirstOrDefault and Any.
 * DesignerRefreshContext, StructureHistoryApplier, RectHistoryApplier and RectChangeContext store
 * arguments in fields and forward them to a WindowDesignerControl method when invoked, so those
 * fields must be set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using System.IO.Compression;
using Microsoft.Win32;
using System.Xml;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;
using System.ComponentModel.Design;
using System.Net.Http;
using System.Web.Script.Serialization;
using Ctrl = System.Windows.Controls;
using System.ComponentModel;
using System.Drawing.Design;
using Property = System.Windows.Controls.Primitives.Thumb;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	public partial class WindowDesignerControl : UserControl, System.Windows.Markup.IComponentConnector
	{
		private sealed partial class ElementIterator : System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<System.Xml.Linq.XElement>, System.IDisposable, System.Collections.IEnumerator
		{
			/// <summary>
			/// Releases whichever enumerators the current state holds. The unsigned checks accept
			/// -4 and -3 (state + 4 gives 0 or 1) and 1 and 2 (state - 1 gives 0 or 1). Any other
			/// value, such as -5 or 0, wraps or falls outside the range, so nothing is done. The
			/// outer child enumerator is disposed in a finally, so it is released even if disposing
			/// the inner one throws.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			[System.Diagnostics.DebuggerHidden]
			void System.IDisposable.Dispose()
			{
				int currentState = this.state;
				if ((uint)(currentState - -4) <= 1u || (uint)(currentState - 1) <= 1u)
				{
					try
					{
						// States -3 and 1 hold only the child enumerator, so the inner dispose is
						// skipped here; the outer finally still runs.
						if (currentState != -4 && currentState != 2)
						{
							return;
						}
						try
						{
						}
						finally
						{
							this.DisposeInnerEnumerator();
						}
					}
					finally
					{
						this.DisposeOuterEnumerator();
					}
				}
			}
			/// <summary>
			/// Resumes the walk from the state saved by the previous call. State 0 is the first
			/// call after GetEnumerator. State 1 means the last result was a direct child, so the
			/// next child is read. State 2 means the last result came from the nested sequence,
			/// which is asked for more first. Any other state, including -1 after the end, returns
			/// false. Example: for children A (with the attribute) and B (without it), the first
			/// call yields A with state 1, and the next call opens GetNamedElements(B) and yields
			/// its items with state 2 until they run out.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			bool System.Collections.IEnumerator.MoveNext()
			{
				// completed stays false only if an exception leaves the try block; the finally
				// then disposes both enumerators so none is left open.
				bool completed = false;
				try
				{
					bool resumeNested = false;
					switch (this.state)
					{
					case 0:
						// Setting -1 first means a null container ends the sequence at once and
						// any later call lands in the default branch.
						this.state = -1;
						if (this.container == null)
						{
							completed = true;
							return false;
						}
						// Only direct children are enumerated here; deeper levels are reached
						// through GetNamedElements.
						this.childEnumerator = this.container.Elements().GetEnumerator();
						// -3 records that the child enumerator is open and must be disposed.
						this.state = -3;
						break;
					case 1:
						this.state = -3;
						break;
					case 2:
						// -4 records that both enumerators are open while the nested one is
						// advanced.
						this.state = -4;
						resumeNested = true;
						break;
					default:
						completed = true;
						return false;
					}
					while (true)
					{
						// The nested sequence is drained before the next child is read, so results
						// keep the children's order.
						if (resumeNested)
						{
							if (this.nestedEnumerator.MoveNext())
							{
								this.currentElement = this.nestedEnumerator.Current;
								this.state = 2;
								completed = true;
								return true;
							}
							// DisposeInnerEnumerator puts the state back to -3, leaving only the
							// child enumerator open.
							this.DisposeInnerEnumerator();
							this.nestedEnumerator = null;
							resumeNested = false;
						}
						if (!this.childEnumerator.MoveNext())
						{
							break;
						}
						System.Xml.Linq.XElement child = this.childEnumerator.Current;
						// A child carrying the attribute is yielded itself, and its own
						// descendants are not searched by this iterator.
						if (child.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806)) != null)
						{
							this.currentElement = child;
							this.state = 1;
							completed = true;
							return true;
						}
						// A child without the attribute is searched through GetNamedElements, and
						// those results are yielded before the next sibling is read.
						this.nestedEnumerator = Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.GetNamedElements(child).GetEnumerator();
						this.state = -4;
						resumeNested = true;
					}
					// Every child has been consumed; DisposeOuterEnumerator sets state -1, so
					// later calls return false.
					this.DisposeOuterEnumerator();
					this.childEnumerator = null;
					completed = true;
					return false;
				}
				finally
				{
					if (!completed)
					{
						((System.IDisposable) this).Dispose();
					}
				}
			}
			/// <summary>
			/// State becomes -1 before disposing, so the iterator counts as finished even if
			/// Dispose throws.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			private void DisposeOuterEnumerator()
			{
				this.state = -1;
				if (this.childEnumerator != null)
				{
					this.childEnumerator.Dispose();
				}
			}
			/// <summary>
			/// Only disposes; callers that go on iterating clear nestedEnumerator themselves, as
			/// MoveNext does.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			private void DisposeInnerEnumerator()
			{
				this.state = -3;
				if (this.nestedEnumerator != null)
				{
					this.nestedEnumerator.Dispose();
				}
			}
			/// <summary>
			/// Returns the last yielded element, and keeps that value after the sequence ends.
			/// </summary>
			System.Xml.Linq.XElement System.Collections.Generic.IEnumerator<System.Xml.Linq.XElement>.Current
			{
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
				[System.Diagnostics.DebuggerHidden]
				get
				{
					return this.currentElement;
				}
			}
			/// <summary>
			/// A fresh walk needs a new GetEnumerator call instead.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			[System.Diagnostics.DebuggerHidden]
			void System.Collections.IEnumerator.Reset()
			{
				throw new System.NotSupportedException();
			}
			object System.Collections.IEnumerator.Current
			{
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
				[System.Diagnostics.DebuggerHidden]
				get
				{
					return this.currentElement;
				}
			}
			/// <summary>
			/// Returns this instance only on its first use, while the state is still -2 and the
			/// caller is on the creating thread. Any other call builds a new ElementIterator
			/// starting in state 0. Both paths copy containerArgument into container, so repeated
			/// enumerations walk the same container independently.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			[System.Diagnostics.DebuggerHidden]
			System.Collections.Generic.IEnumerator<System.Xml.Linq.XElement> System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement>.GetEnumerator()
			{
				Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ElementIterator iterator;
				if (this.state == -2 && this.initialThreadId == System.Environment.CurrentManagedThreadId)
				{
					this.state = 0;
					iterator = this;
				}
				else
				{
					iterator = new Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ElementIterator(0);
				}
				iterator.container = this.containerArgument;
				return iterator;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			[System.Diagnostics.DebuggerHidden]
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				// Non-generic enumeration goes through the generic path.
				return ((System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement>) this).GetEnumerator();
			}
		}
		/// <summary>
		/// Holds the arguments for RefreshOpenWindowFromManager so the refresh can run later
		/// through a parameterless method; both flags are read when InvokeRefresh runs, not when
		/// they are assigned.
		/// </summary>
		private sealed class DesignerRefreshContext
		{
			public WindowDesignerControl Owner;
			public bool restoreUnmanagedControls;
			public bool refreshVisuals;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal void InvokeRefresh()
			{
				this.Owner.RefreshOpenWindowFromManager(this.restoreUnmanagedControls, this.refreshVisuals);
			}
		}
		/// <summary>
		/// Element predicate that is true when the element's attribute keyed by
		/// StringTable.StringTable.Lookup(134806) equals control.Name, ordinally and
		/// case-sensitively. An element without that attribute reads as null and matches only a
		/// control whose Name is null.
		/// </summary>
		private sealed class ControlMatchContext
		{
			public WindowDesignerManager.CreatedDesignerControl control;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlName(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.control.Name, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Control predicate that compares Name ordinally with the stored name; a null name matches
		/// only controls whose Name is also null.
		/// </summary>
		private sealed class NameMatchContext
		{
			public string name;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesName(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.name, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Same ordinal Name comparison as NameMatchContext, over a separately captured name.
		/// </summary>
		private sealed class ControlNameMatchContext
		{
			public string name;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControl(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.name, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Ordinal, case-sensitive match of a control's Name against controlName.
		/// </summary>
		private sealed class ControlNameFilter
		{
			public string controlName;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlByName(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.controlName, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Element predicate that compares the attribute keyed by Lookup(134806) with controlName;
		/// a missing attribute matches only a null controlName.
		/// </summary>
		private sealed class AttributeNameFilter
		{
			public string controlName;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesAttributeName(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.controlName, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Returns the first element below data.RootElement, in document order, whose attribute
		/// equals the control's Name, or null if none does. The root itself is never tested because
		/// Descendants excludes it. Each call builds its own ControlElementPredicate, so one finder
		/// can serve many controls.
		/// </summary>
		private sealed class FirstControlElementFinder
		{
			public WindowDesignerManager.WindowXmlData data;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal System.Xml.Linq.XElement FindControlElement(WindowDesignerManager.CreatedDesignerControl control)
			{
				Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ControlElementPredicate a = new Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ControlElementPredicate();
				a.control = control;
				return System.Linq.Enumerable.FirstOrDefault<System.Xml.Linq.XElement>(this.data.RootElement.Descendants(), new System.Func<System.Xml.Linq.XElement, bool>(a.MatchesElementName));
			}
		}
		private sealed class ControlElementPredicate
		{
			public WindowDesignerManager.CreatedDesignerControl control;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesElementName(System.Xml.Linq.XElement element)
			{
				// String == is also an ordinal comparison, so this matches exactly like the
				// string.Equals calls in the sibling classes.
				return element.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value == this.control.Name;
			}
		}
		private sealed class PasteContext
		{
			public WindowDesignerManager.WindowXmlData pastedData;
			public string pasteParentName;
			/// <summary>
			/// Finds the control's element in pastedData and takes that element's parent. Returns
			/// true when the parent is the pasted root, when the parent's attribute equals
			/// pasteParentName, or when the parent's local name equals
			/// StringTable.StringTable.Lookup(138638) and the grandparent's attribute equals
			/// pasteParentName. Returns false in every other case.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool CanPasteUnder(WindowDesignerManager.CreatedDesignerControl control)
			{
				Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ControlElementMatcher a = new Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ControlElementMatcher();
				a.control = control;
				System.Xml.Linq.XElement root = this.pastedData?.RootElement;
				System.Xml.Linq.XElement b = (root == null ? null : System.Linq.Enumerable.FirstOrDefault<System.Xml.Linq.XElement>(root.Descendants(), new System.Func<System.Xml.Linq.XElement, bool>(a.MatchesControlElement)))?.Parent;
				// Also true when pastedData or its root is null, because both sides of the
				// comparison are then null.
				if (b != this.pastedData?.RootElement)
				{
					// If the control's element is missing, b is null and its attribute reads as
					// null, so this test passes only when pasteParentName is null as well.
					if (!string.Equals(b?.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.pasteParentName, System.StringComparison.Ordinal))
					{
						// One element of the Lookup(138638) kind may sit between the control and
						// the named parent, in which case the check moves up to the grandparent.
						if (string.Equals(b?.Name.LocalName, StringTable.StringTable.Lookup(138638), System.StringComparison.Ordinal))
						{
							return string.Equals(b.Parent?.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.pasteParentName, System.StringComparison.Ordinal);
						}
						return false;
					}
				}
				return true;
			}
		}
		/// <summary>
		/// Element predicate comparing the attribute keyed by Lookup(134806) with control.Name;
		/// control must be set before the predicate runs.
		/// </summary>
		private sealed class ControlElementMatcher
		{
			public WindowDesignerManager.CreatedDesignerControl control;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlElement(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.control.Name, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Same comparison as ControlElementMatcher, over its own captured control.
		/// </summary>
		private sealed class ControlAttributeMatcher
		{
			public WindowDesignerManager.CreatedDesignerControl control;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlAttribute(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.control.Name, System.StringComparison.Ordinal);
			}
		}
		/// <summary>
		/// Matches elements whose attribute keyed by Lookup(134806) equals controlName exactly.
		/// </summary>
		private sealed class ControlNameQuery
		{
			public string controlName;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesNamedElement(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.controlName, System.StringComparison.Ordinal);
			}
		}
		private sealed class SelectedAncestorChecker
		{
			public WindowDesignerManager.WindowXmlData windowData;
			public System.Collections.Generic.HashSet<string> selectedNames;
			public System.Func<System.Xml.Linq.XElement, bool> AncestorPredicate;
			/// <summary>
			/// Returns true unless the item's element in windowData has an ancestor whose attribute
			/// value is in selectedNames. This lets a caller keep only the topmost selected
			/// controls. An item with no matching element, or a null windowData, returns true.
			/// Example: with selectedNames {Panel1, Button1} and Button1 inside Panel1, Button1
			/// returns false and Panel1 returns true.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool IsNotUnderSelected(WindowDesignerManager.CreatedDesignerControl item)
			{
				Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ItemNameElementMatcher a = new Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.ItemNameElementMatcher();
				a.item = item;
				System.Xml.Linq.XElement root = this.windowData?.RootElement;
				System.Xml.Linq.XElement b = root == null ? null : System.Linq.Enumerable.FirstOrDefault<System.Xml.Linq.XElement>(root.Descendants(), new System.Func<System.Xml.Linq.XElement, bool>(a.MatchesItemNode));
				if (b != null)
				{
					// The ancestor predicate is created on first use and cached in
					// AncestorPredicate, so later items reuse one delegate.
					return !System.Linq.Enumerable.Any<System.Xml.Linq.XElement>(b.Ancestors(), this.AncestorPredicate ?? (this.AncestorPredicate = new System.Func<System.Xml.Linq.XElement, bool>(this.IsSelectedAncestor)));
				}
				return true;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool IsSelectedAncestor(System.Xml.Linq.XElement ancestor)
			{
				return this.selectedNames.Contains(ancestor.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value ?? "");
			}
		}
		private sealed class ItemNameElementMatcher
		{
			public WindowDesignerManager.CreatedDesignerControl item;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesItemNode(System.Xml.Linq.XElement node)
			{
				return string.Equals(node.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.item.Name, System.StringComparison.Ordinal);
			}
		}
		private sealed class DeletingElementMatcher
		{
			public WindowDesignerManager.CreatedDesignerControl deleting;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesDeletingNode(System.Xml.Linq.XElement node)
			{
				return string.Equals(node.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.deleting.Name, System.StringComparison.Ordinal);
			}
		}
		private sealed class DeletedNamesPairFilter
		{
			public System.Collections.Generic.HashSet<string> deletedNames;
			public System.Func<System.Collections.Generic.KeyValuePair<System.IntPtr, WindowDesignerManager.CreatedDesignerControl>, bool> DeletedPredicate;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool IsDeletedPair(System.Collections.Generic.KeyValuePair<System.IntPtr, WindowDesignerManager.CreatedDesignerControl> pair)
			{
				return this.deletedNames.Contains(pair.Value.Name);
			}
		}
		/// <summary>
		/// Shared with StructureHistoryApplier through UndoContext; isUndo is read when
		/// ApplySnapshot runs, so its value at that moment is the one passed to
		/// ApplyStructureHistory.
		/// </summary>
		private sealed class UndoFlagHolder
		{
			public WindowDesignerControl Designer;
			public bool isUndo;
		}
		private sealed class StructureHistoryApplier
		{
			public System.Collections.Generic.List<WindowDesignerManager.StructureHistoryChange> snapshot;
			public Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerControl.UndoFlagHolder UndoContext;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal void ApplySnapshot()
			{
				this.UndoContext.Designer.ApplyStructureHistory(this.snapshot, this.UndoContext.isUndo);
			}
		}
		/// <summary>
		/// Offers two predicates: one against a stored name, and one against recreatedRoot.Name,
		/// read on each call. recreatedRoot must be non-null before MatchesRecreatedRoot is used.
		/// </summary>
		private sealed class RecreatedRootMatcher
		{
			public string recreatedRootName;
			public WindowDesignerManager.CreatedDesignerControl recreatedRoot;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesRecreatedName(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.recreatedRootName, System.StringComparison.Ordinal);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesRecreatedRoot(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.recreatedRoot.Name, System.StringComparison.Ordinal);
			}
		}
		private sealed class DeletedControlsFilter
		{
			public System.Collections.Generic.HashSet<string> deletedNames;
			public System.Func<System.Collections.Generic.KeyValuePair<System.IntPtr, WindowDesignerManager.CreatedDesignerControl>, bool> DeletedPairPredicate;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool IsPairDeleted(System.Collections.Generic.KeyValuePair<System.IntPtr, WindowDesignerManager.CreatedDesignerControl> pair)
			{
				return this.deletedNames.Contains(pair.Value.Name);
			}
		}
		/// <summary>
		/// Carries one rect history change. RevertRect hands it to ApplyRectChange, and
		/// MatchesChangedControl finds the control it names by ordinal comparison with ControlName.
		/// </summary>
		private sealed class RectChangeContext
		{
			public WindowDesignerControl Designer;
			public WindowDesignerManager.ControlRectHistoryChange change;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal void RevertRect()
			{
				this.Designer.ApplyRectChange(this.change);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesChangedControl(WindowDesignerManager.CreatedDesignerControl x)
			{
				return string.Equals(x.Name, this.change.ControlName, System.StringComparison.Ordinal);
			}
		}
		private sealed class RectHistoryApplier
		{
			public WindowDesignerControl Designer;
			public System.Collections.Generic.List<WindowDesignerManager.ControlRectHistoryChange> snapshot;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal void ApplyRectSnapshot()
			{
				this.Designer.ApplyRectChanges(this.snapshot);
			}
		}
		private sealed class PlacementContext
		{
			public string previousPrimaryName;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesPreviousPrimary(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.previousPrimaryName, System.StringComparison.Ordinal);
			}
		}
		private sealed class ChangeItemContext
		{
			public WindowDesignerManager.ControlRectHistoryChange change;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesRectChange(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.change.ControlName, System.StringComparison.Ordinal);
			}
		}
		private sealed class ControlContext
		{
			public WindowDesignerManager.CreatedDesignerControl control;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlNode(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.control.Name, System.StringComparison.Ordinal);
			}
		}
		private sealed class NameContext
		{
			public string name;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesNameValue(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.name, System.StringComparison.Ordinal);
			}
		}
		private sealed class ExactNameMatcher
		{
			public string name;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesExactName(WindowDesignerManager.CreatedDesignerControl x)
			{
				return string.Equals(x.Name, this.name, System.StringComparison.Ordinal);
			}
		}
		private sealed class GridContext
		{
			public int grid;
			/// <summary>
			/// Rounds value to the nearest grid line counted from axisOrigin. Example: with grid 8,
			/// origin 10 and value 25, (25 - 10) / 8 = 1.875 rounds to 2, giving 10 + 16 = 26.
			/// Math.Round rounds halves to even, so value 14 (0.5 steps) snaps to 10 and value 22
			/// (1.5 steps) snaps to 26. grid must be nonzero for a finite step count.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal int SnapValue(int value, int axisOrigin)
			{
				return axisOrigin + (int) System.Math.Round((value - axisOrigin) / (double) this.grid) * this.grid;
			}
		}
		/// <summary>
		/// Holds a control name and a parent name. Two predicates test designer controls against
		/// each name, and one tests elements against controlName; all three compare ordinally.
		/// </summary>
		private sealed class ControlNameMatcher
		{
			public string controlName;
			public string parentName;
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControl(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.controlName, System.StringComparison.Ordinal);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesControlAttributeElement(System.Xml.Linq.XElement item)
			{
				return string.Equals(item.Attribute((System.Xml.Linq.XName) StringTable.StringTable.Lookup(134806))?.Value, this.controlName, System.StringComparison.Ordinal);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal bool MatchesParentName(WindowDesignerManager.CreatedDesignerControl item)
			{
				return string.Equals(item.Name, this.parentName, System.StringComparison.Ordinal);
			}
		}
	}
}
