/*
 * Provides a list box whose item containers are all stacked at the same spot, with the selected
 * one raised above the rest by z-index. It hands out MapDeviceSelectorItem containers, which can
 * refuse mouse selection one item at a time, and it swallows all keyboard input. Layout sizes the
 * control to its largest child and arranges each child over the full area at the origin. Selection
 * changes and item collection changes both go through SetSelected, which gives the matching
 * container z-index 100 and the others 0.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Prirorio.Controls
{
    /// <summary>
    /// Container whose IsSelectable flag, true by default, decides whether a left click may select
    /// it.
    /// </summary>
    public class MapDeviceSelectorItem : ListBoxItem
    {
        public static readonly DependencyProperty IsSelectableProperty = DependencyProperty.Register(
          "IsSelectable", typeof(bool), typeof(MapDeviceSelectorItem), new PropertyMetadata(true));

        public bool IsSelectable
        {
            get => (bool)GetValue(IsSelectableProperty);
            set => SetValue(IsSelectableProperty, value);
        }

        /// <summary>
        /// Marking the event handled and skipping the base call keeps ListBoxItem from selecting
        /// this container on click.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!IsSelectable)
            {
                // Ignore clicks on items that cannot be selected.
                e.Handled = true;
                return;
            }

            base.OnMouseLeftButtonDown(e);
        }
    }

    public class MapDeviceSelector : ListBox
    {
        public MapDeviceSelector()
        {
            // A change in visibility forces a fresh measure pass, so the size is computed again
            // when the control becomes visible.
            IsVisibleChanged += OnIsVisibleChanged;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MapDeviceSelectorItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already MapDeviceSelectorItem are used as their own containers; any
            // other item gets a new one.
            return item is MapDeviceSelectorItem;
        }

        /// <summary>
        /// The tunnelling key event is marked handled and the base call is skipped, so no key can
        /// move focus or selection within the list.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Prevent key events
            e.Handled = true;
        }

        void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            InvalidateMeasure();
        }

        /// <summary>
        /// Measures each visual child with the full constraint and keeps the widest width and
        /// tallest height on their own, so children of 40x20 and 30x50 give 40x50.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            double maxWidth = 0;
            double maxHeight = 0;

            for (int i = 0; i < VisualChildrenCount; i++)
            {
                if (GetVisualChild(i) is FrameworkElement item)
                {
                    item.Measure(constraint);

                    // Width of the largest circle will define width of all circles because they have same width
                    maxWidth = Math.Max(maxWidth, item.DesiredSize.Width);

                    // Height of the largest circle will define height of all circles because they have same height
                    maxHeight = Math.Max(maxHeight, item.DesiredSize.Height);
                }
            }

            return new Size(maxWidth, maxHeight);
        }

        /// <summary>
        /// Every child gets the same rectangle from the origin, so children overlap and z-index
        /// alone decides which one is drawn on top.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            for (int i = 0; i < VisualChildrenCount; i++)
            {
                if (GetVisualChild(i) is FrameworkElement item)
                {
                    // Measure each item with the same size. 
                    // All circles will have same w & h.

                    item.Measure(arrangeBounds);
                    item.Arrange(new Rect(new Point(0, 0), arrangeBounds));
                }
            }

            return arrangeBounds;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            // Read before base.OnItemsChanged runs, so the checks below use the selection as it
            // stood before the change.
            object selectedItem = SelectedItem;

            // A reset gives no old or new item lists, so the only test is whether the selected
            // item is still in Items.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // If selected item was in list, but new item doesn't have selected,
                // remove the old selected item.
                if(!Items.Contains(selectedItem))
                {
                    SelectedItem = null;
                }
                else
                {
                    SetSelected(SelectedItem);
                }
            }
            else
            {
                // When the selected item is removed and not added again,
                // clear the selected item.
                if (e.OldItems != null && 
                   (e.NewItems == null || !e.NewItems.Contains(selectedItem)) &&
                   e.OldItems.Contains(selectedItem))
                {
                    SelectedItem = null;
                }

                // Any insertion reapplies z-order, so new containers do not end up drawn above the
                // selected one; once SelectedItem is null this call changes nothing.
                if (e.NewItems != null)
                    SetSelected(SelectedItem);
            }
            base.OnItemsChanged(e);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Only the first added item is raised; a change that only removes items leaves
            // z-indices as they were.
            object item = (e.AddedItems != null && e.AddedItems.Count > 0) ? e.AddedItems[0] : null;

            if (item != null)
            {
                SetSelected(item);
            }
        }

        /// <summary>
        /// Matches items with object.Equals; a null item or a container not yet generated changes
        /// nothing, so SetSelected(null) keeps the current order.
        /// </summary>
        public void SetSelected(object item)
        {
            for (int i = 0; i < ItemContainerGenerator.Items.Count; i++)
            {
                if (Equals(ItemContainerGenerator.Items[i], item))
                {
                    DependencyObject dp = ItemContainerGenerator.ContainerFromIndex(i);

                    if (dp != null && item != null)
                    {
                        Panel.SetZIndex((UIElement)dp, 100);
                    }
                }
                else
                {
                    DependencyObject dp = ItemContainerGenerator.ContainerFromIndex(i);

                    if (dp != null && item != null)
                    {
                        Panel.SetZIndex((UIElement)dp, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Lowers the container of the old value to z-index 0 and deselects it, then raises the
        /// container of the new value to 100 and selects it; an item equal to both old and new
        /// takes only the first branch.
        /// </summary>
        static void SelectedItemChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {

            MapDeviceSelector selector = (MapDeviceSelector)dependencyObject;
            for (int i = 0; i < selector.ItemContainerGenerator.Items.Count; i++)
            {
                if (Equals(selector.ItemContainerGenerator.Items[i], args.OldValue))
                {
                    DependencyObject dp = selector.ItemContainerGenerator.ContainerFromIndex(i);

                    if (dp != null)
                    {
                        Panel.SetZIndex((UIElement)dp, 0);
                        Selector.SetIsSelected(dp, false);
                    }
                }
                else if (Equals(selector.ItemContainerGenerator.Items[i], args.NewValue))
                {

                    DependencyObject dp = selector.ItemContainerGenerator.ContainerFromIndex(i);

                    if (dp != null)
                    {
                        Panel.SetZIndex((UIElement)dp, 100);
                        Selector.SetIsSelected(dp, true);
                    }
                }
            }
        }
    }
}
