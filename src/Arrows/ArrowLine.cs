/*
 * Draws a connection between two nodes as a line with an open V-shaped head at its second end
 * point, and lets the user attach notes to it. A click on the line calls CreateNoteNode, which
 * puts a new note on the sheet, records it in Notes and focuses its text. updatePosition stacks
 * the notes at the line's midpoint, and Dispose takes them off the sheet.
 */
using DiagramCreator.Diagram;
using DiagramCreator.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiagramCreator.Arrows
{
    public class ArrowLine : GenericConnectionLine
    {
        private double headHeight;

        public double HeadHeight
        {
            get { return headHeight; }
            set { headHeight = value; }
        }
        private double headWidth;

        public double HeadWidth
        {
            get { return headWidth; }
            set { headWidth = value; }
        }



        protected override void InternalDrawArrowGeometry(StreamGeometryContext context)
        {
            // Angle of the vector from the head end (X2, Y2) back toward the start, so cos and sin
            // point back along the line.
            double angle = Math.Atan2(Y1 - Y2, X1 - X2);
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);


            Point start = new Point(X1, Y1);
            Point middle = new Point(X2, Y2);
            // HeadWidth steps back along the line and HeadHeight sideways. Example: from (0,0) to
            // (100,0) the angle is π, so end is (100 − W, H) and end2 is (100 − W, −H).
            Point end = new Point(X2 + (HeadWidth * cos - HeadHeight * sin), Y2 + (HeadWidth * sin + HeadHeight * cos));
            Point end2 = new Point(X2 + (HeadWidth * cos + HeadHeight * sin), Y2 - (HeadHeight * cos - HeadWidth * sin));

            // The path runs start, tip, one barb, back to the tip, then the other barb, and the
            // figure stays open.
            context.BeginFigure(start, true /* is filled */, false /* is closed */);
            context.LineTo(middle, true /* is stroked */, true /* is smooth join */);
            context.LineTo(end, true /* is stroked */, true /* is smooth join */);
            context.LineTo(middle, true /* is stroked */, true /* is smooth join */);
            context.LineTo(end2, true /* is stroked */, true /* is smooth join */);
        }


        public List<NoteNode> Notes = new List<NoteNode>();

        public ArrowLine(GenericNode p, GenericNode ch, DiagramSheet sheet)
            : base(p, ch)
        {
            this.Sheet = sheet;

            this.MouseDown += new MouseButtonEventHandler(ArrowLine_MouseDown);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Notes != null)
            {
                foreach (NoteNode node in Notes)
                {
                    if (Sheet.Children.Contains(node))
                    {
                        Sheet.Children.Remove(node);
                    }
                }
            }
        }

        void ArrowLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CreateNoteNode(e.GetPosition(Sheet).X, e.GetPosition(Sheet).Y);
            // Marked handled so elements further along the routed event don't also act on the
            // click.
            e.Handled = true;

        }

        public NoteNode CreateNoteNode(double x, double y)
        {
            NoteNode node = new NoteNode();
            Notes.Add(node);
            // The note goes on the sheet before it is focused, since a control outside the visual
            // tree cannot take keyboard focus.
            Sheet.Children.Add(node);

            node.Width = 50;
            node.Height = 35;
            node.SetValue(Canvas.TopProperty, y);
            node.SetValue(Canvas.LeftProperty, x);

            Sheet.addListenersToNode(node);
            node.NodeTextField.Focusable = true;
            Sheet.selectNode(node);
            node.NodeTextField.Focus();
            node.NodeTextField.SelectAll();

            return node;
        }

        public DiagramSheet Sheet { get; set; }

        public override void updatePosition()
        {
            base.updatePosition();

            double offset = 0;
            foreach (NoteNode node in Notes)
            {
                // Notes stack downward from the line's middle with a gap of 5. For a line from
                // (0,0) to (200,100), two 50×35 notes get tops 32.5 and 72.5 and left 75.
                node.SetValue(Canvas.TopProperty, Math.Min(Y1, Y2) + (Math.Abs(Y1 - Y2) - node.Height) / 2.0 + offset);
                node.SetValue(Canvas.LeftProperty, Math.Min(X1, X2) + Math.Abs(X1 - X2) / 2.0 - node.Width / 2.0);
                offset += node.Height + 5;
            }
        }


    }
}
