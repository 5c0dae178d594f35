/*
 * End-point node: a black disc inside a white ring, not resizable, with every child handle and the
 * text field hidden.
 */
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;

namespace DiagramCreator.Nodes
{
    public class StopNode:GenericNode
    {
        public StopNode()
        {
            // The handles are hidden, so the shape area is inset evenly and the circles stay round.
            ShapeGrid.Margin = new Thickness(ShapeGrid.Margin.Bottom);
            NewActionNode.Visibility = Visibility.Hidden;
            NewdecissionNode.Visibility = Visibility.Hidden;
            NewNoteNode.Visibility = Visibility.Hidden;
            StopNode.Visibility = Visibility.Hidden;
            StopNodeInner.Visibility = Visibility.Hidden;
            // An outer inset of 5 and an inner inset of 8 leave a 3-unit white ring around the
            // black disc.
            Ellipse ellipse = new Ellipse();
            ellipse.Margin=new Thickness(5);
            ellipse.StrokeThickness = 1;
            ellipse.Stroke = Brushes.Black;
            ellipse.Fill = Brushes.White;
            ShapeGrid.Children.Add(ellipse);

            ellipse = new Ellipse();
            ellipse.Fill = Brushes.Black;
            ellipse.StrokeThickness = 0;
            ellipse.Margin = new Thickness(8);
            ShapeGrid.Children.Add(ellipse);
            // Only the inner disc becomes Shape, so only its mouse events are forwarded as
            // ShapeMouseDown and ShapeMouseUp.
            Shape = ellipse;
            NodeTextField.IsEnabled = false;
            NodeTextField.Visibility = System.Windows.Visibility.Hidden;
            NodeTextField.Text = "";
            // Presses on the border rectangle then never start a resize.
            IsSizeable = false;
        }
    }
}
