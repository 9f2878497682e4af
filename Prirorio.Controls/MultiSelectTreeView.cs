namespace Prirorio.Controls {
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;

  /// <summary>
  /// A TreeView whose items can be selected together when EnableMultiSelect is set.
  /// <para>Ctrl+A selects all expanded items.</para>
  /// <para>The CurrentItem property is used in binding instead of SelectedItem.</para>
  /// </summary>
  public class MultiSelectTreeView : TreeView {
    /// <summary>
    /// Switching this adds or removes the mouse and key handlers; see EnableMultiSelectChanged.
    /// </summary>
    public static readonly DependencyProperty EnableMultiSelectProperty =
        DependencyProperty.Register(nameof(EnableMultiSelect), typeof(bool), typeof(MultiSelectTreeView),
                                    new FrameworkPropertyMetadata(false) { PropertyChangedCallback = EnableMultiSelectChanged });

    /// <summary>
    /// Gets or sets a value indicating whether multi-select support is enabled.
    /// </summary>
    /// <remarks>*Note: This defaults to false for backwards-compatible behavior.</remarks>
    public bool EnableMultiSelect {
      get => (bool)GetValue(EnableMultiSelectProperty);
      set => SetValue(EnableMultiSelectProperty, value);
    }

    /// <summary>
    /// Setting it, for example from a binding, selects the matching container. Selection changes in
    /// the tree write it back.
    /// </summary>
    public static readonly DependencyProperty CurrentItemProperty =
        DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(MultiSelectTreeView),
                                    new PropertyMetadata(null, CurrentItemChanged));

    public object CurrentItem {
      get => GetValue(CurrentItemProperty);
      set => SetValue(CurrentItemProperty, value);
    }

    /// <summary>
    /// The last item acted on, where range selection starts. Cleared when multi-select is switched
    /// off.
    /// </summary>
    private MultiSelectTreeViewItem _anchorItem;

    #region Overrides

    // Only A and Space are passed on to the base preview handling; every other key is left
    // unhandled, so it still reaches the TreeView's own navigation and the items.
    protected override void OnPreviewKeyDown(KeyEventArgs e) {
      if (e.Key!=Key.A && e.Key!=Key.Space) {
        return;
      }

      base.OnPreviewKeyDown(e);
    } // OnPreviewKeyDown

    // It's extremely important to override this so the TreeView plugs in our
    // custom MultiSelectTreeViewItems. (Otherwise, everything is dumb.)
    protected override DependencyObject GetContainerForItemOverride() {
      return new MultiSelectTreeViewItem(this);
    }

    // It's extremely important to override this so the TreeView can insure that
    // our custom MultiSelectTreeViewItems stay plugged in.
    protected override bool IsItemItsOwnContainerOverride(object item) {
      return item is MultiSelectTreeViewItem;
    }

    #endregion Overrides

    #region KeyDown

    private void OnKeyDown(object sender, KeyEventArgs e) {
      // Modifiers must equal Control exactly, so Ctrl+Shift+A does nothing here. Items under
      // collapsed parents are not selected.
      if (e.Key==Key.A && e.KeyboardDevice.Modifiers==ModifierKeys.Control) {
        foreach (MultiSelectTreeViewItem item in GetExpandedTreeViewItems(this)) {
          item.TryChangeState(true);
        }

        e.Handled = true; // We don't allow this to continue processing (e.g., Select All text in an edit field).
      }

      // Only the first selected container among the expanded items is toggled.
      if (e.Key==Key.Space && SelectedItem!=null) {
        var item = GetExpandedTreeViewItems(this).FirstOrDefault(x => x.IsSelected);

        if (item!=null && item.IsSelectable) {
          MakeToggleSelection(item);
        }
      }
    } // OnKeyDown
    #endregion KeyDown

    #region MouseDown

    private void OnItemClicked(object sender, MouseButtonEventArgs e) {
      // Walks up from the element that was hit to its item container. A click on empty space finds
      // none and is ignored.
      var source = FindTreeViewItem(e.OriginalSource as DependencyObject);

      if (source==null || !source.IsSelectable) {
        return;
      }

      switch (e.ChangedButton) {
        // Use the OriginalSource instead of the Source because the latter
        // means the first mouse down on an unfocused Tree just focuses the Tree
        // without selecting an item.
        case MouseButton.Left:

          // Ignore Shift+Ctrl as a special, unused case.
          if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift))!=(ModifierKeys.Control | ModifierKeys.Shift)) {
            if ((Keyboard.Modifiers & ModifierKeys.Control)==ModifierKeys.Control) {
              MakeToggleSelection(source);
            } else if ((Keyboard.Modifiers & ModifierKeys.Shift)==ModifierKeys.Shift) {
              MakeAnchorSelection(source, true);
            } else {
              MakeSingleSelection(source);
            }
          }
          break;
        case MouseButton.Right:

          // Ignore Shift+Control and Control as special, unused cases.
          if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift))==ModifierKeys.None) {
            // Right-clicking an item that is already active keeps the current selection, so a
            // context menu can act on all of it.
            if (source.IsActive) {
              // Note this as the anchor point in case we launch a context menu.
              _anchorItem = source;
            } else {
              MakeSingleSelection(source);
            }
          }
          break;
      } // Switch 
    } // OnItemClicked

    #endregion MouseDown

    #region MakeSelection

    /// <summary>
    /// Marks every expanded item between the anchor and actionItem, in display order. With
    /// clearCurrent, items outside that range are deselected.
    /// </summary>
    private void MakeAnchorSelection(TreeViewItem actionItem, bool clearCurrent) {
      if (_anchorItem==null) {
        var selectedItems = GetSelectedTreeViewItems();

        if (selectedItems.Count>0) {
          _anchorItem = selectedItems[selectedItems.Count - 1];
        } else {
          _anchorItem = GetExpandedTreeViewItems(this).Skip(3).FirstOrDefault();
        }

        if (_anchorItem==null) {
          return;
        }
      }

      var insideSelectRange = false;

      foreach (var item in GetExpandedTreeViewItems(this)) {
        // Both ends are found in one top-down pass, so it does not matter which of the two comes
        // first. When both are the same item, the range is that item alone.
        var isBoundary = item==_anchorItem || item==actionItem;

        if (isBoundary && _anchorItem!=actionItem) {
          // Entering or leaving the range between the anchor and the actionItem.
          insideSelectRange = !insideSelectRange;
        }

        if (insideSelectRange || isBoundary) {
          item.TryChangeState(true);
        } else if (clearCurrent) {
          item.TryChangeState(false);
        } else {
          break;  // Without clearCurrent, we bail out at this point if we're not in range.
        }
      }
    } // MakeAnchorSelection

    private List<MultiSelectTreeViewItem> GetSelectedTreeViewItems() {
      // IsActive, not IsSelected, marks membership in the multi-selection. Only expanded items are
      // counted.
      return GetExpandedTreeViewItems(this).Where(i => i.IsActive).ToList();
    }

    private void MakeSingleSelection(MultiSelectTreeViewItem item) {
      if (item.IsSelectable) {
        foreach (var currentItem in GetExpandedTreeViewItems(this)) {
          if (currentItem!=item) {
            currentItem?.TryChangeState(false);
          }
        }

        item.TryChangeState(true);
      }

      _anchorItem = item;
    } // MakeSingleSelection

    private void MakeToggleSelection(MultiSelectTreeViewItem item) {
      // Flips the item's state, and makes the item the new anchor.
      item.TryChangeState(!item.IsActive);
      _anchorItem = item;
    } // MakeToggleSelection

    #endregion MakeSelection

    #region OnSelectedItemChanged

    protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e) {
      base.OnSelectedItemChanged(e);

      // CurrentItem is cleared when no realized container is selected, even if SelectedItem holds
      // a value.
      if (GetSelectedContainer(this)!=null) {
        CurrentItem = e.NewValue;
      } else {
        CurrentItem = null;
      }
    } // OnSelectedItemChanged

    #endregion OnSelectedItemChanged

    #region Static Helper Methods

    private static MultiSelectTreeViewItem FindTreeViewItem(DependencyObject source) {
      // The recursion ends at the visual root, where GetParent returns null.
      if (source==null) {
        return null;
      }

      if (source is MultiSelectTreeViewItem item) {
        return item;
      }

      return FindTreeViewItem(VisualTreeHelper.GetParent(source));
    } // FindTreeViewItem

    // This won't return any Items that are collapsed (i.e., under a collapsed parent).
    // If a parent isn't expanded, its children won't be visible.
    // Note: This uses iterator syntax.
    private static IEnumerable<MultiSelectTreeViewItem> GetExpandedTreeViewItems(ItemsControl tree) {
      for (var i = 0; i<tree.Items.Count; i++) {
        // ContainerFromIndex returns null for items whose containers are not generated. Those
        // items and their children are skipped.
        if (tree.ItemContainerGenerator.ContainerFromIndex(i) is MultiSelectTreeViewItem item) {
          yield return item;

          if (item.IsExpanded) {
            foreach (var childItem in GetExpandedTreeViewItems(item)) {
              yield return childItem;
            }
          }
        }
      }
    } // GetExpandedTreeViewItems

    /// <devdoc>
    ///     Searches the item hierarchy for the selected TreeViewItem.
    /// </devdoc>
    private static MultiSelectTreeViewItem GetSelectedContainer(ItemsControl tree) {
      for (var i = 0; i<tree.Items.Count; i++) {
        if (tree.ItemContainerGenerator.ContainerFromIndex(i) is MultiSelectTreeViewItem item) {
          if (item.IsSelected) {
            return item;
          }

          item = GetSelectedContainer(item);

          if (item!=null) {
            return item;
          }
        }
      }

      return null;
    } // GetSelectedContainer

    private static void EnableMultiSelectChanged(DependencyObject s, DependencyPropertyChangedEventArgs args) {
      var treeView = (MultiSelectTreeView)s;
      var oldValue = (bool)args.OldValue;
      var newValue = (bool)args.NewValue;

      if (oldValue) {
        treeView._anchorItem = null;
        // Removing with a new delegate works because delegates to the same method on the same
        // target compare equal.
        treeView.RemoveHandler(MouseDownEvent, new MouseButtonEventHandler(treeView.OnItemClicked));
        treeView.RemoveHandler(KeyDownEvent, new KeyEventHandler(treeView.OnKeyDown));
      }

      if (newValue) {
        // handledEventsToo is true so clicks still arrive after the item has already marked mouse
        // down as handled.
        treeView.AddHandler(MouseDownEvent, new MouseButtonEventHandler(treeView.OnItemClicked), true);
        treeView.AddHandler(KeyDownEvent, new KeyEventHandler(treeView.OnKeyDown));
      }
    } // EnableMultiSelectChanged

    /// <summary>
    /// Recursively searches the item hierarchy and selects the TreeViewItem
    /// that binds to the item.
    /// </summary>
    /// <param name="generator">The generator of the Items collection of the parent.</param>
    /// <param name="value">The item to find in the item hierarchy.</param>
    private static void SelectTreeViewItem(ItemContainerGenerator generator, object value) {
      // Only realized containers are searched. Items under parents that were never expanded
      // usually have none.
      for (var i = 0; i<generator.Items.Count; i++) {
        if (generator.ContainerFromIndex(i) is TreeViewItem item) {
          // Is it this TreeViewItem?
          if (Equals(item.DataContext, value)) {
            item.IsSelected = true;
            break;
          }

          // If not, search the child TreeViewItems.
          SelectTreeViewItem(item.ItemContainerGenerator, value);
        }
      }
    } // SelectTreeViewItem

    private static void CurrentItemChanged(DependencyObject dependencyObject,
                                           DependencyPropertyChangedEventArgs args) {
      // Selecting a container raises OnSelectedItemChanged, which writes the same value back to
      // CurrentItem. The value does not change, so the callback does not run again.
      SelectTreeViewItem(((MultiSelectTreeView)dependencyObject).ItemContainerGenerator,
                         args.NewValue);
    } // CurrentItemChanged

    #endregion Static Helper Methods
  } // MultiSelectTreeView
} // Prirorio.Controls
