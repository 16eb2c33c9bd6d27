/*
 * Provides a tree child list of view models whose selection rules and node creation come from the
 * owner's tree context. Incoming selections pass through FilterSelection according to the
 * context's selection mode. SetItemSelection maps model items back to descendant nodes by
 * equivalence. Rebuilds are skipped while the app shuts down. Explicit interface members forward
 * the events and index lookups to the typed list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
namespace OblaRo.ViewModels;
public class TreeItemViewModelList<TTreeNode, TItem> : TreeNodeList<TTreeNode, TItem>, ITreeItemViewModelList
	where TTreeNode : class, ITreeItemViewModel
	where TItem : class, IEquivalence, IHierarchic
	{
		public TreeItemViewModelList(ITreeItemViewModel owner)
			: base(owner)
			=> TreeContext = owner.TreeContext;
		/// <summary>
		/// Trims a requested selection to fit the selection mode. For example, in Siblings mode, [A
		/// (parent P), B (parent P), C (parent Q)] becomes [A, B], because only nodes sharing the
		/// first node's parent are kept.
		/// </summary>
		protected override IReadOnlyArray<TTreeNode> FilterSelection(IReadOnlyArray<TTreeNode> selected)
			=> TreeContext.SelectionMode switch
			{
				TreeSelectionMode.None => ReadOnlyArray<TTreeNode>.Empty,
				TreeSelectionMode.Single => selected.FirstOrDefault().AsReadOnlyArrayOfWhereNotNull(),
				TreeSelectionMode.Siblings
					=> (selected.FirstOrDefault() as ITreeItemViewModel)?
						.Parent is var parent
						? selected
							.Where(s => (s as ITreeItemViewModel).Parent == parent)
							.ToReadOnly()
						: selected,
				TreeSelectionMode.Any or _
				=> selected
			};
		[SuppressMessage("Minor Code Smell", "S3267:Loops should be simplified with \"LINQ\" expressions", Justification = "<Pending>")]
		public void SetItemSelection(IReadOnlyArray<TItem> items)
		{
			if (items.Count == 0)
			{
				ClearSelection();
			}
			else if (!items.TryCheckSequenceEquivalence(
				SelectedDescendants.Select(i => i.Item).WhereNotNull().ToReadOnly(),
				Tolerance.None,
				out bool equal
			) || !equal)
			{
				var matching = Owner.FindDescendants<TTreeNode>(d => items.ContainsEquivalent(d.Item));
				// If no descendant holds any of the items, the old selection stays as it was
				// rather than being cleared.
				if (matching.Count > 0)
					SetSelection(matching);
			}
		}
		protected override void RebuildChildNodes(IExecutionStatus status)
		{
			if (TreeContext.IsAppShuttingDown)
				return;
			base.RebuildChildNodes(status);
		}
		protected override TTreeNode CreateChild(TItem item)
			=> (TTreeNode)TreeContext.CreateNode();
		public ITreeContext TreeContext { get; }

		event EventHandler<CollectionChangeEventArgs>? ITreeItemViewModelList.ItemsChanged
		{
			add => ((IReadOnlyObservableList<TTreeNode>)this).ItemsChanged += value;
			remove => ((IReadOnlyObservableList<TTreeNode>)this).ItemsChanged -= value;
		}

		int ITreeItemViewModelList.IndexOf(ITreeNode node)
			=> node is TTreeNode child ? IndexOf(child) : -1;
	}
