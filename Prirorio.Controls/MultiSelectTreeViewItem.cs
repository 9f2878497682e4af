namespace Prirorio.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Item of <see cref="MultiSelectTreeView"/>
    /// </summary>
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(MultiSelectTreeViewItem))]
    public class MultiSelectTreeViewItem : TreeViewItem
    {
        /// <summary>
        /// Owning tree, passed unchanged to every child container so items at any depth can compare
        /// against its CurrentItem. May be null; only PrepareContainerForItemOverride reads it, and
        /// it checks first.
        /// </summary>
        private readonly MultiSelectTreeView _treeView;

        /// <summary>
        /// Identifies the <see cref="IsActive"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(MultiSelectTreeViewItem), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IsSelectable"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectableProperty = DependencyProperty.Register(
            "IsSelectable", typeof(bool), typeof(MultiSelectTreeViewItem), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the <see cref="HighlightBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register(
            "HighlightBrush", typeof(Brush), typeof(MultiSelectTreeViewItem), new PropertyMetadata(SystemColors.HighlightBrush));

        static MultiSelectTreeViewItem()
        {
            // Makes the theme look up a style keyed on this type instead of reusing the plain
            // TreeViewItem style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(MultiSelectTreeViewItem), new FrameworkPropertyMetadata(typeof(MultiSelectTreeViewItem)));
        }

        /// <summary>
        /// Initializes a new instance of the MultiSelectTreeViewItem class.
        /// </summary>
        /// <param name="treeView">The tree view that owns this item.</param>
        public MultiSelectTreeViewItem(MultiSelectTreeView treeView)
        {
            this._treeView = treeView;
        }

        /// <summary>
        /// Gets or sets the Brush for highlighting the font when the item is selected.
        /// </summary>
        public Brush HighlightBrush
        {
            get { return (Brush)this.GetValue(HighlightBrushProperty); }
            set { this.SetValue(HighlightBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item should be selectable.
        /// </summary>
        public bool IsSelectable
        {
            get { return (bool)this.GetValue(IsSelectableProperty); }
            set { this.SetValue(IsSelectableProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item should be "active".
        /// </summary>
        public bool IsActive
        {
            get { return (bool)this.GetValue(IsActiveProperty); }
            set { this.SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// Sets the <see cref="IsActive"/> state to the given value, if the item is selectable.
        /// </summary>
        public void TryChangeState(bool state)
        {
            // A non-selectable item keeps whatever IsActive value it already has.
            if (!this.IsSelectable)
            {
                return;
            }

            this.IsActive = state;
        }

        /// <inheritdoc/>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Marking the event handled and skipping the base handler keeps the click from
            // selecting the item.
            if (!this.IsSelectable)
            {
                e.Handled = true;
                return;
            }

            base.OnMouseLeftButtonDown(e);
        }

        /// <inheritdoc/>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Generated children get the same owner, so the CurrentItem check works on nested
            // levels too.
            return new MultiSelectTreeViewItem(this._treeView);
        }

        /// <inheritdoc/>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already of this type serve as their own containers and are not
            // wrapped.
            return item is MultiSelectTreeViewItem;
        }

        /// <inheritdoc/>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            // The comparison is reference equality on object, so only the same instance as
            // CurrentItem is selected, not an equal copy or another boxed value.
            if (this._treeView != null && this._treeView.CurrentItem == item)
            {
                ((MultiSelectTreeViewItem)element).IsSelected = true;
            }
        }
    }
}
