namespace Prirorio.Controls {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Data;

  /// <summary>
  /// A toggle button whose checked state follows whether its ContextMenu is open.
  /// </summary>
  public class ContextMenuButton : ToggleButton {
    /// <summary>   The drop down property. </summary>
    public static readonly DependencyProperty DropDownProperty =
      DependencyProperty.Register(nameof(DropDown), typeof(ContextMenu), typeof(ContextMenuButton),
                                  new UIPropertyMetadata(default(ContextMenu)));

    /// <summary>   Gets or sets the drop down. </summary>
    /// <value> The drop down. </value>
    public ContextMenu DropDown {
      get => (ContextMenu)GetValue(DropDownProperty);
      set => SetValue(DropDownProperty, value);
    }

    /// <summary>   Initializes a new instance of the <see cref="ContextMenuButton" /> class. </summary>
    public ContextMenuButton() {
      // IsChecked binds two-way by default. The toggle therefore unchecks when the menu closes by
      // an outside click, and its own click also writes IsOpen.
      var binding = new Binding("DropDown.IsOpen") { Source = this };
      SetBinding(IsCheckedProperty, binding);
      Click += OnButtonClick;
    }

    private void OnButtonClick(object sender, EventArgs e) {
      if (DropDown!=null) {
        // Lends the button's name scope to the menu so ElementName lookups inside it work.
        NameScope.SetNameScope(DropDown, NameScope.GetNameScope(this));
        DropDown.PlacementTarget = this;
        // The menu opens directly under the button, whatever placement the menu declared.
        DropDown.Placement       = PlacementMode.Bottom;
        DropDown.IsOpen          = true;
      }
    }
  } // ContextMenuButton
} // Prirorio.Controls
