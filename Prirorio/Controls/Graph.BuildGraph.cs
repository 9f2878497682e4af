using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Prirorio.Controls
{
    public partial class Graph
    {
        /// <summary>
        /// One open line through the values, a step of horizontalScale apart; values are measured
        /// up from the bottom edge (ActualHeight below origin).
        /// </summary>
        private PathFigure BuildGraph(float[] data, Point origin, double horizontalScale, double verticalScale)
        {
            var points = data.Select((value, i) => new Point(origin.X + i * horizontalScale, origin.Y + ActualHeight - value * verticalScale)).ToArray();
            return new PathFigure(points[0], new[] { new PolyLineSegment(points.Skip(1), true) }, false);
        }
    }
}
