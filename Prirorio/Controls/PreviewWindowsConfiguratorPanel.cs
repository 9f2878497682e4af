/*
 * Shows a grid of template-generated cells and lets the pointer pick a rectangular selection that
 * starts at the top-left cell. MaxHorizontalCells and MaxVerticalCells fix how many children
 * exist. Children are stored row by row, so cell (column, row) is child column + row ×
 * MaxHorizontalCells. MeasureOverride and ArrangeOverride place them on a fixed CellSize grid
 * separated by CellPadding. Mouse movement rewrites HorizontalCells and VerticalCells, and
 * UpdateVisualState switches each child between the Selected and Unselected visual states. A mouse
 * press copies the selection into the rollback properties and leaving restores it, so only a
 * pressed selection outlasts the pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Prirorio.Controls
{
    public class PreviewWindowsConfiguratorPanel : Panel
    {
        public static readonly DependencyProperty MaxHorizontalCellsProperty =
            DependencyProperty.Register(
                "MaxHorizontalCells",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new PropertyMetadata(1, OnCellCountChanged));

        public static readonly DependencyProperty MaxVerticalCellsProperty =
            DependencyProperty.Register(
                "MaxVerticalCells",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new PropertyMetadata(1, OnCellCountChanged));

        public static readonly DependencyProperty HorizontalCellsProperty =
            DependencyProperty.Register(
                "HorizontalCells",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, CellsConfigurationChanged));

        public static readonly DependencyProperty VerticalCellsProperty =
            DependencyProperty.Register(
                "VerticalCells",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, CellsConfigurationChanged));

        /// <summary>
        /// Last selection committed by a mouse press; OnMouseLeave restores HorizontalCells and
        /// VerticalCells from these.
        /// </summary>
        public static readonly DependencyProperty HorizontalCellsRollbackProperty =
            DependencyProperty.Register(
                "HorizontalCellsRollback",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new PropertyMetadata(1));

        public static readonly DependencyProperty VerticalCellsRollbackProperty =
            DependencyProperty.Register(
                "VerticalCellsRollback",
                typeof(int),
                typeof(PreviewWindowsConfiguratorPanel),
                new PropertyMetadata(1));

        public static readonly DependencyProperty CellTemplateProperty =
            DependencyProperty.Register(
                "CellTemplate",
                typeof(DataTemplate),
                typeof(PreviewWindowsConfiguratorPanel),
                new PropertyMetadata(null, OnCellTemplateChanged));

        /// <summary>
        /// Size given to every cell in both measure and arrange, whatever space the parent offers.
        /// </summary>
        public static readonly DependencyProperty CellSizeProperty =
            DependencyProperty.Register(
                "CellSize",
                typeof(Size),
                typeof(PreviewWindowsConfiguratorPanel),
                new FrameworkPropertyMetadata(new Size(), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));


        /// <summary>
        /// Gap added after each cell horizontally and vertically; the trailing gap of the last
        /// column and row is subtracted from the panel's size.
        /// </summary>
        public static readonly DependencyProperty CellPaddingProperty =
            DependencyProperty.Register(
                "CellPadding",
                typeof(Size),
                typeof(PreviewWindowsConfiguratorPanel),
                new FrameworkPropertyMetadata(new Size(), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public int VerticalCellsRollback
        {
            get => (int)GetValue(VerticalCellsRollbackProperty);
            set => SetValue(VerticalCellsRollbackProperty, value);
        }

        public int HorizontalCellsRollback
        {
            get => (int)GetValue(HorizontalCellsRollbackProperty);
            set => SetValue(HorizontalCellsRollbackProperty, value);
        }

        public Size CellPadding
        {
            get => (Size)GetValue(CellPaddingProperty);
            set => SetValue(CellPaddingProperty, value);
        }

        public Size CellSize
        {
            get => (Size)GetValue(CellSizeProperty);
            set => SetValue(CellSizeProperty, value);
        }

        public int VerticalCells
        {
            get => (int)GetValue(VerticalCellsProperty);
            set => SetValue(VerticalCellsProperty, value);
        }

        public int HorizontalCells
        {
            get => (int)GetValue(HorizontalCellsProperty);
            set => SetValue(HorizontalCellsProperty, value);
        }

        public int MaxVerticalCells
        {
            get => (int)GetValue(MaxVerticalCellsProperty);
            set => SetValue(MaxVerticalCellsProperty, value);
        }

        public int MaxHorizontalCells
        {
            get => (int)GetValue(MaxHorizontalCellsProperty);
            set => SetValue(MaxHorizontalCellsProperty, value);
        }

        public DataTemplate CellTemplate
        {
            get => (DataTemplate)GetValue(CellTemplateProperty);
            set => SetValue(CellTemplateProperty, value);
        }

        public PreviewWindowsConfiguratorPanel()
        {
            // A Panel with a null background gets no mouse input in the gaps between cells; a
            // transparent brush makes the whole area hit-testable so that mouse moves keep
            // updating the selection.
            Background = Brushes.Transparent;
        }

        /// <summary>
        /// Grows or shrinks Children to MaxHorizontalCells × MaxVerticalCells, adding and removing
        /// only at the end. For example, going from 4×3 to 5×2 removes the last two of twelve
        /// children, and going from 3×3 to 4×3 appends three. With fullRebuild every child is
        /// discarded first and all are regenerated from the current template. Without a
        /// CellTemplate nothing is added, and the other methods stop at the last existing child.
        /// </summary>
        private void UpdateVisualTree(bool fullRebuild)
        {
            if (fullRebuild)
                Children.Clear();

            var requiredCells = MaxHorizontalCells * MaxVerticalCells;
            var currentCells = Children.Count;
            var delta = requiredCells - currentCells;

            if (delta < 0)
                Children.RemoveRange(Children.Count + delta, -delta);
            else if (delta > 0 && CellTemplate != null)
            {
                for (var i = 0; i < delta; i++)
                    Children.Add((UIElement)CellTemplate.LoadContent());
            }

            // New or repositioned children need their Selected or Unselected state reapplied.
            UpdateVisualState();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // A press commits the current hover selection as the value to fall back to.
            HorizontalCellsRollback = HorizontalCells;
            VerticalCellsRollback = VerticalCells;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // Leaving undoes any hover-only change; without a prior press this returns to the
            // rollback defaults of one by one.
            HorizontalCells = HorizontalCellsRollback;
            VerticalCells = VerticalCellsRollback;
            UpdateVisualState();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var point = e.GetPosition(this);
            var cellSize = CellSize;
            var padding = CellPadding;

            // Counts how many cell pitches the pointer has entered, with a minimum of one. With
            // CellSize 20 and CellPadding 4, X = 50 gives 50 / 24 = 2.08, which rounds up to 3
            // columns, and X = 0 still gives 1. No upper limit is applied; values beyond the
            // maximum select every column or row.
            HorizontalCells = (int)Math.Max(1d, Math.Ceiling(point.X / (cellSize.Width + padding.Width)));
            VerticalCells = (int)Math.Max(1d, Math.Ceiling(point.Y / (cellSize.Height + padding.Height)));

            UpdateVisualState();
        }

        /// <summary>
        /// Marks each child Selected when its column is below HorizontalCells and its row below
        /// VerticalCells, and Unselected otherwise, without transitions. The cast requires every
        /// child to be a FrameworkElement, and the loop stops at the first index that has no child.
        /// </summary>
        private void UpdateVisualState()
        {
            var maxHorizontal = MaxHorizontalCells;
            var maxVertical = MaxVerticalCells;
            var horizontalCells = HorizontalCells;
            var verticalCells = VerticalCells;

            for (var row = 0; row < maxVertical; row++)
            {
                for (var column = 0; column < maxHorizontal; column++)
                {
                    var index = column + row * maxHorizontal;

                    if (index >= Children.Count)
                        return;

                    var element = Children[index];

                    if (column < horizontalCells && row < verticalCells)
                        VisualStateManager.GoToElementState((FrameworkElement)element, "Selected", false);
                    else
                        VisualStateManager.GoToElementState((FrameworkElement)element, "Unselected", false);
                }
            }
        }

        /// <summary>
        /// Measures each child at CellSize and sums cell pitches. Width restarts every row, so the
        /// result is one full row wide: three 20-wide cells with padding 4 give 3 × 24 − 4 = 68. If
        /// children run out mid-grid, the size accumulated so far is returned.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Children.Count == 0)
                return new Size();

            var horizontalNumLength = MaxHorizontalCells;
            var verticalNumLength = MaxVerticalCells;

            double width = 0;
            double height = 0;

            var size = CellSize;
            var padding = CellPadding;

            for (var row = 0; row < verticalNumLength; row++)
            {
                width = 0;

                for (var column = 0; column < horizontalNumLength; column++)
                {
                    var index = column + row * horizontalNumLength;

                    if (index >= Children.Count)
                        return new Size(width - padding.Width, height - padding.Height);

                    Children[index].Measure(size);
                    width += size.Width + padding.Width;
                }

                height += size.Height + padding.Height;
            }

            return new Size(width - padding.Width, height - padding.Height);
        }

        /// <summary>
        /// Places each child at the running offset of its column and row, using the same pitch as
        /// MeasureOverride so the two agree. It returns the grid's extent rather than finalSize.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count == 0)
                return finalSize;

            var horizontalNumLength = MaxHorizontalCells;
            var verticalNumLength = MaxVerticalCells;

            double width = 0;
            double height = 0;

            var size = CellSize;
            var padding = CellPadding;

            for (var row = 0; row < verticalNumLength; row++)
            {
                width = 0;

                for (var column = 0; column < horizontalNumLength; column++)
                {
                    var index = column + row * horizontalNumLength;

                    if (index >= Children.Count)
                        return new Size(width - padding.Width, height - padding.Height);

                    Children[index].Arrange(new Rect(new Point(width, height), size));
                    width += size.Width + padding.Width;
                }

                height += size.Height + padding.Height;
            }

            return new Size(width - padding.Width, height - padding.Height);
        }

        /// <summary>
        /// Changing either maximum keeps existing children and only adds or removes the difference.
        /// </summary>
        private static void OnCellCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (PreviewWindowsConfiguratorPanel)d;
            panel.UpdateVisualTree(false);
        }

        /// <summary>
        /// A new template makes every existing child stale, so the tree is rebuilt from scratch.
        /// </summary>
        private static void OnCellTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (PreviewWindowsConfiguratorPanel)d;
            panel.UpdateVisualTree(true);
        }

        /// <summary>
        /// Selection changes only restyle children; the number of cells stays the same.
        /// </summary>
        private static void CellsConfigurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (PreviewWindowsConfiguratorPanel)d;
            panel.UpdateVisualState();
        }
    }
}
