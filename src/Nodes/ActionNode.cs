/*
 * Builds the action node as a rounded, gradient-filled rectangle in the shape grid that the user
 * can resize and that allows only one child.
 */
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;


namespace DiagramCreator.Nodes
{
    class ActionNode : GenericNode
  {
    public ActionNode()
      : base()
    {
      Rectangle r = new Rectangle();
      r.Fill = (Brush)Resources["NodeBgFillGradient"];
      r.Stroke = new SolidColorBrush(Color.FromArgb(255, 10, 10, 10));
      r.StrokeThickness = 1;
      r.RadiusX = 2.5;
      r.RadiusY = 2.5;
      // NaN sizes leave the rectangle unsized so it stretches with the node.
      r.Width = double.NaN;
      r.Height = double.NaN;
      r.Margin = new System.Windows.Thickness(0,0,0,0);
   
      ShapeGrid.Children.Add(r);

      Shape = r;
      IsSizeable = true;

      CanHaveMultipleChildren = false;     
    }
  }
}
