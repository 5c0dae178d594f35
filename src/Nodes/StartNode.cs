/*
 * Builds the start node as a fixed-size filled black circle with no visible or editable text that
 * allows only one child.
 */
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows;

namespace DiagramCreator.Nodes
{
  class StartNode : GenericNode
  {

    public StartNode()
      : base()
    {
      // The node is only 50 wide, so the shape area is inset evenly and the circle stays round.
      ShapeGrid.Margin = new Thickness(ShapeGrid.Margin.Bottom);
      Ellipse e = new Ellipse();
      e.Margin = new Thickness(10);
      e.StrokeThickness = 1;
      e.Stroke = Brushes.Black;
      e.Fill = Brushes.Black;


      ShapeGrid.Children.Add(e);
      Shape = e;

      // Disabled and hidden, so the node never shows or takes text.
      NodeTextField.IsEnabled = false;
      NodeTextField.Visibility = System.Windows.Visibility.Hidden;
      NodeTextField.Text = "";

      IsSizeable = false;

      CanHaveMultipleChildren = false;     
    }

    public override Point GetCrossingPoint(System.Windows.Point from)
    {
      // Ignores from and returns a point 3 left of the node's centre, so every connection meets
      // the circle there whatever direction it comes from.
      return new Point(this.Left+this.ActualWidth/2-3, this.Top+this.ActualHeight/2);
    }


  }


}
