/*
 * Draws an array of float samples as a line chart over horizontal grid lines, clipped to the
 * control's bounds. OnRender scales values so that MaxValue fills the height. It passes them with
 * HorizontalScale to BuildGraph and strokes the returned figure with pens built from Foreground,
 * GridLines and Thickness. Only Data is a dependency property, so only assigning it schedules a
 * new render; the other settings are read on the next render.
 */
using System.Windows;
using System.Windows.Media;

namespace Prirorio.Controls
{
    public partial class Graph : FrameworkElement
    {
        /// <summary>
        /// AffectsRender re-renders when a new array is assigned; changing the elements of the same
        /// array raises no property change.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(
                "Data", typeof(float[]),
                typeof(Graph),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public float[] Data
        {
            get => (float[])GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        private double _thickness;

        public double Thickness
        {
            get => _thickness;
            set
            {
                _thickness = value;
                _updatePen = true;
            }
        }

        private Brush _gridLines;

        public Brush GridLines
        { 
            get => _gridLines; 
            set
            {
                _gridLines = value;
                _updatePen = true;
            }
        }
        private Brush _foreground;
        public Brush Foreground
        { 
            get => _foreground;
            set
            {
                _foreground = value;
                _updatePen = true;
            }
        }

        /// <summary>
        /// Set by the Foreground, GridLines and Thickness setters so that OnRender rebuilds both
        /// pens from the current values.
        /// </summary>
        private bool _updatePen;
        private Pen _graphPen;
        private Pen _gridLinesPen;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // A line needs at least two samples, so null or single-value data draws nothing.
            if (Data == null || Data.Length < 2)
                return;

            if (_updatePen)
            {
                _graphPen = new Pen(Foreground, Thickness);
                _gridLinesPen = new Pen(GridLines, Thickness);
            }

            // Maps a value of MaxValue to the full height, e.g. ActualHeight 100 and MaxValue 60
            // give about 1.67 px per unit.
            var vScale = ActualHeight / MaxValue;
            var figure = BuildGraph(Data, new Point(0, 0), HorizontalScale, vScale);

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            // Grid lines start at the top edge and repeat every GridLinesStep data units. With
            // ActualHeight 100, MaxValue 60 and step 5 they fall every 8.33 px, at y 0, 8, 16, 25
            // after truncation.
            for (var i = 0d; i < ActualHeight; i += GridLinesStep * vScale)
                drawingContext.DrawLine(_gridLinesPen, new Point(0, (int)i), new Point(ActualWidth, (int)i));

            // Values above MaxValue would draw past the control's bounds, so the chart is clipped
            // to ActualWidth by ActualHeight.
            drawingContext.PushClip(new RectangleGeometry { Rect = new Rect(0, 0, ActualWidth, ActualHeight) });
            drawingContext.DrawGeometry(null, _graphPen, geometry);
            drawingContext.Pop();
        }

        public double HorizontalScale { get; set; } = 1.0;
        public double MaxValue { get; set; } = 60.0;
        public double GridLinesStep { get; set; } = 5.0;
    }
}
