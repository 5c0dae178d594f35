/*
 * Diamond-shaped decision node. A polygon is added to the shape grid, and its corners are moved to
 * the midpoints of the grid's sides whenever the node's size changes.
 */
using System;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;

namespace DiagramCreator.Nodes
{
    public class DecissionNode : GenericNode,IDisposable
    {
        public DecissionNode():base()
        {
            Polygon polygon = new Polygon();
            // The starting corners lie in a 2 by 2 box and are replaced on the first SizeChanged.
            // The fifth point repeats the first to close the outline.
            polygon.Points.Add(new Point(0, 1.0f));
            polygon.Points.Add(new Point(1, 0));
            polygon.Points.Add(new Point(2, 1));
            polygon.Points.Add(new Point(1, 2));
            polygon.Points.Add(polygon.Points[0]);
            polygon.Fill = (Brush)Resources["NodeBgFillGradient"];
            polygon.Stroke = new SolidColorBrush(Color.FromArgb(255, 10, 10, 10));
            polygon.StrokeThickness = 0.7;
            // With a NaN size, the polygon takes its size from the grid.
            polygon.Width = double.NaN;
            polygon.Height = double.NaN;
            polygon.Margin = new Thickness(0, 0, 0, 0);
            ShapeGrid.Children.Add(polygon);
            Shape = polygon;
            CanHaveNodeTextField = false;
            IsSizeable = true;
            this.SizeChanged += DecissionNode_SizeChanged;
        }

        /// <summary>
        /// Each corner sits at the middle of one side of the shape area. Example: 80 by 40 gives
        /// (0,20), (40,0), (80,20), (40,40).
        /// </summary>
        void DecissionNode_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Polygon p = Shape as Polygon;
            p.Points[0] = new Point(0, ShapeGridHeight / 2);
            p.Points[1] = new Point(ShapeGridWidth / 2, 0);
            p.Points[2] = new Point(ShapeGridWidth, ShapeGridHeight / 2);
            p.Points[3] = new Point(ShapeGridWidth / 2, ShapeGridHeight);
            p.Points[4] = p.Points[0];
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            
        }

        #endregion
    }
}
