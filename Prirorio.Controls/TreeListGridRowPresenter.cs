using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Prirorio.Controls
{
    /// <summary>
    /// Lays out one tree row's GridView cells the way the base presenter does, but shifts the tree
    /// column's cell right by an indent and sizes the column to fit that indent. It reaches
    /// non-public base members through the delegates that the static constructor builds.
    /// </summary>
    public class TreeListGridRowPresenter : GridViewRowPresenter
    {
        /// <summary>
        /// StateGetter's integer is cast to this enum in measure and arrange, so each name only
        /// means something if its number matches the value that the column's non-public State
        /// property returns.
        /// </summary>
        private enum GridViewColumnState
        {
            Balanced = 0,
            BalancedNext = 1,
            Filling = 2,
            Fixed = 3
        }

        /// <summary>
        /// Nesting depth of the row. Each level adds 10 units to the tree column's indent in both
        /// measure and arrange.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
            nameof(Level), typeof(int), typeof(TreeListGridRowPresenter), new PropertyMetadata(default(int)));

        /// <summary>
        /// When true, arrange places the expander. Measure still measures the expander whenever a
        /// tree column is present, whatever this value is.
        /// </summary>
        public static readonly DependencyProperty IsExpandableProperty = DependencyProperty.Register(
            nameof(IsExpandable), typeof(bool), typeof(TreeListGridRowPresenter), new PropertyMetadata(default(bool)));

        /// <summary>
        /// Kept in step with the expander's IsChecked by the two-way binding that the Expander
        /// setter creates.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            nameof(IsExpanded), typeof(bool), typeof(TreeListGridRowPresenter), new PropertyMetadata(default(bool)));

        /// <summary>
        /// Each delegate takes the target instance as object and is filled once by the static
        /// constructor.
        /// </summary>
        private static readonly Func<object, UIElementCollection> InternalChildrenGetter;
        private static readonly Func<object, int> ColumnActualIndexGetter;
        private static readonly Func<object, List<double>> DesiredWidthListGetter;
        private static readonly Func<object, double> DesiredWidthGetter;
        private static readonly Func<object, bool> IsOnCurrentPageGetter;
        private static readonly Func<object, int> StateGetter;
        private static readonly Action<object> EnsureDesiredWidthListInvoker;
        private static readonly Action<object, object, EventArgs> OnLayoutUpdatedInvoker;
        private static readonly Action<object, bool> IsOnCurrentPageValidSetter;
        private static readonly Action<object, double> EnsureWidthInvoker;

        public bool IsExpanded
        {
            get => (bool) GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public int Level
        {
            get => (int) GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        public bool IsExpandable
        {
            get => (bool) GetValue(IsExpandableProperty);
            set => SetValue(IsExpandableProperty, value);
        }

        private ToggleButton _expander;

        /// <summary>
        /// Measure and arrange use this button without a null check when a tree column exists or
        /// IsExpandable is true, so it must be set before layout in those cases.
        /// </summary>
        public ToggleButton Expander
        {
            get => _expander;
            set
            {
                _expander = value;
                if (_expander != null)
                {
                    // Two-way, so clicking the button sets this row's IsExpanded, and setting
                    // IsExpanded in code updates the button.
                    var binding = new Binding()
                    {
                        Source = this,
                        Path = new PropertyPath(nameof(IsExpanded)),
                        Mode = BindingMode.TwoWay
                    };

                    BindingOperations.SetBinding(_expander, ToggleButton.IsCheckedProperty, binding);
                }
            }
        }

        /// <summary>
        /// Looks up non-public members of GridViewRowPresenter and GridViewColumn by name once per
        /// type. It wraps each one in a delegate so the layout code can read, set or invoke them
        /// like ordinary members.
        /// </summary>
        static TreeListGridRowPresenter()
        {
            // Instance members of any visibility are searched, because the targets are internal or
            // private.
            const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            var internalChildren = typeof(GridViewRowPresenter).GetProperty("InternalChildren", bindingFlags);
            var isOnCurrentPage = typeof(GridViewRowPresenter).GetProperty("IsOnCurrentPage", bindingFlags);
            var desiredWidthList = typeof(GridViewRowPresenter).GetProperty("DesiredWidthList", bindingFlags);
            var isOnCurrentPageValid = typeof(GridViewRowPresenter).GetField("_isOnCurrentPageValid", bindingFlags);
            var actualIndex = typeof(GridViewColumn).GetProperty("ActualIndex", bindingFlags);
            var desiredWidth = typeof(GridViewColumn).GetProperty("DesiredWidth", bindingFlags);
            var state = typeof(GridViewColumn).GetProperty("State", bindingFlags);
            var ensureWidth = typeof(GridViewColumn).GetMethod("EnsureWidth", bindingFlags);
            var ensureDesiredWidthList = typeof(GridViewRowPresenter).GetMethod("EnsureDesiredWidthList", bindingFlags);
            var onLayoutUpdated = typeof(GridViewRowPresenter).GetMethod("OnLayoutUpdated", bindingFlags);

            InternalChildrenGetter = o => (UIElementCollection)internalChildren.GetValue(o);
            ColumnActualIndexGetter = o => (int)actualIndex.GetValue(o);
            DesiredWidthGetter = o => (double)desiredWidth.GetValue(o);
            StateGetter = o => (int)state.GetValue(o);
            IsOnCurrentPageGetter = o => (bool)isOnCurrentPage.GetValue(o);
            DesiredWidthListGetter = o => (List<double>)desiredWidthList.GetValue(o);
            IsOnCurrentPageValidSetter = (o, value) => isOnCurrentPageValid.SetValue(o, value);
            EnsureWidthInvoker = (o, value) => ensureWidth.Invoke(o, new object[] { value });
            // An empty argument array is passed because EnsureDesiredWidthList takes no
            // parameters.
            EnsureDesiredWidthListInvoker = o => ensureDesiredWidthList.Invoke(o, new object[] { });
            OnLayoutUpdatedInvoker = (o, sender, args) => onLayoutUpdated.Invoke(o, new [] { sender, args });
        }

        public TreeListGridRowPresenter()
        {
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Loaded comes again after an unload (scrolling, a new template), when the expander is
            // already a child.
            if (Expander != null && !InternalChildrenGetter(this).Contains(Expander))
            {
                // Adding the expander to the base collection makes it a visual child of the row,
                // so it renders and takes input. This class measures and arranges it itself.
                InternalChildrenGetter(this).Add(Expander);
            }
        }

        /// <summary>
        /// Walks the columns in Columns order and measures each cell with the width still left,
        /// minus its indent. The cell's share of the width is then counted by column state. The
        /// result is the summed width plus 2, and the tallest cell's height.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (Columns == null)
            {
                // With no columns there is nothing to measure, so the row asks for zero size.
                return new Size();
            }

            var internalChildren = InternalChildrenGetter(this);
            var totalDesiredWidth = 0.0;
            var totalDesiredHeight = 0.0;
            var constraintHeight = constraint.Height;
            var desiredWidthListEnsured = false;
            List<double> desiredWidthList = null;

            foreach (var column in Columns)
            {
                var index = ColumnActualIndexGetter(column);
                // Cells are found by the column's ActualIndex, and empty slots are skipped without
                // adding width.
                if (null != internalChildren[index])
                {
                    // This is the width left for this column, never negative. For example, a
                    // constraint of 300 after 120 used gives 180.
                    var widthConstraint = Math.Max(0.0, constraint.Width - totalDesiredWidth);
                    var state = (GridViewColumnState)StateGetter(column);
                    // Only the tree column is indented, as in arrange: 10 per level plus the
                    // expander's desired width. For example, Level 3 gives 30 plus the expander.
                    double indent = column is TreeListViewTreeColumn ? Level * 10 : 0;
                    var desiredWidth = DesiredWidthGetter(column);

                    if (column is TreeListViewTreeColumn)
                    {
                        // The expander is measured against the tree column's current desired
                        // width, before the cell itself is measured.
                        Expander.Measure(new Size(desiredWidth, constraintHeight));
                        indent += Expander.DesiredSize.Width;
                    }

                    if (state == GridViewColumnState.Balanced || state == GridViewColumnState.BalancedNext)
                    {
                        // The flag makes the list setup and the LayoutUpdated subscription happen
                        // at most once per measure pass.
                        if (!desiredWidthListEnsured)
                        {
                            EnsureDesiredWidthListInvoker(this);
                            desiredWidthList = DesiredWidthListGetter(this);
                            LayoutUpdated += OnLayoutUpdated;
                            desiredWidthListEnsured = true;
                        }

                        internalChildren[index].Measure(new Size(Math.Max(0.0, widthConstraint - indent), constraintHeight));
                        // The column is made wide enough for the cell plus its indent, which
                        // arrange takes off again.
                        if (IsOnCurrentPageGetter(this))
                        {
                            EnsureWidthInvoker(column, internalChildren[index].DesiredSize.Width + indent);
                        }
                        // Read again, since EnsureWidth may have widened it.
                        desiredWidth = DesiredWidthGetter(column);
                        // Stores the column's width at the cell's index in the list that the base
                        // class built.
                        desiredWidthList[index] = desiredWidth;
                        totalDesiredWidth += desiredWidth;
                    }
                    else if (state == GridViewColumnState.Filling)
                    {
                        // A Filling column measures its cell within its desired width and counts
                        // exactly that width.
                        widthConstraint = Math.Min(widthConstraint, desiredWidth);
                        internalChildren[index].Measure(new Size(Math.Max(0.0, widthConstraint - indent), constraintHeight));
                        totalDesiredWidth += desiredWidth;
                    }
                    else
                    {
                        // A fixed column counts column.Width. For example, Width 80 with 50 left
                        // still adds 80 to the total, while the cell is measured at 50 minus its
                        // indent.
                        widthConstraint = Math.Min(widthConstraint, column.Width);
                        internalChildren[index].Measure(new Size(Math.Max(0.0, widthConstraint - indent), constraintHeight));
                        totalDesiredWidth += column.Width;
                    }

                    totalDesiredHeight = Math.Max(totalDesiredHeight, internalChildren[index].DesiredSize.Height);
                }
            }
            IsOnCurrentPageValidSetter(this, false);
            // For example, three columns counting 100, 50 and 80 give a desired width of 232.
            totalDesiredWidth += 2;
            return new Size(totalDesiredWidth, totalDesiredHeight);
        }

        /// <summary>
        /// Runs once per measure pass that met a Balanced column.
        /// </summary>
        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            // Forwards to the base class's non-public handler, which this class cannot subscribe
            // to directly. The base handler removes only its own delegate, so this one removes
            // itself, as the measure pass adds it again when needed.
            LayoutUpdated -= OnLayoutUpdated;
            OnLayoutUpdatedInvoker(this, sender, e);
        }

        /// <summary>
        /// Places cells left to right at the widths that measure settled on: column.Width for Fixed
        /// columns and DesiredWidth for the others. Each width is capped by the space still free,
        /// so once the row is full, later columns get width 0.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var columns = Columns;
            if (columns == null)
            {
                return arrangeSize;
            }

            var internalChildren = InternalChildrenGetter(this);
            var left = 0.0;
            var availableSize = arrangeSize.Width;

            foreach (var column in columns)
            {
                var child = internalChildren[ColumnActualIndexGetter(column)];

                if (null != child)
                {
                    var state = (GridViewColumnState)StateGetter(column);
                    var desiredWidth = DesiredWidthGetter(column);
                    // For example, with an arrange width of 250 and columns of 100 and 200, the
                    // second gets 150 and any third gets 0.
                    var width = Math.Min(availableSize, state == GridViewColumnState.Fixed ? column.Width : desiredWidth);
                    // This is computed for every column but only applied to the tree column.
                    double indent = Level * 10;

                    if (column is TreeListViewTreeColumn)
                    {
                        indent += Expander.DesiredSize.Width;
                        // For example, Level 2 with a 16-wide expander and a width of 100 puts the
                        // cell at left + 36 with width 64. If the indent is larger than the width,
                        // the cell gets width 0.
                        child.Arrange(new Rect(left + indent, 0, Math.Max(width - indent, 0), arrangeSize.Height));
                    }
                    else
                    {
                        child.Arrange(new Rect(left, 0, width, arrangeSize.Height));
                    }

                    availableSize -= width;
                    left += width;
                }
            }

            if (IsExpandable)
            {
                // The expander always sits at the row's left edge at its desired size, whatever
                // the tree column's position. With the tree column first, the cell starts Level
                // times 10 to the right of the expander's right edge.
                Expander.Arrange(new Rect(0, 0, Expander.DesiredSize.Width, Expander.DesiredSize.Height));
            }

            return arrangeSize;
        }
    }
}
