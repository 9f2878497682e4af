namespace Prirorio.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System;

    /// <summary>
    /// Content control that places its content next to a given location.
    /// </summary>
    /// <seealso cref="System.Windows.Controls.ContentControl" />
    public class OverlayWindow : ContentControl
    {
        /// <summary>
        /// Rectangle the content was last placed in. It is reset on every arrange and stays
        /// Rect.Empty when no candidate position fits.
        /// </summary>
        private Rect arrangeLocation;

        /// <summary>
        /// The location property
        /// </summary>
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.RegisterAttached(
                "Location",
                typeof(Point),
                typeof(OverlayWindow),
                new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Identifies the <see cref="Fill"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register(
                "Fill",
                typeof(Brush),
                typeof(OverlayWindow),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Identifies the <see cref="Stroke"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(
                "Stroke",
                typeof(Brush),
                typeof(OverlayWindow),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Identifies the <see cref="StrokeThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(
                "StrokeThickness",
                typeof(double),
                typeof(OverlayWindow),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the thickness of the stroke.
        /// </summary>
        /// <value>
        /// The thickness of the stroke.
        /// </value>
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

        /// <summary>
        /// Gets or sets the brush used to stroke the border
        /// </summary>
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
        /// Gets or sets the brush used to fill the border
        /// </summary>
        public Brush Fill
        {
            get
            {
                return (Brush)GetValue(FillProperty);
            }

            set
            {
                SetValue(FillProperty, value);
            }
        }

        /// <summary>
        /// When implemented in a derived class, returns class-specific arrangement.
        /// </summary>
        /// <param name="arrangeBounds">The size that this element should use to arrange itself and its children.</param>
        /// <returns>The actual size that is used after the element is arranged in layout.</returns>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Without content nothing is placed, but the control still claims the full bounds.
            if (VisualChildrenCount == 0)
            {
                return arrangeBounds;
            }

            // Only the first visual child is positioned.
            var overlayContent = GetVisualChild(0) as UIElement;
            if (overlayContent == null)
            {
                return arrangeBounds;
            }

            // If no candidate survives, this pass does not call Arrange on the content.
            arrangeLocation = Rect.Empty;

            var location = GetLocation(this);

            // Comes from the measure pass, so it is the content's full size before any clipping.
            var desiredSize = overlayContent.DesiredSize;
            var halfWidth = desiredSize.Width * 0.5;
            var halfHeight = desiredSize.Height * 0.5;

            // Try location of the window in the following order:
            // 0 : below center
            // 1 : right center
            // 2 : left center
            // 3 : above center
            var tryLocations = new[]
            {
                new Rect(location.X - (halfWidth * 1.5), location.Y + 15, desiredSize.Width * 1.5, desiredSize.Height),
                new Rect(location.X + 15, location.Y - (desiredSize.Height + 15), desiredSize.Width, (desiredSize.Height + 15) * 2),
                new Rect(location.X - 15 - desiredSize.Width, location.Y - (desiredSize.Height + 15), desiredSize.Width, (desiredSize.Height + 15) * 2),
                new Rect(location.X - (halfWidth * 1.5), location.Y - 15 - desiredSize.Height, desiredSize.Width * 1.5, desiredSize.Height)
            };

            // Each candidate leaves slack on one axis, and the content is later centered in what
            // remains after clipping, so a clip on one side pushes the content toward the other.
            // With location (100,100) and a 40x20 content, "below" spans x 70..130, y 115..135.
            // "Right" spans y 65..135, which keeps the content vertically centered on the point.
            var clippedRectangles = ClipRectangles(arrangeBounds, tryLocations, desiredSize);
            // The first usable candidate wins, so the array order is the placement priority.
            foreach (var rectangle in clippedRectangles)
            {
                if (!rectangle.HasValue)
                {
                    continue;
                }

                // The clipped rectangle is at least as large as the content and lies inside the
                // container. Centering in it therefore keeps the content fully inside. With
                // location.X 20 and width 40, "below" clips from -10..50 to 0..50, and the content
                // lands at 5..45.
                var centerX = rectangle.Value.X + (rectangle.Value.Width * 0.5);
                var centerY = rectangle.Value.Y + (rectangle.Value.Height * 0.5);
                arrangeLocation = new Rect(centerX - halfWidth, centerY - halfHeight, desiredSize.Width, desiredSize.Height);
                overlayContent.Arrange(arrangeLocation);
                break;
            }

            // The control always reports the whole arrange size, wherever the content was placed.
            return arrangeBounds;
        }

        /// <summary>
        /// Intersection of two rectangles. Edges that only touch give a zero-size rectangle, not
        /// null.
        /// </summary>
        private Rect? ClipRectangle(Rect a, Rect b)
        {
            var x1 = Math.Max(a.X, b.X);
            var x2 = Math.Min(a.X + a.Width, b.X + b.Width);
            var y1 = Math.Max(a.Y, b.Y);
            var y2 = Math.Min(a.Y + a.Height, b.Y + b.Height);

            if (x2 >= x1 && y2 >= y1)
            {
                return new Rect(x1, y1, x2 - x1, y2 - y1);
            }

            return null;
        }

        /// <summary>
        /// Clips the rectangles to bounds.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        /// <param name="rectangles">The rectangles.</param>
        /// <param name="minSize">The minimum size.</param>
        /// <returns>The clipped rectangles</returns>
        private Rect?[] ClipRectangles(Size bounds, Rect[] rectangles, Size minSize)
        {
            var clippedRectangles = new Rect?[rectangles.Length];

            // The container starts at the origin of this control, so Location must be in this
            // control's own coordinates.
            var container = new Rect(0, 0, bounds.Width, bounds.Height);
            for (var i = 0; i < rectangles.Length; i++)
            {
                var clipped = this.ClipRectangle(container, rectangles[i]);
                // Rejects a candidate whose visible part cannot hold the full desired size. A
                // candidate clipped on an axis without slack is always dropped.
                if (!clipped.HasValue ||
                    clipped.Value.Width < minSize.Width ||
                    clipped.Value.Height < minSize.Height)
                {
                    // Null entries keep indexes aligned with the candidate order.
                    clippedRectangles[i] = null;
                }
                else
                {
                    clippedRectangles[i] = clipped;
                }
            }

            return clippedRectangles;
        }

        /// <summary>
        /// Sets the location.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <value>
        /// The value.
        /// </value>
        public static void SetLocation(DependencyObject element, Point value)
        {
            // The metadata flags make a new location re-run measure and arrange.
            element.SetValue(LocationProperty, value);
        }

        /// <summary>
        /// Gets the location.
        /// </summary>
        /// <param name="element">The element.</param>
        public static Point GetLocation(DependencyObject element)
        {
            return (Point)element.GetValue(LocationProperty);
        }
    }
}
