/*
 * A WPF control that draws a vertical line down its centre and shows its content as a square
 * handle the user drags up or down to pick a value between MinPosition and MaxPosition. During a
 * drag only PositionInternal changes, and that only moves the handle through arrange. Position,
 * the public value, is written when the drag ends on mouse up or mouse leave. Setting Position
 * from outside copies it into PositionInternal and re-arranges. The handle sits at the bottom for
 * MinPosition and at the top for MaxPosition.
 */
namespace Prirorio.Controls
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;

  /// <summary>
  /// Used to change a camera's vertical position.
  /// </summary>
  public class CameraVerticalPositionSelector : ContentControl
  {
    public static readonly DependencyProperty ItemSizeProperty = DependencyProperty.Register(nameof(ItemSize), typeof(double), typeof(CameraVerticalPositionSelector), new PropertyMetadata(64.0));

    /// <summary>
    /// The committed value; its change callback copies it into PositionInternal, so outside changes
    /// move the handle too.
    /// </summary>
    public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(double), typeof(CameraVerticalPositionSelector), new PropertyMetadata(0.0, PositionChangedCallback));
    /// <summary>
    /// The value the handle is drawn at, updated on every drag move; AffectsArrange makes each
    /// change re-run ArrangeOverride.
    /// </summary>
    public static readonly DependencyProperty PositionInternalProperty = DependencyProperty.Register(nameof(PositionInternal), typeof(double), typeof(CameraVerticalPositionSelector), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));
    public static readonly DependencyProperty MaxPositionProperty = DependencyProperty.Register(nameof(MaxPosition), typeof(double), typeof(CameraVerticalPositionSelector), new PropertyMetadata(1.0));
    public static readonly DependencyProperty MinPositionProperty = DependencyProperty.Register(nameof(MinPosition), typeof(double), typeof(CameraVerticalPositionSelector), new PropertyMetadata(0.0));

    /// <summary>
    /// Both stroke callbacks rebuild the cached pen from the current brush and thickness, so either
    /// property can be set first.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(CameraVerticalPositionSelector), new PropertyMetadata(null, StrokeChangedCallback));
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(CameraVerticalPositionSelector), new PropertyMetadata(0.0, StrokeThicknessChangedCallback));
    /// <summary>
    /// Pen used by OnRender; it stays unset until Stroke or StrokeThickness changes.
    /// </summary>
    private Pen _stroke;
    /// <summary>
    /// PositionInternal and pointer Y captured at mouse down; each move is measured from these, so
    /// rounding does not build up across moves.
    /// </summary>
    private double _originalPosition;
    private double _dragStartY;
    private bool _isDragStarted;

    /// <summary>
    /// Gets or sets the vertical position of the camera.
    /// </summary>
    public double PositionInternal
    {
      get
      {
        return (double)GetValue(PositionInternalProperty);
      }
      set
      {
        SetValue(PositionInternalProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the vertical position of the camera.
    /// </summary>
    public double Position
    {
      get
      {
        return (double)GetValue(PositionProperty);
      }
      set
      {
        SetValue(PositionProperty, value);
      }
    }

    public double StrokeThickness
    {
      get
      {
        return (double)GetValue(StrokeThicknessProperty);
      }
      set
      {
        SetValue(StrokeThicknessProperty, value);
      }
    }

    public Brush Stroke
    {
      get
      {
        return (Brush)GetValue(StrokeProperty);
      }
      set
      {
        SetValue(StrokeProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the minimum value of the vertical position.
    /// </summary>
    /// <remarks>Default value is 0.</remarks>
    public double MinPosition
    {
      get
      {
        return (double)GetValue(MinPositionProperty);
      }
      set
      {
        SetValue(MinPositionProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the maximum value of the vertical position.
    /// </summary>
    /// <remarks>Default value is 1.</remarks>
    public double MaxPosition
    {
      get
      {
        return (double)GetValue(MaxPositionProperty);
      }
      set
      {
        SetValue(MaxPositionProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the width and height of the content item.
    /// </summary>
    /// <remarks>Default value is 64.</remarks>
    public double ItemSize
    {
      get
      {
        return (double)GetValue(ItemSizeProperty);
      }
      set
      {
        SetValue(ItemSizeProperty, value);
      }
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
      base.OnContentChanged(oldContent, newContent);

      // Hides the handle when content is cleared and shows it when content is set.
      if (VisualChildrenCount > 0)
      {
        if (GetVisualChild(0) is UIElement element)
        {
          element.Visibility = newContent == null ? Visibility.Collapsed : Visibility.Visible;
        }
      }
    }

    /// <summary>
    /// Every UIElement added as a visual child gets the drag handlers, and they are removed when it
    /// leaves, so a replaced child stops driving the control.
    /// </summary>
    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
      if (visualAdded is UIElement elementAdded)
      {
        elementAdded.MouseLeave += ElementAddedOnMouseLeave;
        elementAdded.MouseMove += ElementAddedOnMouseMove;
        elementAdded.MouseUp += ElementAddedOnMouseUp;
        elementAdded.MouseDown += ElementAddedOnMouseDown;
        // Visibility is also set here because the child may be added after the content was set,
        // when OnContentChanged has already run.
        elementAdded.Visibility = Content == null ? Visibility.Collapsed : Visibility.Visible;
      }

      if (visualRemoved is UIElement elementRemoved)
      {
        elementRemoved.MouseLeave -= ElementAddedOnMouseLeave;
        elementRemoved.MouseMove -= ElementAddedOnMouseMove;
        elementRemoved.MouseUp -= ElementAddedOnMouseUp;
        elementRemoved.MouseDown -= ElementAddedOnMouseDown;
      }
    }

    /// <summary>
    /// Mouse up and mouse leave both end the drag and commit the value.
    /// </summary>
    private void ElementAddedOnMouseUp(object sender, MouseButtonEventArgs e)
    {
      StopDrag((UIElement)sender);
    }

    private void ElementAddedOnMouseLeave(object sender, MouseEventArgs e)
    {
      StopDrag((UIElement)sender);
    }

    /// <summary>
    /// A disabled control ignores presses; capturing the mouse keeps move events coming while the
    /// pointer is outside the handle.
    /// </summary>
    private void ElementAddedOnMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (!IsEnabled)
      {
        return;
      }

      var element = (UIElement)sender;
      _isDragStarted = true;
      _originalPosition = PositionInternal;
      _dragStartY = e.GetPosition(this).Y;
      element.CaptureMouse();
    }

    private void ElementAddedOnMouseMove(object sender, MouseEventArgs e)
    {
      if (!_isDragStarted)
      {
        return;
      }

      var positionY = e.GetPosition(this).Y;
      var height = RenderSize.Height;
      // Converts pointer travel into a fraction of the handle's free travel, control height minus
      // ItemSize. Example: height 264 and ItemSize 64 give 200 px of travel, so dragging 50 px
      // down gives 0.25.
      var delta = (positionY - _dragStartY) / (height - ItemSize);
      var minPosition = MinPosition;
      var maxPosition = MaxPosition;
      var range = maxPosition - minPosition;

      // An infinite or NaN range would give a meaningless position, so the move is ignored.
      if (double.IsNaN(range) || double.IsInfinity(range))
      {
        return;
      }

      delta *= range;
      // Subtracted because screen Y grows downward while larger values sit higher; with range 0 to
      // 1 and an original value of 0.6, the 50 px drag above gives 0.35.
      var newPosition = _originalPosition - delta;
      // Clamps so dragging past either end pins the value at MinPosition or MaxPosition.
      if (newPosition < minPosition)
      {
        newPosition = minPosition;
      }
      else if (newPosition > maxPosition)
      {
        newPosition = maxPosition;
      }

      PositionInternal = newPosition;
      InvalidateArrange();
    }

    /// <summary>
    /// Commits the dragged value to Position. This also runs on mouse up or leave without a prior
    /// press, and then it writes back the current value.
    /// </summary>
    private void StopDrag(UIElement element)
    {
      element.ReleaseMouseCapture();
      _isDragStarted = false;
      Position = PositionInternal;
    }

    /// <summary>
    /// The single child is measured as an ItemSize square, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
      var childrenCount = VisualChildrenCount;
      var size = new Size(ItemSize, ItemSize);
      if (childrenCount > 0)
      {
        var child = (UIElement)GetVisualChild(0);
        child?.Measure(size);
      }

      // The control takes all the space offered; only the handle is sized to an ItemSize square.
      // An unbounded side (a stack panel or scroll viewer) gets ItemSize, as layout needs a
      // finite size.
      return new Size(double.IsInfinity(constraint.Width) ? ItemSize : constraint.Width,
                      double.IsInfinity(constraint.Height) ? ItemSize : constraint.Height);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
      if (VisualChildrenCount > 0)
      {
        if (GetVisualChild(0) is UIElement element)
        {
          var position = PositionInternal;
          var itemSize = ItemSize;
          var minPosition = MinPosition;
          var positionRange = MaxPosition - minPosition;
          var heightDelta = arrangeBounds.Height - itemSize;

          // With a zero, infinite or NaN range, the handle is placed at the bottom.
          if (double.IsInfinity(positionRange) || double.IsNaN(positionRange) || positionRange == 0)
          {
            position = 0;
          }
          else
          {
            // Normalises to 0..1 and clamps, so a Position outside the range still keeps the
            // handle inside the control.
            position = (position - minPosition) / positionRange;
            if (position < 0)
            {
              position = 0;
            }
            else if (position > 1)
            {
              position = 1;
            }
          }

          // Turns the fraction into a top offset, with 0 at the bottom and 1 at the top. Example:
          // height 264, ItemSize 64, fraction 0.75 gives 264 - 64 - 150 = 50.
          position = arrangeBounds.Height - itemSize - (position * heightDelta);
          // Centres the handle horizontally over the line drawn in OnRender.
          element.Arrange(new Rect(((arrangeBounds.Width - itemSize) * 0.5), position, itemSize, itemSize));
        }
      }

      return arrangeBounds;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      var size = RenderSize;
      // The track line runs the full height at the horizontal centre, using the pen rebuilt by the
      // stroke callbacks.
      drawingContext.DrawLine(_stroke, new Point(size.Width * 0.5, 0), new Point(size.Width * 0.5, size.Height));
      base.OnRender(drawingContext);
    }

    private static void StrokeChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
      var selector = (CameraVerticalPositionSelector)dependencyObject;
      // Pairs the new brush with the current thickness.
      selector._stroke = new Pen((Brush)args.NewValue, selector.StrokeThickness);
    }

    private static void StrokeThicknessChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
      var selector = (CameraVerticalPositionSelector)dependencyObject;
      // Pairs the new thickness with the current brush.
      selector._stroke = new Pen(selector.Stroke, (double)args.NewValue);
    }

    private static void PositionChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
      var selector = (CameraVerticalPositionSelector)dependencyObject;
      selector.PositionInternal = (double)args.NewValue;
      // Re-arranges so the handle moves to the newly set value.
      selector.InvalidateArrange();
    }
  }
}
