/*
 * Hosts up to five optional parts (a track background, thumb, snap mark and min and max marks) as
 * its own visual children, sizes them in measure and places them in arrange from MinValue,
 * MaxValue, Value and SnapToValue. A left-button press on the thumb captures the mouse and records
 * the start point and value. Each move then converts the pointer's horizontal offset into a value
 * change, snaps near SnapToValue and writes the clamped Value. Button-up, leaving the thumb or
 * losing capture ends the drag. The start, change and end events fire only for a thumb drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Prirorio.Controls
{
    public class SliderWithSnapping : FrameworkElement
    {
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(double), typeof(SliderWithSnapping),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(double), typeof(SliderWithSnapping),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(SliderWithSnapping),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// A value of 0 turns snapping off. Changing it requests a new arrange, which moves the snap
        /// mark.
        /// </summary>
        public static readonly DependencyProperty SnapToValueProperty = DependencyProperty.Register(
            "SnapToValue", typeof(double), typeof(SliderWithSnapping),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Holds every part currently set, so VisualChildrenCount stays equal to the number of
        /// non-null parts; each part setter removes the old element and adds the new one to keep it
        /// in step with the visual tree.
        /// </summary>
        private readonly List<FrameworkElement> _children = new List<FrameworkElement>();

        private FrameworkElement _rangeSliderBackground;
        private FrameworkElement _thumb;
        /// <summary>
        /// Set to the thumb for the length of a thumb drag and cleared in StopDragging; the change
        /// and end events are raised only while it equals _thumb.
        /// </summary>
        private object _currentDraggingItem;
        private bool _isDragging;
        private Point _dragStart;
        private double _dragValueStart;
        /// <summary>
        /// The setter, getter and stop action are assigned on each press, just before capture, so
        /// the move and stop logic reads and writes the value through them rather than through
        /// Value directly.
        /// </summary>
        private Action<double> _controlValueSetter;
        private Func<double> _controlValueGetter;
        private Action _stopDragging;
        private FrameworkElement _minMark;
        private FrameworkElement _maxMark;
        private FrameworkElement _snapMark;

        static SliderWithSnapping()
        {
            // Adds a property-changed callback for IsEnabled on this type only, so the slider dims
            // itself when disabled without any style.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(SliderWithSnapping), new FrameworkPropertyMetadata(IsEnabledChanged));
        }

        public SliderWithSnapping()
        {
            this.SnapsToDevicePixels = true;
        }

        #region Event handlers

        private static void IsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var slider = (SliderWithSnapping)dependencyObject;
            bool nowEnabled = (bool)args.NewValue;
            // 1 when enabled, 0.56 when disabled.
            slider.Opacity = nowEnabled ? 1 : 0.56;
        }

        #endregion

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double SnapToValue
        {
            get { return (double)GetValue(SnapToValueProperty); }
            set { SetValue(SnapToValueProperty, value); }
        }

        public FrameworkElement Thumb
        {
            get
            {
                return _thumb;
            }

            set
            {
                // Detaches the old thumb's drag handlers as well as its visual, so a replaced
                // thumb can no longer start or move a drag.
                if (_thumb != null)
                {
                    RemoveVisualChild(_thumb);
                    _children.Remove(_thumb);

                    _thumb.MouseLeftButtonDown -= RangeThumbOnMouseLeftButtonDown;
                    _thumb.MouseLeftButtonUp -= RangeThumbOnMouseLeftButtonUp;
                    _thumb.MouseLeave -= RangeThumbOnMouseLeave;
                    _thumb.LostMouseCapture -= RangeThumbOnMouseLeave;
                    _thumb.MouseMove -= RangeThumbOnMouseMove;
                }

                _thumb = value;

                if (_thumb != null)
                {
                    AddVisualChild(_thumb);
                    _children.Add(_thumb);

                    _thumb.MouseLeftButtonDown += RangeThumbOnMouseLeftButtonDown;
                    _thumb.MouseLeftButtonUp += RangeThumbOnMouseLeftButtonUp;
                    _thumb.MouseLeave += RangeThumbOnMouseLeave;
                    // Losing capture is routed to the leave handler, so a drag whose capture is
                    // taken away ends just as one where the pointer leaves.
                    _thumb.LostMouseCapture += RangeThumbOnMouseLeave;
                    _thumb.MouseMove += RangeThumbOnMouseMove;
                }
            }
        }

        public FrameworkElement RangeSliderBackground
        {
            get
            {
                return _rangeSliderBackground;
            }

            set
            {
                if (_rangeSliderBackground != null)
                {
                    RemoveVisualChild(_rangeSliderBackground);
                    _children.Remove(_rangeSliderBackground);
                }

                _rangeSliderBackground = value;

                if (_rangeSliderBackground != null)
                {
                    AddVisualChild(_rangeSliderBackground);
                    _children.Add(_rangeSliderBackground);
                }
            }
        }

        public FrameworkElement SnapMark
        {
            get
            {
                return _snapMark;
            }

            set
            {
                if (_snapMark != null)
                {
                    RemoveVisualChild(_snapMark);
                    _children.Remove(_snapMark);
                }

                _snapMark = value;

                if (_snapMark != null)
                {
                    AddVisualChild(_snapMark);
                    _children.Add(_snapMark);
                }
            }
        }

        public FrameworkElement MaxMark
        {
            get
            {
                return _maxMark;
            }

            set
            {
                if (_maxMark != null)
                {
                    RemoveVisualChild(_maxMark);
                    _children.Remove(_maxMark);
                }

                _maxMark = value;

                if (_maxMark != null)
                {
                    AddVisualChild(_maxMark);
                    _children.Add(_maxMark);
                }
            }
        }

        public FrameworkElement MinMark
        {
            get
            {
                return _minMark;
            }

            set
            {
                if (_minMark != null)
                {
                    RemoveVisualChild(_minMark);
                    _children.Remove(_minMark);
                }

                _minMark = value;

                if (_minMark != null)
                {
                    AddVisualChild(_minMark);
                    _children.Add(_minMark);
                }
            }
        }

        public event EventHandler<SliderPositionChangedEventArgs<double>> UserChangedSliderPosition;

        public event EventHandler UserStartsChangingPosition;

        public event EventHandler UserEndsChangingPosition;

        protected override int VisualChildrenCount { get { return _children.Count; } }

        /// <summary>
        /// Children are indexed in a fixed back-to-front order: background, snap mark, thumb, min
        /// mark, max mark, skipping the unset ones; the order follows this array, not the order the
        /// parts were added to _children.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            // Only the parts that are set are children.
            return new[] { _rangeSliderBackground, _snapMark, _thumb, _minMark, _maxMark }.Where(x => x != null).ElementAt(index);
        }

        /// <summary>
        /// Like Math.Min, but a NaN or infinite argument is ignored in favour of the other, and NaN
        /// results only when both are unusable. Examples: (300, NaN) gives 300, (Infinity, 200)
        /// gives 200, (Infinity, NaN) gives NaN.
        /// </summary>
        private static double Min(double a, double b)
        {
            if (double.IsNaN(a) || double.IsInfinity(a))
            {
                // a is NaN or Infinity, return b
                if (double.IsInfinity(b) || double.IsNaN(b))
                {
                    // b is also NaN or Infinit, return NaN
                    return double.NaN;
                }
                else
                {
                    return b;
                }
            }
            else if (double.IsNaN(b) || double.IsInfinity(b))
            {
                // a is not NaN or Infinite, but b is, return a
                return a;
            }
            else
            {
                return Math.Min(a, b);
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Width is NaN unless set, so an unset Width leaves the available width; a set Width
            // caps it.
            var widthAvailable = Min(availableSize.Width, Width);
            var rangeSize = 0.0;

            // Both the available width and Width are unbounded or unset, so there is no width to
            // report and an empty size is returned.
            if (double.IsNaN(widthAvailable))
            {
                return new Size();
            }

            if (_rangeSliderBackground != null)
            {
                _rangeSliderBackground.Measure(availableSize);
                rangeSize = _rangeSliderBackground.DesiredSize.Height;
            }

            if (_thumb != null)
            {
                _thumb.Measure(availableSize);
                rangeSize = Math.Max(rangeSize, _thumb.DesiredSize.Height);
            }

            var markSize = 0.0;

            if (_minMark != null)
            {
                _minMark.Measure(availableSize);
                markSize = Math.Max(markSize, _minMark.DesiredSize.Height);
            }

            if (_maxMark != null)
            {
                _maxMark.Measure(availableSize);
                markSize = Math.Max(markSize, _maxMark.DesiredSize.Height);
            }

            if (_snapMark != null)
            {
                _snapMark.Measure(availableSize);
            }

            // Height stacks the taller of track and thumb above the taller of the two end marks;
            // the snap mark is measured but adds no height.
            return new Size(widthAvailable, rangeSize + markSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // calculate margin
            var valueRange = MaxValue - MinValue;
            // Offset that centres the track vertically on the thumb, e.g. a 20 high thumb and a 4
            // high track give 8.
            var rangeMargin = (_thumb.DesiredSize.Height / 2) - (_rangeSliderBackground.DesiredSize.Height / 2);
            // The thumb's left edge travels over this width, so at MaxValue its right edge meets
            // the right border.
            var arrangedWidth = finalSize.Width - _thumb.DesiredSize.Width;
            var thumbPosition = 0.0;
            var snapPosition = 0.0;

            // With MinValue equal to MaxValue both positions stay 0 rather than dividing by zero.
            if (valueRange != 0)
            {
                var pixelsPerValue = arrangedWidth / valueRange;
                // Value and SnapToValue are clamped into the range before mapping. Example: width
                // 220, thumb 20, range 0..100 gives 2 pixels per unit, so Value 25 puts the thumb
                // at 50 and Value 150 puts it at 200.
                thumbPosition = pixelsPerValue * (Math.Max(Math.Min(MaxValue, Value), MinValue) - MinValue);
                snapPosition = pixelsPerValue * (Math.Max(Math.Min(MaxValue, SnapToValue), MinValue) - MinValue);
            }

            if (_rangeSliderBackground != null)
            {
                // The track starts half a thumb width in and spans arrangedWidth, so its ends line
                // up with the thumb's centre at the two extremes.
                _rangeSliderBackground.Arrange(new Rect(_thumb.DesiredSize.Width * 0.5, rangeMargin, arrangedWidth, _rangeSliderBackground.DesiredSize.Height));
            }

            if (_thumb != null)
            {
                _thumb.Arrange(new Rect(thumbPosition, 0, _thumb.DesiredSize.Width, _thumb.DesiredSize.Height));
            }

            // Marks sit below the thumb's vertical centre, e.g. 8 + 10 = 18 with the numbers
            // above.
            var markVerticalOffset = rangeMargin + (_thumb.DesiredSize.Height * 0.5);

            if (_minMark != null)
            {
                _minMark.Arrange(new Rect(0, markVerticalOffset, _minMark.DesiredSize.Width, _minMark.DesiredSize.Height));
            }

            if (_maxMark != null)
            {
                _maxMark.Arrange(new Rect(finalSize.Width - _maxMark.DesiredSize.Width, markVerticalOffset, _maxMark.DesiredSize.Width, _maxMark.DesiredSize.Height));
            }

            if (_snapMark != null)
            {
                // Centres the snap mark horizontally on where the thumb's centre would be at
                // SnapToValue and vertically on the track's centre.
                _snapMark.Arrange(new Rect(snapPosition + (_thumb.DesiredSize.Width * 0.5) - (_snapMark.DesiredSize.Width * 0.5), rangeMargin + (_rangeSliderBackground.DesiredSize.Height * 0.5) - (_snapMark.DesiredSize.Height * 0.5), _snapMark.DesiredSize.Width, _snapMark.DesiredSize.Height));
            }

            return finalSize;
        }

        #region Event handlers

        private void RangeThumbOnMouseMove(object sender, MouseEventArgs args)
        {
            if (!_isDragging)
            {
                return;
            }

            if (_thumb == null)
            {
                return;
            }

            var valueRange = MaxValue - MinValue;
            // Pixels the thumb can travel; dividing the value range by it gives value per pixel,
            // e.g. range 100 over 200 pixels gives 0.5.
            var widthRange = ActualWidth - _thumb.ActualWidth;

            var valuePerPixel = valueRange / Math.Max(widthRange, 0);

            var mousePoint = args.GetPosition(this);

            // The offset is taken from the drag start, not the previous move, and added to the
            // value at press time, so each move recomputes from the same origin. Example: start
            // value 25, pointer 30 pixels right, 0.5 per pixel gives 40.
            var difference = (mousePoint.X - _dragStart.X) * valuePerPixel;
            double newPosition = _dragValueStart + difference;

            // Snapping
            if (valuePerPixel > 0 && SnapToValue != 0 && Math.Abs(newPosition - SnapToValue) < valuePerPixel * 5)
            {
                newPosition = SnapToValue;
            }

            var old = Value;
            // The setter clamps into the range, so Value may differ from newPosition at the ends.
            _controlValueSetter(newPosition);

            if (_currentDraggingItem == _thumb)
            {
                // Raises the change event only when the clamped value actually moved, so pushing
                // past an end or staying on the snap value raises nothing.
                if (!Equals(Value, old))
                {
                    OnUserChangedSliderPosition(new SliderPositionChangedEventArgs<double>(Value));
                }
            }
        }

        private void StopDragging()
        {
            // The flag is cleared before capture is released, so the LostMouseCapture that the
            // release raises reaches the leave handler with no drag in progress and does not call
            // StopDragging again.
            _isDragging = false;
            _stopDragging();
            if (_currentDraggingItem == _thumb)
            {
                OnUserEndsChangingPosition();
            }

            _currentDraggingItem = null;
        }

        private void RangeThumbOnMouseLeave(object sender, MouseEventArgs args)
        {
            // Leaving the thumb, or losing capture with no button-up (the window deactivated, the
            // control disabled), ends a drag just as releasing the button does.
            if (_isDragging)
            {
                StopDragging();
            }
        }

        private void RangeThumbOnMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            if (_isDragging)
            {
                StopDragging();
            }
        }

        private void RangeThumbOnMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (!IsEnabled)
            {
                return;
            }

            // A zero range has no pixel-to-value mapping, so no drag can start.
            var valueRange = MaxValue - MinValue;

            // Cannot correctly resize
            if (valueRange == 0)
            {
                return;
            }

            // Only the thumb starts a drag; presses from any other sender are left unhandled.
            if (sender == _thumb)
            {
                // The start event fires and the delegates are set before capture is attempted.
                OnUserStartsChangingPosition();
                _currentDraggingItem = _thumb;
                _controlValueSetter = newValue =>
                {
                    Value = Math.Min(MaxValue, Math.Max(newValue, MinValue));
                };
                _controlValueGetter = () => Value;
                _stopDragging = _thumb.ReleaseMouseCapture;
            }
            else
            {
                return;
            }

            // If the mouse cannot be captured, no drag begins and the press is left unhandled.
            if (!Mouse.Capture(sender as IInputElement))
            {
                return;
            }

            _isDragging = true;
            // The start point is taken relative to the slider, not the thumb, so the offset stays
            // correct while the thumb moves under the pointer.
            _dragStart = args.GetPosition(this);
            _dragValueStart = _controlValueGetter();
            args.Handled = true;
        }

        protected virtual void OnUserChangedSliderPosition(SliderPositionChangedEventArgs<double> e)
        {
            UserChangedSliderPosition?.Invoke(this, e);
        }

        protected virtual void OnUserStartsChangingPosition()
        {
            UserStartsChangingPosition?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnUserEndsChangingPosition()
        {
            UserEndsChangingPosition?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// Carries the slider's Value after clamping and snapping; it is a plain class, not an
    /// EventArgs subclass, and the value is a public field.
    /// </summary>
    public class SliderPositionChangedEventArgs<T>
    {
        public T NewPosition;

        public SliderPositionChangedEventArgs(T newPosition)
        {
            NewPosition = newPosition;
        }
    }
}
