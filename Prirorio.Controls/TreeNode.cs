/*
 * Builds a tree of nodes over data objects and keeps one shared flat list of the rows currently
 * visible, in display order, so a list control can show the tree. The public Create builds the
 * whole tree from a root object, reading children through IObservableTreeItem and initial expanded
 * state through IStateReportingTreeItem, then fills the list with the root's children; the root
 * itself is never given a row. Every node of a tree holds the same list, and a node's row index
 * (its anchor) is found by a preorder walk from the root over expanded nodes. Expanding,
 * collapsing, change events from the source collections and re-sorting all insert or remove blocks
 * of rows at such an anchor, each block being one node and its visible descendants. An optional
 * comparer built from SortDescriptions by reflection is copied down the tree and decides child
 * order and where new items go.
 */
namespace Prirorio.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.ComponentModel;
    using System.Reflection;

    /// <summary>
    /// The row methods below treat _linearized as holding each non-root node whose ancestors are
    /// all expanded, in preorder of Children, and GetLinearizedAnchor computes row indexes on that
    /// assumption.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        #region Static

        /// <summary>
        /// Builds the tree for source and fills linearized with the rows of the root's children,
        /// starting at index 0. The root is forced expanded whatever its data reports, and
        /// SyncActualState writes that back; setting _isExpanded directly skips the setter, so no
        /// IsExpandedChanged is raised here. Each child's Expand returns the index after its block,
        /// which chains the blocks one after another.
        /// </summary>
        public static TreeNode Create(IList<TreeNode> linearized, object source)
        {
            var node = Create(null, source, linearized);
            var offset = 0;

            node._isExpanded = true;
            node.SyncActualState();

            foreach (var child in node.Children)
            {
                offset = child.Expand(offset);
            }

            return node;
        }

        #endregion

        #region Fields

        readonly TreeNode _parent;
        /// <summary>
        /// The root points to itself and every other node copies its parent's value; Reset uses it
        /// to tell the root from other nodes.
        /// </summary>
        readonly TreeNode _root;
        /// <summary>
        /// The enumerable returned by the data's GetChildren, or null when the data is not an
        /// IObservableTreeItem or returns null. RestoreSortRecursive and Reset take the source
        /// order from it.
        /// </summary>
        readonly IEnumerable _sourceCollection;
        /// <summary>
        /// Row list shared by every node of one tree; the root receives it and each child takes its
        /// parent's.
        /// </summary>
        readonly IList<TreeNode> _linearized;

        /// <summary>
        /// Child nodes in display order: source order while no comparer is set, otherwise comparer
        /// order. Row positions are derived from this order, so changing it without changing
        /// _linearized leaves the rows out of step.
        /// </summary>
        public readonly List<TreeNode> Children = new List<TreeNode>();

        List<SortDescription> _sortDescriptions = new List<SortDescription>();

        bool _isExpanded;

        bool _isEditing;

        /// <summary>
        /// -1 for the root, the parent's level plus one otherwise, so the root's children are at 0.
        /// </summary>
        int _level;

        public event EventHandler IsExpandedChanged;

        public event EventHandler HasChildrenChanged;

        /// <summary>
        /// Null means children keep source order. Create copies the parent's comparer and
        /// SetSortRecursive sets one through a whole subtree.
        /// </summary>
        Func<object, object, int> _sortComparer;

        #endregion

        #region Props

        public object Data { get; }

        /// <summary>
        /// Follows Children, not the source; HasChildrenChanged is raised after every handled
        /// source change event.
        /// </summary>
        public bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        /// <summary>
        /// The root's _level is -1, so the clamp reports it as 0 like its children; a grandchild of
        /// the root reports 1.
        /// </summary>
        public int Level
        {
            get { return Math.Max(_level, 0); }
        }

        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                _isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
            }
        }

        /// <summary>
        /// Data that is not an IObservableTreeItem is always selectable.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                var observableTreeItem = Data as IObservableTreeItem;
                return observableTreeItem == null || observableTreeItem.IsSelectable;
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Does nothing when the value is unchanged, so IsExpandedChanged fires only on a real
            // change. A node hidden by a collapsed ancestor only flips its flag; Expand and
            // Linearize read that flag once the ancestor is shown.
            set
            {
                if (_isExpanded != value)
                {
                    if (value)
                    {
                        // Rows for the visible subtree of each child are inserted right after this
                        // node's row, one subtree after another. A node hidden by a collapsed
                        // ancestor has no row (anchor -1); its children get rows when it is shown.
                        _isExpanded = true;

                        var offset = GetLinearizedAnchor() + 1;
                        if (offset > 0)
                        {
                            foreach (var child in Children)
                            {
                                offset = child.Expand(offset);
                            }
                        }
                    }
                    else
                    {
                        // Collapse runs while _isExpanded is still true because it counts the rows
                        // to remove through CountExpandedDescendants, which only descends into
                        // expanded nodes; with the flag cleared first it would count no rows.
                        Collapse();

                        _isExpanded = false;
                    }

                    // In both branches the new state is then written back to data implementing
                    // IStateReportingTreeItem.
                    SyncActualState();

                    OnIsExpandedChanged();
                }
            }
        }

        public bool IsSelected { get; set; }
        public TreeNode Parent => _parent;

        #endregion

        #region Constructor

        /// <summary>
        /// Subscribes to the children collection when it raises change events; Unsubscribe removes
        /// the handler, and RemoveChild and Reset call it for the nodes they drop.
        /// </summary>
        TreeNode(TreeNode parent, object data, IEnumerable children, IList<TreeNode> linearized)
        {
            if (linearized == null) throw new ArgumentNullException(nameof(linearized));

            _parent = parent;
            _root = parent?._root ?? this;
            _sourceCollection = children;
            _linearized = linearized;

            Data = data;

            var collection = children as INotifyCollectionChanged;
            if (collection != null)
            {
                collection.CollectionChanged += ObservableSourceOnCollectionChanged;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only data implementing IStateReportingTreeItem is updated; other data never sees the
        /// state.
        /// </summary>
        void SyncActualState()
        {
            var stateReportingTreeItem = Data as IStateReportingTreeItem;
            if (stateReportingTreeItem != null)
            {
                stateReportingTreeItem.TreeItemState = _isExpanded ? TreeItemState.Expanded : TreeItemState.Collapsed;
            }
        }

        /// <summary>
        /// Inserts this node's row at offset, then, if this node is expanded, the blocks of its
        /// children after it, and returns the index just past everything inserted. Example: an
        /// expanded node with a collapsed child B and a leaf C, expanded at 3, puts itself at 3, B
        /// at 4, C at 5 and returns 6; B's own children get no rows.
        /// </summary>
        int Expand(int offset)
        {
            _linearized.Insert(offset, this);
            offset++;

            if (IsExpanded)
            {
                foreach (var child in Children)
                {
                    offset = child.Expand(offset);
                }
            }

            return offset;
        }

        /// <summary>
        /// Removes the rows of this node's visible descendants and keeps its own row.
        /// </summary>
        void Collapse()
        {
            // Starting at -1 leaves this node out of the count, so only the rows below it are
            // counted. A node hidden by a collapsed ancestor (anchor -1) has no rows to remove.
            var count = CountExpandedDescendants(-1);
            var offset = GetLinearizedAnchor() + 1;

            for (var i = 0; offset > 0 && i < count; i++)
            {
                _linearized.RemoveAt(offset);
            }
        }

        /// <summary>
        /// Returns count plus one for this node plus one for each descendant reached through
        /// expanded nodes only. Example: starting at 0 on an expanded node with two leaf children
        /// gives 3; on a collapsed node it gives 1 whatever lies below.
        /// </summary>
        int CountExpandedDescendants(int count)
        {
            count++;

            if (IsExpanded)
            {
                foreach (var child in Children)
                {
                    count = child.CountExpandedDescendants(count);
                }
            }

            return count;
        }

        /// <summary>
        /// Preorder walk from node over expanded nodes that adds one for each visited node with a
        /// parent until this node is reached; the count at that moment is the number of rows before
        /// this node. count is passed by reference so rows counted in sibling subtrees already
        /// walked carry over. Returns -1 when this node is never reached, as when a collapsed
        /// ancestor hides it or it is not yet in its parent's Children.
        /// </summary>
        int CountExpandedAscendants(TreeNode node, ref int count)
        {
            if (Equals(node, this)) { return count; }
            // The root has no parent and no row, so it adds nothing.
            if (node.Parent != null) { count += 1; }

            if (node.IsExpanded)
            {
                foreach (var child in node.Children)
                {
                    var result = CountExpandedAscendants(child, ref count);
                    if (result >= 0) { return result; }
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds one node and, recursively, its whole subtree. The expanded state comes from the
        /// data's IStateReportingTreeItem when it has one, else from initialState. IsExpanded is
        /// set before any child exists and before the node is in its parent's Children, so the
        /// setter inserts no rows here; rows come later from the public Create, InsertChild or an
        /// ancestor's Expand.
        /// </summary>
        static TreeNode Create(
            TreeNode parent, 
            object source, 
            IList<TreeNode> linearized = null, 
            TreeItemState initialState = TreeItemState.Collapsed)
        {
            var observableTreeItem = (source as IObservableTreeItem);
            var children = observableTreeItem?.GetChildren();

            // linearized is null for every non-root call, so the node takes its parent's list.
            var node = new TreeNode(parent, source, children, linearized ?? (parent._linearized))
            {
                _level = parent != null ? parent._level + 1 : -1
            };


            var stateReportingTreeItem = source as IStateReportingTreeItem;
            if (stateReportingTreeItem != null)
            {
                initialState = stateReportingTreeItem.TreeItemState;
            }

            node.IsExpanded = initialState == TreeItemState.Expanded;
            // The comparer has to be set before node.Sort below, which orders the child items with
            // it.
            node._sortComparer = parent != null ? parent._sortComparer : null;

            if (children != null)
            {
                var sorted = node.Sort(children);
                foreach (var child in sorted)
                {
                    node.Children.Add(Create(node, child));
                }
            }

            return node;
        }

        /// <summary>
        /// Adds the child to Children first, because GetLinearizedAnchor finds the child's row
        /// index by walking Children; the anchor is then the index where the child's block belongs.
        /// A negative index throws here, and an index past Children.Count throws from List.Insert.
        /// </summary>
        void InsertChild(int index, TreeNode child)
        {
            if (index < 0) { throw new ArgumentOutOfRangeException(); }

            Children.Insert(index, child);

            if (IsExpanded)
            {
                // The anchor is -1 while a collapsed ancestor hides this node; the child then gets
                // its rows when this node is shown.
                var anchor = child.GetLinearizedAnchor();
                if (anchor >= 0) { child.Expand(anchor); }
            }
        }

        /// <summary>
        /// Rows are removed while the child is still in Children, since its anchor can only be
        /// found there, so Children.RemoveAt comes last. Unsubscribe detaches the whole dropped
        /// subtree from its source collections.
        /// </summary>
        void RemoveChild(int index)
        {
            if (index < 0) { throw new ArgumentOutOfRangeException(); }

            var child = Children[index];
            child.Unsubscribe();

            if (IsExpanded)
            {
                var offset = child.GetLinearizedAnchor();
                // Starting at 0 counts the child's own row as well as its visible descendants. A
                // child hidden by a collapsed ancestor (offset -1) has no rows.
                var count = offset >= 0 ? child.CountExpandedDescendants(0) : 0;

                for (var i = 0; i < count; i++)
                {
                    // Each RemoveAt at the same offset shifts the next row of the block into that
                    // slot, so count removals clear the whole block.
                    _linearized.RemoveAt(offset);
                }
            }

            Children.RemoveAt(index);
        }

        /// <summary>
        /// Row index of this node in the shared list, or -1 if it has no row; the walk starts from
        /// the top of the tree, and the root reaches itself at once and gets 0. Example: under an
        /// expanded root with children A (expanded, one child A1) and B, the walk counts A and A1
        /// before reaching B, so B's anchor is 2 and the rows are A, A1, B.
        /// </summary>
        int GetLinearizedAnchor()
        {
            var root = this;

            var offset = 0;

            while (root._parent != null)
            {
                root = root._parent;
            }

            return CountExpandedAscendants(root, ref offset);
        }

        /// <summary>
        /// Detaches the change handler from this node's source collection and from those of all its
        /// descendants; rows and Children are left as they are.
        /// </summary>
        public void Unsubscribe()
        {
            var collectionChanged = _sourceCollection as INotifyCollectionChanged;
            if (collectionChanged != null)
            {
                collectionChanged.CollectionChanged -= ObservableSourceOnCollectionChanged;
            }

            foreach (var child in Children)
            {
                child.Unsubscribe();
            }
        }

        /// <summary>
        /// A negative startingIndex means the event gave no position, so each item goes at its
        /// comparer position, or at the end without a comparer. Otherwise items go at their
        /// comparer position, or at startingIndex, startingIndex+1 and so on; without a comparer
        /// Children follows source order, so source positions serve as child positions.
        /// </summary>
        void InsertItems(int startingIndex, IList items)
        {
            if (startingIndex < 0)
            {
                foreach (var item in items)
                {
                    var state = TreeItemState.Collapsed;
                    var stateReportingTreeItem = item as IStateReportingTreeItem;
                    if (stateReportingTreeItem != null)
                    {
                        state = stateReportingTreeItem.TreeItemState;
                    }

                    // Create reads the same interface again and lets it win over the state passed
                    // here.
                    InsertChild(
                        GetSortedIndexForItem(item, Children.Count),
                        Create(this, item, initialState: state));
                }
            }
            else
            {
                var offset = startingIndex;

                for (var i = 0; i < items.Count; i++)
                {
                    var state = TreeItemState.Collapsed;
                    var stateReportingTreeItem = items[i] as IStateReportingTreeItem;
                    if (stateReportingTreeItem != null)
                    {
                        state = stateReportingTreeItem.TreeItemState;
                    }

                    InsertChild(
                        GetSortedIndexForItem(items[i], offset), 
                        Create(this, items[i], initialState: state));

                    offset++;
                }
            }
        }

        /// <summary>
        /// Null or empty descriptions clear the comparer through this node's subtree and put every
        /// Children list back in source order; otherwise a combined comparer is set through the
        /// subtree and every Children list is sorted with it. Relinearize then clears the whole
        /// shared row list and refills it from this node's children, since sorting moved nodes
        /// without moving their rows.
        /// </summary>
        public void SetSort(SortDescription[] sortDescriptions)
        {
            if (sortDescriptions == null || sortDescriptions.Length == 0)
            {
                SetSortRecursive(null);
                RestoreSortRecursive();
            }
            else
            {
                SetSortRecursive(BuildSortComparer(sortDescriptions));
                SortRecursive();
            }

            Relinearize();
        }

        /// <summary>
        /// Restores the sort to the original collection
        /// </summary>
        void RestoreSortRecursive()
        {
            // Each source item is matched to the child whose Data equals it; First throws
            // InvalidOperationException when an item has no such child. A node without a source
            // collection keeps its children and its subtree is not visited.
            if (_sourceCollection == null) { return; }

            var sorted = new List<TreeNode>();
            foreach (var item in _sourceCollection)
            {
                var node = Children.First(x => Equals(x.Data, item));
                sorted.Add(node);
            }

            Children.Clear();
            Children.AddRange(sorted);
            foreach (var child in Children)
            {
                child.RestoreSortRecursive();
            }
        }

        void SetSortRecursive(Func<object, object, int> sortComparer)
        {
            _sortComparer = sortComparer;

            foreach (var node in Children)
            {
                node.SetSortRecursive(sortComparer);
            }
        }

        /// <summary>
        /// Sorts TreeNode objects, which the comparer unwraps to their Data. List.Sort is not
        /// stable, so children that compare equal, including those the comparer cannot order, may
        /// change relative order.
        /// </summary>
        void SortRecursive()
        {
            Children.Sort(new DelegateComparer(_sortComparer));

            foreach (var node in Children)
            {
                node.SortRecursive();
            }
        }

        /// <summary>
        /// Linearize appends each child's block in preorder, the same order Expand produces.
        /// </summary>
        void Relinearize()
        {
            _linearized.Clear();

            foreach (var child in Children)
            {
                child.Linearize();
            }
        }

        void Linearize()
        {
            _linearized.Add(this);

            if (IsExpanded)
            {
                foreach (var child in Children)
                {
                    child.Linearize();
                }
            }
        }

        /// <summary>
        /// The first description that tells two items apart decides and later ones only break ties;
        /// with descriptions for Name then Size, two items with the same Name are ordered by Size.
        /// The Select is deferred, so the per-description comparers are built again on each
        /// comparison.
        /// </summary>
        Func<object, object, int> BuildSortComparer(SortDescription[] sortDescriptions)
        {
            var comparers = sortDescriptions.Select(BuildSortComparer);

            return (a, b) =>
            {
                var result = 0;

                foreach (var comparer in comparers)
                {
                    result = comparer(a, b);

                    if (result != 0) { return result; }
                }

                return result;
            };
        }

        /// <summary>
        /// Compares two items, or two nodes through their Data, by the property named in the
        /// description, read by reflection on each runtime type. Every case it cannot order gives
        /// 0: a null item, equal items, a property not found, equal or null values, values of
        /// different runtime types, or values that are not IComparable. Descending negates the
        /// result, so values 3 and 5 give a negative result ascending and a positive one
        /// descending, putting 5 first.
        /// </summary>
        Func<object, object, int> BuildSortComparer(SortDescription sortDescription)
        {
            return (a, b) =>
            {
                if (a == null || b == null) { return 0; }
                if (Equals(a, b)) { return 0; }

                if (a is TreeNode) { a = ((TreeNode)a).Data; }
                if (b is TreeNode) { b = ((TreeNode)b).Data; }

                var typeA = a.GetType();
                var typeB = b.GetType();

                var propertyInfoA = typeA.GetProperty(sortDescription.PropertyName);
                var propertyInfoB = typeB.GetProperty(sortDescription.PropertyName);

                if (propertyInfoA == null || propertyInfoB == null)
                {
                    return 0;
                }

                var valueA = propertyInfoA.GetValue(a);
                var valueB = propertyInfoB.GetValue(b);

                if (Equals(valueA, valueB))
                {
                    return 0;
                }

                if (valueA == null || valueB == null)
                {
                    return 0;
                }

                var valueType = valueA.GetType();
                if (valueB.GetType() != valueType)
                {
                    return 0;
                }

                var value = valueA as IComparable;

                if (value == null)
                {
                    return 0;
                }

                var result = value.CompareTo(valueB);

                // If sort direction is descending, invert result
                if (sortDescription.Direction == ListSortDirection.Descending)
                {
                    return -result;
                }

                return result;
            };
        }

        /// <summary>
        /// Returns the collection itself when no comparer is set, otherwise a sorted list copy of
        /// its items.
        /// </summary>
        IEnumerable Sort(IEnumerable collection)
        {
            if (_sortComparer == null) { return collection; }

            var list = new List<object>();
            foreach (var item in collection)
            {
                list.Add(item);
            }

            list.Sort(new DelegateComparer(_sortComparer));

            return list;
        }

        /// <summary>
        /// Maps a source index to a Children index. Without a comparer the two match and index is
        /// returned as is; with one, the child whose Data equals item is searched for, and index is
        /// returned if none is found.
        /// </summary>
        int GetSortedIndexForOriginal(int index, object item)
        {
            if (_sortComparer != null)
            {
                for (var i = 0; i < Children.Count; i++)
                {
                    if (Equals(Children[i].Data, item))
                    {
                        return i;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Linear scan over Children. Example: children with sort values 1, 4 and 7 and a new item
        /// with 5, ascending: 1 and 4 compare below it and 7 does not, so the item goes at 2.
        /// </summary>
        int GetSortedIndexForItem(object item, int defaultIndex)
        {
            if (_sortComparer != null)
            {
                //update index to represent the index of the sorted collection
                for (var i = 0; i < Children.Count; i++)
                {
                    // The new item goes before the first child that does not sort below it. If
                    // every child sorts below it, it goes last; with no sort defaultIndex is used.
                    var comparerResult = _sortComparer(Children[i].Data, item);
                    if (comparerResult >= 0)
                    {
                        return i;
                    }
                }

                return Children.Count;
            }

            return defaultIndex;
        }

        /// <summary>
        /// Moves the block of rows of the child at bIndex (its row and its visible descendants) to
        /// the anchor of the child at aIndex, then exchanges the two entries in Children. The rows
        /// from aLinearizedAnchor up to b's old block shift down by the size of the moved block;
        /// for adjacent children, as with bIndex = aIndex + 1, b's block ends up directly before
        /// a's. Both children need rows, which means this node is expanded and shown.
        /// </summary>
        void Swap(int aIndex, int bIndex) //aIndex < bIndex
        {
            var aNode = Children[aIndex];
            var aLinearizedAnchor = aNode.GetLinearizedAnchor();

            var bNode = Children[bIndex];
            var bLinearizedAnchor = bNode.GetLinearizedAnchor();

            var bExpandedCount = bNode.CountExpandedDescendants(0);
            var linearizedTemp = new List<TreeNode>();

            // Removes b's block from its last row back to its first, which keeps the lower indexes
            // valid and leaves linearizedTemp holding the block reversed; the insert loop reads it
            // from the end to restore the order. Example: rows b and b1 at 5 and 6 give
            // linearizedTemp = [b1, b], and b then b1 are inserted from aLinearizedAnchor on.
            for (var i = bLinearizedAnchor + bExpandedCount - 1; i >= bLinearizedAnchor; i--)
            {
                linearizedTemp.Add(_linearized[i]);
                _linearized.RemoveAt(i);
            }

            var tempIndex = linearizedTemp.Count - 1;
            var insertIndex = aLinearizedAnchor;

            while (tempIndex >= 0)
            {
                _linearized.Insert(insertIndex, linearizedTemp[tempIndex]);
                tempIndex--;
                insertIndex++;
            }

            Children[aIndex] = bNode;
            Children[bIndex] = aNode;
        }

        /// <summary>
        /// A negative startingIndex or several items take the scan path, removing every child whose
        /// Data equals one of the items. The scan runs from the last child down, so removing child
        /// i does not shift the children not yet visited. A single item with a known index is
        /// mapped through GetSortedIndexForOriginal.
        /// </summary>
        void RemoveItems(int startingIndex, IList items)
        {
            if (startingIndex < 0 || items.Count > 1) //sorted, should iterate all children
            {
                for (var i = Children.Count - 1; i >= 0; i--)
                {
                    foreach (var item in items)
                    {
                        if (Equals(Children[i].Data, item))
                        {
                            RemoveChild(i);
                            break;
                        }
                    }
                }
            }
            else
            {
                RemoveChild(GetSortedIndexForOriginal(startingIndex, items[0]));
            }
        }

        /// <summary>
        /// Drops all children and builds them again from the source collection, in comparer order
        /// when one is set. The root clears the whole row list; another node removes only its
        /// visible descendants' rows and keeps its own. InsertChild then adds rows for each new
        /// child when this node is expanded and shown.
        /// </summary>
        void Reset()
        {
            foreach (var child in Children)
            {
                child.Unsubscribe();
            }

            if (ReferenceEquals(_root, this))
            {
                _linearized.Clear();
            }
            else
            {
                Collapse();
            }

            Children.Clear();

            var sorted = Sort(_sourceCollection);
            foreach (var item in sorted)
            {
                InsertChild(
                    Children.Count,
                    Create(this, item));
            }
        }

        /// <summary>
        /// Replace and Move are handled as removing the old items and inserting the new ones, so a
        /// moved or replaced item gets a new node built from its data, with its state from
        /// IStateReportingTreeItem or collapsed. HasChildrenChanged is raised after every handled
        /// action, whether or not the count changed; an unknown action throws before that.
        /// </summary>
        void ObservableSourceOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    InsertItems(args.NewStartingIndex, args.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveItems(args.OldStartingIndex, args.OldItems);
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    RemoveItems(args.OldStartingIndex, args.OldItems);
                    InsertItems(args.NewStartingIndex, args.NewItems);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    Reset();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            OnHasChildrenChanged();
        }

        protected virtual void OnIsExpandedChanged()
        {
            IsExpandedChanged?.Invoke(this, EventArgs.Empty);
        }


        protected virtual void OnHasChildrenChanged()
        {
            HasChildrenChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Adapts a Func comparer to IComparer&lt;object&gt; for List.Sort.
        /// </summary>
        class DelegateComparer : IComparer<object>
        {
            readonly Func<object, object, int> _comparer;

            public DelegateComparer(Func<object, object, int> comparer)
            {
                _comparer = comparer;
            }

            public int Compare(object x, object y)
            {
                return _comparer(x, y);
            }
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    public enum DropDownButtonPopupPlacement
    {
        AboveAndBeyond,
        Everywhere
    }

    /// <summary>
    /// GetChildren is called when the node is created; a null result means no children, and a
    /// result that implements INotifyCollectionChanged is tracked for adds, removes, moves,
    /// replaces and resets.
    /// </summary>
    public interface IObservableTreeItem
    {
        bool IsSelectable { get; }

        IEnumerable GetChildren();
    }

    /// <summary>
    /// TreeItemState is read when a node is created and written whenever its expanded state
    /// changes; the public Create writes Expanded for the root.
    /// </summary>
    public interface IStateReportingTreeItem
    {
        TreeItemState TreeItemState { get; set;  }
    }

    public enum TreeItemState
    {
        Collapsed,
        Expanded
    }

    public enum TreeListSortDirection
    {
        /// <summary>
        /// No sorting is applied (the collection is sorted as defined at the source)
        /// </summary>
        Default,
        Ascending,
        Descending
    }

}
