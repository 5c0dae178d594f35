using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DiagramCreator.Nodes;


namespace DiagramCreator.Arrows
{
    /// <summary>
    /// Class for drawing simple lines with arrows
    /// </summary>
    public abstract class GenericConnectionLine:Shape,IDisposable

    {

        double x1, y1, x2, y2;
        GenericNode parent;
        GenericNode child;

        #region Parameters
        /// <summary>
        /// Start X coordinate
        /// </summary>
        public double X1
        {
            get
            {
                return x1;
            }
            set
            {
                x1 = value;
            }
        }
        /// <summary>
        /// Start Y coordinate
        /// </summary>
        public double Y1
        {
            get
            {
                return y1;
            }
            set
            {
                y1 = value;
            }
        }
        /// <summary>
        /// End X coordinate
        /// </summary>
        public double X2
        {
            get
            {
                return x2;
            }
            set
            {
                x2 = value;
            }
        }
        /// <summary>
        /// End Y coordinate
        /// </summary>
        public double Y2
        {
            get
            {
                return y2;
            }
            set
            {
                y2 = value;
            }
        }
        /// <summary>
        /// Built each time WPF asks for the geometry, so after changing the coordinates
        /// InvalidateVisual must be called for the change to show.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get
            {

                StreamGeometry geometry = new StreamGeometry();
                geometry.FillRule = FillRule.EvenOdd;
                // Open a StreamGeometryContext that can be used to describe this StreamGeometry 
                // object's contents.
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    InternalDrawArrowGeometry(ctx);
                }

                // Freeze the geometry (make it immutable) for a performance benefit.
                geometry.Freeze();

                return geometry;
            }
        }

        public GenericNode Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        public GenericNode Child
        {
            get
            {
                return child;
            }
            set
            {
                child = value;
            }
        }

        #endregion Parameters

        public GenericConnectionLine(GenericNode p, GenericNode ch)
            : base()
        {
            parent = p;
            child = ch;
        }
        /// <summary>
        /// Draws the geometry based on current setting of the user
        /// </summary>
        /// <param name="context">Context to draw with</param>
        abstract protected void InternalDrawArrowGeometry(StreamGeometryContext context);
        /// <summary>
        /// Updates the position
        /// </summary>
        public virtual void updatePosition()
        {
            X1 = Parent.GetCrossingPoint(new Point(child.MiddleX, child.MiddleY)).X;
            Y1 = Parent.GetCrossingPoint(new Point(child.MiddleX, child.MiddleY)).Y;
            Point newSourcePoint=new Point(X1,Y1);
            X2 = child.GetCrossingPoint(newSourcePoint).X;
            Y2 = child.GetCrossingPoint(newSourcePoint).Y;
            this.InvalidateVisual();
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            
        }

        #endregion
    }
}
