using System.Windows;
using DiagramCreator.Nodes;
using System.Windows.Media;

namespace DiagramCreator.Arrows
{
    /// <summary>
    /// Plain dashed line without an arrowhead, used to link a note to a shape.
    /// </summary>
    public class ConnectionLineForNote : GenericConnectionLine
    {


        /// <summary>
        /// Draws only the straight segment, with no head.
        /// </summary>
        protected override void InternalDrawArrowGeometry(StreamGeometryContext context)
        {
            Point start = new Point(X1, Y1);
            Point middle = new Point(X2, Y2);

            context.BeginFigure(start, true /* is filled */, false /* is closed */);
            context.LineTo(middle, true /* is stroked */, true /* is smooth join */);
        }


        public ConnectionLineForNote(GenericNode p, GenericNode ch)
            : base(p, ch)
        {
            // Dash and gap each one stroke thickness long, giving the dotted look.
            this.StrokeDashArray.Add(1);
            this.StrokeDashArray.Add(1);
        }
    }
}
