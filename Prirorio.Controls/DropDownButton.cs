namespace Prirorio.Controls {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;
  using System.Windows.Media;

  /// <summary>   A drop down button.  </summary>
  public class DropDownButton : ToggleButton {
    /// <summary>
    /// The drop down content property.
    /// </summary>
    public static readonly DependencyProperty DropDownContentProperty =
      DependencyProperty.Register(nameof(DropDownContent), typeof(object), typeof(DropDownButton), new UIPropertyMetadata(null));

    /// <summary>
    /// The drop down content template property.
    /// </summary>
    public static readonly DependencyProperty DropdownContentTemplateProperty =
      DependencyProperty.Register(nameof(DropdownContentTemplate), typeof(DataTemplate), typeof(DropDownButton), new PropertyMetadata(null));

    /// <summary>
    /// Defines if the helper popup draws a transparent background. False by default.
    /// Enabling pop up transparency slows down blending performance.
    /// </summary>
    public static readonly DependencyProperty AllowTransparencyProperty =
      DependencyProperty.Register(nameof(AllowTransparency), typeof(bool), typeof(DropDownButton),
                                  new PropertyMetadata(false));

    /// <summary>
    /// The anchor property.
    /// </summary>
    public static readonly DependencyProperty AnchorProperty =
      DependencyProperty.Register(nameof(Anchor), typeof(UIElement), typeof(DropDownButton),
                                  new PropertyMetadata(default(UIElement)));

    /// <summary>
    /// The popup placement property.
    /// </summary>
    public static readonly DependencyProperty PopupPlacementProperty =
      DependencyProperty.Register(nameof(PopupPlacement), typeof(DropDownButtonPopupPlacement), typeof(DropDownButton),
                                  new PropertyMetadata(DropDownButtonPopupPlacement.AboveAndBeyond));

    /// <summary>
    /// Created once in the constructor and reused for every opening. Content, template and data
    /// context are reassigned each time it opens.
    /// </summary>
    private readonly Popup _popup;

    private readonly ContentControl _popupContent;

    public UIElement Anchor {
      get => (UIElement)GetValue(AnchorProperty);
      set => SetValue(AnchorProperty, value);
    }

    public DropDownButtonPopupPlacement PopupPlacement {
      get => (DropDownButtonPopupPlacement)GetValue(PopupPlacementProperty);
      set => SetValue(PopupPlacementProperty, value);
    }

    public object DropDownContent {
      get => GetValue(DropDownContentProperty);
      set => SetValue(DropDownContentProperty, value);
    }

    public DataTemplate DropdownContentTemplate {
      get => (DataTemplate)GetValue(DropdownContentTemplateProperty);
      set => SetValue(DropdownContentTemplateProperty, value);
    }

    public bool AllowTransparency {
      get => (bool)GetValue(AllowTransparencyProperty);
      set => SetValue(AllowTransparencyProperty, value);
    }

    /// <summary>   Initializes a new instance of the <see cref="DropDownButton"/> class. </summary>
    public DropDownButton() {
      // With StaysOpen false, a click outside closes the popup. CustomPopup does not pass the left
      // button release on to the base Popup handling.
      _popup = new CustomPopup { PopupAnimation = PopupAnimation.Fade, Child = _popupContent = new ContentControl(), StaysOpen = false };
      _popup.KeyDown += PopupOnKeyDown;

      // Click fires for keyboard activation as well as mouse clicks.
      Click += OnButtonClick;
      _popup.Closed += PopupOnClosed;
      // This callback only takes effect because Placement is set to Custom each time the popup
      // opens.
      _popup.CustomPopupPlacementCallback += CustomPopupPlacementCallback;
    }

    /// <summary>   Custom popup placement callback. </summary>
    /// <param name="popupsize">    The popupsize. </param>
    /// <param name="targetsize">   The targetsize. </param>
    /// <param name="offset">       The offset. </param>
    /// <returns>   an array of custom popup placements. </returns>
    private CustomPopupPlacement[] CustomPopupPlacementCallback(Size popupsize, Size targetsize, Point offset) {
      // the intention here is to pop the menu relative to the active "Anchor"
      // control, defaulting to the actual dropdown button.
      var baseSize = RenderSize;

      if (Anchor!=null) {
        // Use the anchor control as the base, because we have been forced to dock the menu somewhere else.
        baseSize = Anchor.RenderSize;
      }

      // translate the computed size to real pixels. Every measurement of size
      // on a control is computed in device independent pixel size, this
      // computation finds the transform required from device independent to
      // real pixels on the current monitor.
      var source  = PresentationSource.FromVisual(this);
      // Only M11 and M22 are used, so rotation or skew in the device transform is ignored. At 150%
      // scaling, a 100 by 20 button becomes 150 by 30 device pixels.
      var matrix  = source.CompositionTarget.TransformToDevice;
      baseSize    = new Size(baseSize.Width * matrix.M11, baseSize.Height * matrix.M22);
      return CalculatePopupPlacement(popupsize, baseSize, offset);
    }

    /// <summary>   Calculates the popup placement. </summary>
    /// <param name="popupsize">    The size of the popup. </param>
    /// <param name="size">         The anchor control size . </param>
    /// <param name="offset">       The offset. </param>
    /// <returns>   The calculated popup placement. </returns>
    protected virtual CustomPopupPlacement[] CalculatePopupPlacement(Size popupsize, Size size, Point offset) {
      var origin       = new Point(0, 0);
      // Offsets are measured from the target's top-left corner. For example, a target 150 wide and
      // 30 high with a popup 90 wide gives below at (30, 30), centred horizontally.
      var below        = new Point(origin.X + (size.Width - popupsize.Width) / 2, origin.Y + size.Height);
      var above        = new Point(origin.X + (size.Width - popupsize.Width) / 2, origin.Y - popupsize.Height);
      var left         = new Point(origin.X - popupsize.Width, origin.Y + (size.Height - popupsize.Height) / 2);
      var right        = new Point(origin.X + size.Width, origin.Y + (size.Height - popupsize.Height) / 2);

      if (PopupPlacement==DropDownButtonPopupPlacement.Everywhere) {
        // WPF prefers the earlier entries that fit on screen, so below is always tried before
        // above, and left before right.
        return new[] { new CustomPopupPlacement(below, PopupPrimaryAxis.Horizontal),
                       new CustomPopupPlacement(above, PopupPrimaryAxis.Horizontal),
                       new CustomPopupPlacement(left, PopupPrimaryAxis.Vertical),
                       new CustomPopupPlacement(right, PopupPrimaryAxis.Vertical) };
      }

      // Any placement value other than Everywhere offers only below and above.
      return new[] { new CustomPopupPlacement(below, PopupPrimaryAxis.Horizontal),
                     new CustomPopupPlacement(above, PopupPrimaryAxis.Horizontal) };
    } // CalculatePopupPlacement

    /// <summary>
    /// Closed fires for Escape, the toggle click and outside clicks alike, so hit testing and the
    /// unchecked state are restored on every closing path.
    /// </summary>
    private void PopupOnClosed(object sender, EventArgs e) {
      // reset the flag allowing interaction with the toggle button, otherwise
      // it appears IsEnabled is false when the toggle button is Checked.
      IsHitTestVisible = true;
      IsChecked        = false;
    }

    /// <summary>   Closes the dropdown. </summary>
    public void CloseDropdown() {
      // The fade is dropped so the close is immediate. Only the constructor sets Fade, so later
      // openings also open without it.
      _popup.PopupAnimation = PopupAnimation.None;
      _popup.IsOpen         = false;
    }

    /// <summary>
    /// The handler is on the popup, so it is reached only when the key event comes from inside the
    /// dropdown content.
    /// </summary>
    private void PopupOnKeyDown(object sender, KeyEventArgs keyEventArgs) {
      if (keyEventArgs.Key==Key.Escape) {
        CloseDropdown();
      }
    }

    private void OnButtonClick(object sender, EventArgs e) {
      // A second click while the popup is open closes it instead of reopening it.
      if (_popup.IsOpen) {
        CloseDropdown();
        return;
      }

      // With no content the click does nothing further, and hit testing stays enabled.
      if (DropDownContent!=null) {
        // Sharing the button's name scope lets ElementName references inside the dropdown content
        // resolve.
        NameScope.SetNameScope(_popup, NameScope.GetNameScope(this));
        // Anchor, when set, is the reference the popup is placed against; otherwise the button is.
        _popup.PlacementTarget               = Anchor ?? this;
        _popup.Placement                     = PlacementMode.Custom;
        // The data context is copied at each opening. A later DataContext change on the button is
        // not passed on while the popup is open.
        _popupContent.DataContext            = DataContext;
        _popupContent.Content                = DropDownContent;
        _popupContent.ContentTemplate        = DropdownContentTemplate;
        _popup.DataContext                   = DataContext;
        // Set before IsOpen so it is in place when the popup window is created.
        _popup.AllowsTransparency            = AllowTransparency;
        _popup.IsOpen                        = true;

        // suppress further interaction with the toggle button while it is checked... Otherwise
        // the appearance of it being disabled tends to draw the eyes.
        IsHitTestVisible = false;
      }
    }
  } // DropDownButton
} // Prirorio.Controls
