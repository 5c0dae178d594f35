/*
 * Base control for diagram nodes. It wires the mouse handlers of its XAML parts and lets the user
 * resize the node by dragging the border rectangle or edit the text field after a double click.
 * Pressing a handle element starts a new child node by raising ChildControlBeginDrag with the node
 * type. It keeps the child list and the incoming connection lines, and it computes the shape's
 * edges in canvas coordinates so lines can attach at a side midpoint. A resize runs as BorderRect
 * MouseDown, then MouseMove, then MouseUp, sharing the press point and starting size in fields;
 * ending it redraws the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.ObjectModel;
using DiagramCreator.Arrows;
using DiagramCreator.Diagram;

namespace DiagramCreator.Nodes
{
    public abstract partial class GenericNode:UserControl,IDisposable
        
    {
        /// <summary>
        /// Set by a single-click press on the text field and checked on its release. The cursor
        /// restore and ShapeMouseUp therefore follow only a press that raised ShapeMouseDown.
        /// </summary>
        bool singleClick;
        /// <summary>
        /// Set when a handle is pressed; only EndDrag clears it.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Cursor restored after a click on the text field
        /// </summary>
        private Cursor backup = Cursors.Arrow;
        /// <summary>
        /// Backup of the cursor. For example it is needed when we resize the node, but the work with other buttons.
        /// </summary>
        private Cursor prevCursor = Cursors.Arrow;
        /// <summary>
        /// Mouse position and node size captured by beginResize. DoResize adds the mouse offset
        /// from this point to the captured size.
        /// </summary>
        double mouseDownX;
        double mouseDownY;
        double tmpWidth;
        double tmpHeight;
        /// <summary>
        /// True between beginResize and endResize; mouse moves resize the node only while it is
        /// set.
        /// </summary>
        bool isInResizeMode=false;
        private bool isSizeable = true;
        UIElement focusLostElement= null;
        bool isSelected = false;
        ObservableCollection<GenericNode> childNodes=new ObservableCollection<GenericNode>();
        /// <summary>
        /// Lines ending at this node, keyed by the node they start from. The Create...LineTo
        /// methods add to the target's dictionary, so a child finds its line from this node under
        /// the key this.
        /// </summary>
        Dictionary<GenericNode,GenericConnectionLine> connectionLines=new Dictionary<GenericNode,GenericConnectionLine>();

        /// <summary>
        /// The text field starts unfocusable, so clicks on it act on the node rather than start
        /// editing.
        /// </summary>
        public GenericNode()
        {
            InitializeComponent();
            NewActionNode.MouseDown += new MouseButtonEventHandler(NewActionNode_MouseDown);
            NewdecissionNode.MouseDown += new MouseButtonEventHandler(NewdecissionNode_MouseDown);
            NewNoteNode.MouseDown += new MouseButtonEventHandler(NewNoteNode_MouseDown);
            StopNode.MouseDown += new MouseButtonEventHandler(StopNode_MouseDown);
            StopNodeInner.MouseDown += new MouseButtonEventHandler(StopNodeInner_MouseDown);
            NodeTextField.GotFocus += new RoutedEventHandler(NodeTextField_GotFocus);
            NodeTextField.LostFocus += new RoutedEventHandler(NodeTextField_LostFocus);
            NodeTextField.MouseDown += new MouseButtonEventHandler(NodeTextField_MouseDown);
            NodeTextField.MouseUp += new MouseButtonEventHandler(NodeTextField_MouseUp);
            BorderRect.MouseDown += new MouseButtonEventHandler(BorderRect_MouseDown);
            BorderRect.MouseUp += new MouseButtonEventHandler(BorderRect_MouseUp);
            BorderRect.MouseLeave += new MouseEventHandler(BorderRect_MouseLeave);
            BorderRect.MouseEnter += new MouseEventHandler(BorderRect_MouseEnter);
            this.MouseMove += new MouseEventHandler(GenericNode_MouseMove);
            this.MinWidth = 5.0f;
            this.MinHeight = 5.0f;
            NodeTextField.Focusable = false;
            NodeTextField.MouseDoubleClick += new MouseButtonEventHandler(NodeTextField_MouseDoubleClick);
            CanHaveMultipleChildren = true;
            ChildNodes.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(ChildNodes_CollectionChanged);
        }

        /// <summary>
        /// When CanHaveMultipleChildren is false, the add handles hide once any child that is not a
        /// NoteNode exists. Notes are subtracted so that notes can still be added. Example: one
        /// note and one other child give 2 - 1 = 1 &gt; 0, so the handles hide. NewNoteNode is
        /// never hidden here.
        /// </summary>
        void ChildNodes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (CanHaveMultipleChildren==false)
            {
                if ((ChildNodes.Count - ChildNodes.OfType<NoteNode>().Count()) > 0)
                {
                    NewActionNode.Visibility = Visibility.Hidden;
                    NewdecissionNode.Visibility = Visibility.Hidden;
                    StopNode.Visibility = Visibility.Hidden;
                    StopNodeInner.Visibility = Visibility.Hidden;
                }
                else
                {
                    NewActionNode.Visibility = Visibility.Visible;
                    NewdecissionNode.Visibility = Visibility.Visible;
                    StopNode.Visibility = Visibility.Visible;
                    StopNodeInner.Visibility = Visibility.Visible;
                }
            }
            else
            {
                NewActionNode.Visibility = Visibility.Visible;
                NewdecissionNode.Visibility = Visibility.Visible;
                StopNode.Visibility = Visibility.Visible;
                StopNodeInner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The stop handle and its inner part raise the same request, so a press on either starts
        /// an END_POINT drag.
        /// </summary>
        void StopNodeInner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                isDragging = true;
            if (ChildControlBeginDrag!=null)
            {
                ChildControlBeginDrag(this, NODE_TYPE.END_POINT);
            }
        }

        void StopNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                isDragging = true;
            if (ChildControlBeginDrag != null)
            {
                ChildControlBeginDrag(this, NODE_TYPE.END_POINT);
            }
        }

        /// <summary>
        /// Restores the cursor saved on the press and forwards the release, but only when the
        /// matching press was a forwarded single click.
        /// </summary>
        void NodeTextField_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ShapeMouseUp != null && singleClick)
            {
                singleClick = false;
                this.Cursor=backup;
                ShapeMouseUp(this, e);
            }
        }

        /// <summary>
        /// A single click saves the cursor, shows the resize cursor and forwards the press. The
        /// second press of a double click (ClickCount 2) clears singleClick, so its release is not
        /// forwarded. The same happens when nobody listens to ShapeMouseDown.
        /// </summary>
        void NodeTextField_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ShapeMouseDown != null && e.ClickCount==1)
            {
                singleClick = true;
                backup = this.Cursor;
                this.Cursor = Cursors.SizeNWSE;
                NodeTextField.Focusable = false;
                ShapeMouseDown(this, e);
            }
            else
            {
                singleClick = false;
            }
        }

        void NewNoteNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                isDragging = true;
            if (ChildControlBeginDrag != null)
            {
                ChildControlBeginDrag(this, NODE_TYPE.NOTE_NODE);
            }
        }

        public bool CanHaveNodeTextField
        {
            set
            {

                if (value == true)
                {
                    NodeTextField.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    NodeTextField.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Editing starts only here: the field becomes focusable and takes focus.
        /// NodeTextField_LostFocus turns Focusable off again.
        /// </summary>
        void NodeTextField_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            NodeTextField.Focusable = true;
            NodeTextField.Focus();
        }

        /// <summary>
        /// When false, a press on the border rectangle does not start a resize.
        /// </summary>
        public bool IsSizeable
        {
            get 
            {
                return isSizeable;
            }
            set
            {
                isSizeable =value;
            }
        }

        public UIElement FocusLostElement
        {
            set
            {
                focusLostElement = value ;
            }
        }
        /// <summary>
        /// Use MiddleX,MiddleY as the from coordinate
        /// </summary>
        public virtual Point GetCrossingPoint(Point from)
        {
            // Returns the midpoint of the side crossed by the line from 'from' to the centre.
            // firstSlope is the slope of the box diagonal: a steeper line hits top or bottom, a
            // flatter one left or right. Example: an 80 by 40 box gives |firstSlope| 0.5. A point
            // 100 right of and 20 below the centre has slope 0.2, so Right is returned. If from.X
            // equals MiddleX, the slope is infinite and top or bottom is used.
            double firstSlope=-1.0f*ShapeGridHeight/ShapeGridWidth;
            double currentSlope = (MiddleY-from.Y)/(MiddleX-from.X);

            /// if in the first or second quarter
            if (Math.Abs(currentSlope)>= Math.Abs(firstSlope) )
            {
                // Canvas Y grows downward, so a source above the centre gets the top midpoint.
                if (from.Y < MiddleY)
                {
                    return new Point(MiddleX,Top);
                }
                else
                {
                    return new Point(MiddleX, Bottom);
                }
            }else
            {
                if (from.X < MiddleX)
                {
                    return new Point(Left, MiddleY);
                }
                else
                {
                    return new Point(Right, MiddleY);
                }
            }

            
        }



        public bool CanHaveMultipleChildren { get; set; }
        /// <summary>
        /// Selection shows only through the border rectangle, which is also the resize grip.
        /// </summary>
        public bool Selected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                if (isSelected)
                    drawBorder();
                else
                    clearBorder();
            }
        }

        private void drawBorder()
        {
            BorderRect.Visibility = Visibility.Visible;
        }

        private void clearBorder()
        {
            BorderRect.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Handlers receive the node whose handle was pressed and the kind of node to create.
        /// </summary>
        public delegate void BeginDragDelegate(GenericNode sender,NODE_TYPE t);
        public delegate void EndDragDelegate(NODE_TYPE t);

        public ObservableCollection<GenericNode> ChildNodes { get { return childNodes;} }

        /// <summary>
        /// Adding or removing a child fires ChildNodes_CollectionChanged, which updates handle
        /// visibility.
        /// </summary>
        public void AddChildNode(GenericNode node)
        {
            childNodes.Add(node);
        }

        public void RemoveChildNode(GenericNode node)
        {
            childNodes.Remove(node);
        }


        public Dictionary<GenericNode,GenericConnectionLine> ConnectionLines
        {
            get
            {
                return connectionLines;
            }
            // Accepts null or a dictionary with at most one line. With more lines the setter
            // throws; otherwise each line is repositioned at once.
            set
            {
                connectionLines = value;
                if (connectionLines != null)
                {
                    if (connectionLines.Count > 1)
                    {
                        throw new Exception("Too many connection lines. Only one allowed.");
                    }
                    foreach (GenericConnectionLine line in connectionLines.Values)
                    {

                        line.updatePosition();
                    }
                }
            }
        }

        public List<GenericNode> ParentNodes { get; set; }
        
        /// <summary>
        /// Updates positions of all the lines from this node
        /// </summary>
        public void UpdateConnectionLines()
        {
            // Incoming lines move first, then each child's line from this node, looked up under
            // the key this. A child whose dictionary is non-null but has no entry for this node
            // makes the indexer throw KeyNotFoundException.
            if (ConnectionLines != null)
            {
                foreach (GenericConnectionLine line in ConnectionLines.Values)
                {
                    line.updatePosition();
                }
            }
            foreach (GenericNode node in ChildNodes)
            {
                if (node.ConnectionLines != null)
                {
                    node.ConnectionLines[this].updatePosition();
                }
            }
        }

        /// <summary>
        /// Hides the same two sets of lines that UpdateConnectionLines moves, but expects this
        /// node's ConnectionLines to be non-null.
        /// </summary>
        public void HideConnectionLines()
        {
            foreach (GenericConnectionLine line in ConnectionLines.Values)
            {
                line.Visibility = Visibility.Hidden;
            }
            foreach (GenericNode node in ChildNodes)
            {
                if (node.ConnectionLines != null)
                {
                    node.ConnectionLines[this].Visibility = Visibility.Hidden;
                }
            }
        }

        public void ShowConnectionLines()
        {
            foreach (GenericConnectionLine line in ConnectionLines.Values)
            {
                line.Visibility = Visibility.Visible;
            }
            foreach (GenericNode node in ChildNodes)
            {
                if (node.ConnectionLines != null)
                {
                    node.ConnectionLines[this].Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The arrow runs from this node to 'to' and is stored on the target under this node as
        /// key, so a second line between the same pair throws from Dictionary.Add. A ZIndex of -100
        /// draws it below elements left at the default 0. The sheet argument is null when this
        /// node's parent is not a DiagramSheet.
        /// </summary>
        public ArrowLine CreateConnectorLineTo(GenericNode to)
        {
            ArrowLine line = new ArrowLine(this, to,(this.Parent as DiagramSheet));
            line.Stroke = Brushes.DarkGray;
            line.StrokeThickness = 2;
            line.HeadHeight = 4;
            line.HeadWidth = 12;
            line.Visibility = Visibility.Visible;
            line.SetValue(Canvas.ZIndexProperty, -100);
            to.ConnectionLines.Add(this, line);
            return line;
        }

        /// <summary>
        /// Registered the same way as CreateConnectorLineTo, but as a thinner light-gray line with
        /// no head settings.
        /// </summary>
        public ConnectionLineForNote CreateNoteConnectorLineTo(GenericNode to)
        {
            ConnectionLineForNote line = new ConnectionLineForNote(this,to);
            line.Stroke = Brushes.LightGray;
            line.StrokeThickness = 1.5;
            line.Visibility = Visibility.Visible;
            line.SetValue(Canvas.ZIndexProperty, -100);
            to.ConnectionLines.Add(this, line);
            return line;
        }

        /// <summary>
        /// The cursor is saved only outside resize mode, so the saved one stays the cursor from
        /// before the resize, which endResize restores.
        /// </summary>
        void BorderRect_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isInResizeMode == false)
            {
                prevCursor = this.Cursor;
                this.Cursor = Cursors.SizeNWSE;
            }
        }

        /// <summary>
        /// During a resize, leaving the rectangle applies the size from the current mouse offset,
        /// but only above MinWidth and MinHeight (both 5). Outside resize mode it restores the
        /// cursor saved on enter.
        /// </summary>
        void BorderRect_MouseLeave(object sender, MouseEventArgs e)
        {
            if (isInResizeMode == true)
            {
                double newWidth = tmpWidth + Mouse.GetPosition(
                this).X - mouseDownX;
                double newHeight = tmpHeight + Mouse.GetPosition(
                    this).Y - mouseDownY;
                if (newWidth > this.MinWidth)
                {
                    this.Width = newWidth;
                }
                if (newHeight > this.MinHeight)
                {
                    this.Height = newHeight;
                }
            }
            else
            {
                this.Cursor = prevCursor;
            }
        }

        /// <summary>
        /// Called on every mouse move over the node; it has no effect unless a resize is active.
        /// </summary>
        void GenericNode_MouseMove(object sender, MouseEventArgs e)
        {
            DoResize();
        }

        void BorderRect_MouseUp(object sender, MouseButtonEventArgs e)
        {
            endResize();
        }

        void BorderRect_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsSizeable)
                beginResize();
        }

        /// <summary>
        /// Capturing the mouse on the border rectangle keeps its MouseUp arriving after the pointer
        /// leaves it, so endResize still runs.
        /// </summary>
        private void beginResize()
        {
            if (isInResizeMode == false)
            {
                BorderRect.CaptureMouse();
                isInResizeMode = true;
                mouseDownX = Mouse.GetPosition(this).X;
                mouseDownY = Mouse.GetPosition(this).Y;
                tmpWidth = this.Width;
                tmpHeight = this.Height;
            }
        }

        /// <summary>
        /// The new size is the captured size plus the mouse movement since the press, clamped at
        /// zero. An axis is updated only while the mouse is right of or below the control's origin.
        /// Example: captured width 100, pressed at X 95, mouse now at X 120 gives 100 + 120 - 95 =
        /// 125.
        /// </summary>
        public void DoResize()
        {
            if (isInResizeMode == true)
            {
                double newWidth,newHeight;
                newWidth= Mouse.GetPosition(this).X;
                newHeight=Mouse.GetPosition(this).Y;

                /// if we have positive width
                if(newWidth>0.0f)
                    this.Width = tmpWidth + newWidth - mouseDownX > 0 ? tmpWidth + newWidth - mouseDownX : 0;
                if(newHeight>0.0f)
                    this.Height = tmpHeight + newHeight - mouseDownY > 0 ? tmpHeight + newHeight - mouseDownY : 0;
            }
        }

        /// <summary>
        /// Releases capture, restores the saved cursor and repositions the lines so they follow the
        /// new edges.
        /// </summary>
        private void endResize()
        {
            if (isInResizeMode == true)
            {
                BorderRect.ReleaseMouseCapture();
                this.Cursor = prevCursor;
                isInResizeMode = false;
                UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Returns the field to its unfocusable, borderless look, so the next single click acts on
        /// the node again.
        /// </summary>
        void NodeTextField_LostFocus(object sender, RoutedEventArgs e)
        {
            NodeTextField.Focusable = false;
            NodeTextField.Background = Brushes.Transparent;
            NodeTextField.BorderThickness = new Thickness(0);
            NodeTextField.BorderBrush = Brushes.Transparent;
        }

        /// <summary>
        /// Shows a white box with a black border while the text is being edited.
        /// </summary>
        void NodeTextField_GotFocus(object sender, RoutedEventArgs e)
        {
            NodeTextField.Background = Brushes.White;
            NodeTextField.BorderThickness = new Thickness(1);
            NodeTextField.BorderBrush = Brushes.Black;
        }

        void NewdecissionNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                isDragging = true;
            if (ChildControlBeginDrag != null)
            {
                ChildControlBeginDrag(this, NODE_TYPE.DECISSION_NODE);
            }
        }
        
        /// <summary>
        /// Clears the flag set by the handle presses; nothing in this class calls it.
        /// </summary>
        public void EndDrag()
        {
            isDragging = false;
        }
        void NewActionNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                isDragging = true;
            if (ChildControlBeginDrag != null)
            {
                ChildControlBeginDrag(this,NODE_TYPE.ACTION_NODE);
            }
        }

        public event BeginDragDelegate ChildControlBeginDrag;
        public event EndDragDelegate ChildControlEndDrag;

        public event MouseButtonEventHandler ShapeMouseDown;

        public event MouseButtonEventHandler ShapeMouseUp;

        private Shape shape;
        /// <summary>
        /// Assigning a shape subscribes to its mouse events, which are forwarded as ShapeMouseDown
        /// and ShapeMouseUp with the shape as sender.
        /// </summary>
        public Shape Shape { 
            get
            {
                return shape;
            }
            set
            {
                shape = value;
                shape.MouseDown += new MouseButtonEventHandler(shape_MouseDown);
                shape.MouseUp += shape_MouseUp;

            } }


        void shape_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ShapeMouseUp != null)
            {
                ShapeMouseUp(sender, e);
            }
        }
        void shape_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ShapeMouseDown != null)
            {
                ShapeMouseDown(sender, e);
            }
        }


        /// <summary>
        /// Edges are in the parent canvas's coordinates: Canvas.Left plus the shape grid's margin.
        /// Example: Canvas.Left 50, margins of 10 left and 10 right, and Width 100 give Left 60,
        /// Right 140, ShapeGridWidth 80 and MiddleX 100.
        /// </summary>
        public double Left
        {
            get
            {
                return (double)this.GetValue(Canvas.LeftProperty) + ShapeGrid.Margin.Left;
            }
        }

        public double Right
        {
            get
            {
                return Left + Width - ShapeGrid.Margin.Right - ShapeGrid.Margin.Left;
            }
        }

        public double Top
        {
            get
            {
                return (double)this.GetValue(Canvas.TopProperty) + ShapeGrid.Margin.Top;
            }
        }

        /// <summary>
        /// Computed like Right, along the vertical axis.
        /// </summary>
        public double Bottom
        {
            get
            {
                return Top + Height - ShapeGrid.Margin.Bottom - ShapeGrid.Margin.Top;
            }
        }

        /// <summary>
        /// Width of the shape in the center
        /// </summary>
        public double ShapeGridWidth
        {
            get
            {
                return Right - Left;
            }
        }
        /// <summary>
        /// Height of the shape in the center
        /// </summary>
        public double ShapeGridHeight
        {
            get
            {
                return Bottom - Top;
            }
        }

        /// <summary>
        /// Centre of the shape area, used by GetCrossingPoint and as the point connection lines aim
        /// at.
        /// </summary>
        public double MiddleX
        {
            get
            {
                return ShapeGridWidth/2+Left;
            }
        }

        public double MiddleY
        {
            get
            {
                return ShapeGridHeight / 2 + Top;
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
