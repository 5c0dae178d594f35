/*
 * Builds a note node: a sharp-cornered rectangle with a folded top-left corner and a Verdana text
 * field. The node can be resized but has no buttons for creating further nodes and allows only one
 * child.
 */
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;

namespace DiagramCreator.Nodes
{
    public class NoteNode : GenericNode
  {
    public NoteNode()
      : base()
    {

        // Every side of the shape area gets the current bottom margin.
        ShapeGrid.Margin = new Thickness(ShapeGrid.Margin.Bottom);


        // Hidden so a note offers no buttons for adding or ending nodes.
        NewActionNode.Visibility = System.Windows.Visibility.Hidden;
        NewdecissionNode.Visibility = System.Windows.Visibility.Hidden;
        NewNoteNode.Visibility = System.Windows.Visibility.Hidden;
        StopNode.Visibility = System.Windows.Visibility.Hidden;
        StopNodeInner.Visibility = System.Windows.Visibility.Hidden;



      NodeTextField.FontFamily = new FontFamily("Verdana");
      NodeTextField.FontSize = 12;

      Rectangle r = new Rectangle();
      r.Width = double.NaN;
      r.Height = double.NaN;
      r.Fill = (Brush)Resources["NoteNodeBgFill"];
      r.Stroke = Brushes.Black;
      r.StrokeThickness = 1;
      r.RadiusX = 0;
      r.RadiusY = 0;

      // A white 10×10 triangle covers the rectangle's top-left corner and is added after it, so it
      // is drawn on top.
      Polygon p = new Polygon();
      p.Points.Add(new System.Windows.Point(0, 0));
      p.Points.Add(new System.Windows.Point(10, 0));
      p.Points.Add(new System.Windows.Point(0, 10));
      p.Points.Add(new System.Windows.Point(0, 0));
      p.Fill = Brushes.White;
      p.Width = double.NaN;
      p.Height = double.NaN;
      p.VerticalAlignment = VerticalAlignment.Top;
      p.HorizontalAlignment = HorizontalAlignment.Left;

      Shape = r;
  
      ShapeGrid.Children.Add(Shape);
      IsSizeable = true;

      ShapeGrid.Children.Add(p);


      // The diagonal edge of the folded corner, drawn over the triangle.
      Line l = new Line();
      l.Stroke = Brushes.Black;
      l.StrokeThickness = 0.7;
      l.X1 = 0;
      l.X2 = 10;
      l.Y1 = 10;
      l.Y2 = 0;
      l.HorizontalAlignment = HorizontalAlignment.Left;
      l.VerticalAlignment = VerticalAlignment.Top;

      ShapeGrid.Children.Add(l);

      CanHaveMultipleChildren = false;     
    }
  }
}
