/*
 * Turns mouse and keyboard input on a WPF canvas into edits of a diagram of nodes joined by
 * connection lines, and saves, reloads and exports that diagram. Mouse handlers on the sheet and
 * on each node drive a few shared flags (moving, rectangle select, multiple select, connect-to)
 * and one selectedNodes list, which the align, distribute and delete operations then act on. New
 * nodes are dragged out of an existing node and linked to it through ConnectNodes or ConnectNote,
 * which keep each node's ChildNodes, ParentNodes and ConnectionLines in step with the lines placed
 * on the canvas. Saving writes nodes first and then lines as hand-built XML keyed by generated
 * IDs. Loading reads them back with string searches and regexes in the same order, so each line
 * can look up nodes that are already rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Shapes;
using DiagramCreator.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiagramCreator.Arrows;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace DiagramCreator.Diagram
{
    /// <summary>
    /// Represents the canvas where diagram and its' graphical parts are placed.
    /// </summary>
    public class DiagramSheet : Canvas,IDisposable
    {

        /// <summary>
        /// Gets or sets a value indicating whether to autosize the sheet to the area taken by its' controls.
        /// </summary>
        /// <value>Indicates whether to autosize the sheet or not.</value>
        public bool AutoSizing { get; set; }

        private bool showGridLines=false;
        /// <summary>
        /// placeholder for True/False value indicating whether the grid lines are to be shown or not.
        /// </summary>
        public bool ShowGridLines
        {
            get
            {
                return showGridLines;
            }
            set
            {
                showGridLines = value;
            }
        }


        #region privates
        /// <summary>
        /// Set by every editing path (connecting, moving, dragging out, deleting) and cleared only
        /// by a confirmed save. LoadFromFile reads it to decide whether to offer saving first.
        /// </summary>
        private bool NeedsSave { get; set; }
        /// <summary>
        /// The current selection, shared by the align, distribute and delete operations. selectNode
        /// and deselectNode keep it free of duplicates and in step with each node's Selected flag.
        /// </summary>
        List<GenericNode> selectedNodes = new List<GenericNode>();
        /// <summary>
        /// Holds the cursors to restore. Connect mode (Shift) and moving both push before they
        /// change the cursor and pop when they end, so each push must meet exactly one pop.
        /// </summary>
        Stack<System.Windows.Input.Cursor> cursorStack = new Stack<System.Windows.Input.Cursor>();
        /// <summary>
        /// Smallest gap DistributeVertically uses when it packs nodes, and the per-gap allowance in
        /// its threshold.
        /// </summary>
        private const double MIN_VERTICAL_DISTANCE = 15;
        /// <summary>
        /// Horizontal counterpart of MIN_VERTICAL_DISTANCE, used by DistributeHorizontally.
        /// </summary>
        private const double MIN_HORIZONTAL_DISTANCE = 5;
        /// <summary>
        /// Moves every node to the smallest left coordinate among them and redraws each node's
        /// lines. Example: lefts 30, 80 and 55 all become 30.
        /// </summary>
        private void AlignLeft(List<GenericNode> nodes)
        {
            double minLeft = 10000;
            //Znajdz node o najmniejszej wartosci lewej wspolrzednej
            foreach (GenericNode node in nodes)
            {
                if (minLeft > (double)node.GetValue(Canvas.LeftProperty))
                {
                    minLeft = (double)node.GetValue(Canvas.LeftProperty);
                }
            }
            foreach (GenericNode node in nodes)
            {
                node.SetValue(Canvas.LeftProperty, minLeft);
                node.UpdateConnectionLines();
            }

        }


        /// <summary>
        /// Lines up right edges on the rightmost one, using the Width property. Example: lefts 10
        /// and 50 with widths 100 and 40 give right edges 110 and 90. The maximum, 110, sets the
        /// lefts to 10 and 70.
        /// </summary>
        private void AlignRight(List<GenericNode> nodes)
        {
            double maxRight = 0;
            foreach (GenericNode node in nodes)
            {
                if (maxRight <= (double)node.GetValue(Canvas.LeftProperty) + (double)node.GetValue(WidthProperty))
                {
                    maxRight = (double)node.GetValue(Canvas.LeftProperty) + (double)node.GetValue(WidthProperty);
                }
            }
            foreach (GenericNode node in nodes)
            {
                node.SetValue(Canvas.LeftProperty, maxRight - (double)node.GetValue(WidthProperty));
                node.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Same as AlignLeft but on the top coordinate: tops 40 and 90 both become 40.
        /// </summary>
        public void AlignTop(List<GenericNode> nodes)
        {
            double minTop = 10000;
            foreach (GenericNode node in nodes)
            {
                if (minTop > (double)node.GetValue(Canvas.TopProperty))
                {
                    minTop = (double)node.GetValue(Canvas.TopProperty);
                }
            }

            foreach (GenericNode node in nodes)
            {
                node.SetValue(Canvas.TopProperty, minTop);
                node.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Lines up bottom edges on the lowest one, using the rendered ActualHeight. Example: tops
        /// 10 and 50 with heights 100 and 40 give bottoms 110 and 90. The maximum, 110, sets the
        /// tops to 10 and 70.
        /// </summary>
        public void AlignBottom(List<GenericNode> nodes)
        {
            double maxBottom = 0;

            foreach (GenericNode node in nodes)
            {
                    if(maxBottom<(double)node.GetValue(Canvas.TopProperty)+node.ActualHeight)
                    {
                        maxBottom = (double)node.GetValue(Canvas.TopProperty) + node.ActualHeight;
                    }
                }
            foreach (GenericNode node in nodes)
            {
                node.SetValue(Canvas.TopProperty, maxBottom - node.ActualHeight);
                node.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Centers the nodes in a column that starts at the smallest left and is as wide as the
        /// widest node. It does not center them on their current centers. Example: lefts 20 and 40
        /// with widths 100 and 60 give minLeft 20 and maxWidth 100, so the lefts become 20 and
        /// 20+(100-60)/2 = 40.
        /// </summary>
        private void AlignCenterVertiacally(List<GenericNode> nodes)
        {
            double minLeft = 10000;
            double maxWidth = 0;
            foreach (GenericNode n in nodes)
            {
                if (minLeft > (double)n.GetValue(Canvas.LeftProperty))
                {
                    minLeft = (double)n.GetValue(Canvas.LeftProperty);
                }
                if (maxWidth < n.Width)
                {
                    maxWidth = n.Width;
                }
            }
            foreach (GenericNode n in nodes)
            {
                n.SetValue(Canvas.LeftProperty, minLeft + (maxWidth - n.Width) / 2);
                n.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Centers the nodes in a row that starts at the smallest top and is as tall as the tallest
        /// rendered node. Example: tops 10 and 30 with heights 80 and 40 give tops 10 and
        /// 10+(80-40)/2 = 30.
        /// </summary>
        private void AlignCenterHorizontally(List<GenericNode> nodes)
        {
            double minTop = 10000;
            double maxHeight = 0;
            foreach (GenericNode n in nodes)
            {
                if (minTop > (double)n.GetValue(Canvas.TopProperty))
                {
                    minTop = (double)n.GetValue(Canvas.TopProperty);
                }
                if (maxHeight < n.ActualHeight)
                {
                    maxHeight = n.ActualHeight;
                }
            }
            foreach (GenericNode n in nodes)
            {
                n.SetValue(Canvas.TopProperty, minTop + (maxHeight -
                n.ActualHeight) / 2);
                n.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Spreads the nodes from top to bottom with equal gaps and keeps the first node's top. It
        /// compares the declared Height against the span, but spaces the nodes by ActualHeight.
        /// </summary>
        private void DistributeVertically(List<GenericNode> nodes)
        {
            if (nodes == null)
            {
                return;
            }
            if (nodes.Count == 0)
            {
                return;
            }
            double verticalSpace;
            double currentY;
            // The threshold is the total height plus MIN_VERTICAL_DISTANCE for each gap. Heights
            // 60, 60, 60 give 3*(60+15) = 225, then -15 after the subtraction below = 210.
            double nodesSummaryHeight = 0;
            foreach (GenericNode n in nodes)
            {
                nodesSummaryHeight += (double)n.GetValue(HeightProperty) + MIN_VERTICAL_DISTANCE;
            }
            nodesSummaryHeight -= MIN_VERTICAL_DISTANCE;
            double currentSize = 0;
            // The comparer casts the difference of tops to int, so nodes whose tops differ by less
            // than 1 compare as equal and keep no defined order.
            nodes.Sort((GenericNode node1, GenericNode node2) => (int)((double)node1.GetValue(Canvas.TopProperty) - (double)node2.GetValue(Canvas.TopProperty)));
            // The list has just been sorted in place. For the public overload that list is
            // selectedNodes itself, so the selection's order changes.
            GenericNode firstNode = nodes[0];
            currentY = (double)firstNode.GetValue(Canvas.TopProperty);
            GenericNode lastNode = nodes.Last();
            currentSize = (double)lastNode.GetValue(Canvas.TopProperty) - (double)firstNode.GetValue(Canvas.TopProperty) + lastNode.ActualHeight;

            // Example: tops 0, 100, 300 with height 60 give a span of 300-0+60 = 360. That is more
            // than 210, so the space is (360-180)/2 = 90 and the new tops are 0, 150, 300.
            if (currentSize > nodesSummaryHeight)
            {
                verticalSpace = (currentSize - nodes.Sum(n => n.ActualHeight)) /
                    (nodes.Count > 1 ? (nodes.Count - 1) : 1);
            }
            else
            {
                // When the nodes already sit tighter than the threshold, they are packed 15 apart.
                verticalSpace = MIN_VERTICAL_DISTANCE;
            }
            // With one node the divisor is 1 and currentY starts at that node's own top, so a
            // single node does not move.
            foreach (GenericNode n in nodes)
            {
                n.SetValue(Canvas.TopProperty, currentY);
                currentY += n.ActualHeight + verticalSpace;
                n.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Horizontal counterpart of DistributeVertically, built on lefts, the Width property and
        /// ActualWidth, with the same early returns for null or empty lists.
        /// </summary>
        private void DistributeHorizontally(List<GenericNode> nodes)
        {
            if (nodes == null)
            {
                return;
            }
            if (nodes.Count == 0)
            {
                return;
            }
            double horizontalSpace;
            double currentX;
            // Example: widths 100, 100, 100 give 3*(100+5) - 5 = 310. Lefts 0, 150, 400 give a
            // span of 500. Since 500 > 310, the space is (500-300)/2 = 100 and the new lefts are
            // 0, 200, 400.
            double nodesSummaryWidth = 0;
            foreach (GenericNode n in nodes)
            {
                nodesSummaryWidth += (double)n.GetValue(WidthProperty) + MIN_HORIZONTAL_DISTANCE;
            }
            nodesSummaryWidth -= MIN_HORIZONTAL_DISTANCE;
            double currentSize = 0;
            // As in the vertical version, the comparer truncates the difference to int, so lefts
            // less than 1 apart compare as equal.
            nodes.Sort((GenericNode node1, GenericNode node2) => (int)((double)node1.GetValue(Canvas.LeftProperty) - (double)node2.GetValue(Canvas.LeftProperty)));
            GenericNode firstNode = nodes[0];
            currentX = (double)firstNode.GetValue(Canvas.LeftProperty);
            GenericNode lastNode = nodes.Last();
            currentSize = (double)lastNode.GetValue(Canvas.LeftProperty) -
                            (double)firstNode.GetValue(Canvas.LeftProperty) + lastNode.ActualWidth;

            if (currentSize > nodesSummaryWidth)
            {
                horizontalSpace = (currentSize - nodes.Sum(node => node.ActualWidth)) /
                    (nodes.Count > 1 ? (nodes.Count - 1) : 1);
            }
            else
            {
                horizontalSpace = MIN_HORIZONTAL_DISTANCE;
            }
            // Each left is the previous left plus that node's rendered width plus the chosen gap.
            foreach (GenericNode n in nodes)
            {
                n.SetValue(Canvas.LeftProperty, currentX);
                currentX += n.ActualWidth + horizontalSpace;
                n.UpdateConnectionLines();
            }
        }

        /// <summary>
        /// Writes the canvas's own Height and Width. NaN values remove an explicit size, so layout
        /// sizes the canvas again.
        /// </summary>
        private void SetSheetSize(Size s)
        {
            this.SetValue(Canvas.HeightProperty, s.Height);
            this.SetValue(Canvas.WidthProperty, s.Width);
        }

        /// <summary>
        /// Starts from the parent ScrollViewer's visible size and grows it to the farthest right
        /// and bottom child edge. Example: with an 800x600 viewer and a node at left 750 with width
        /// 100, the result is 850x600. The sheet must sit directly inside a ScrollViewer, or the
        /// cast throws.
        /// </summary>
        private Size MeasureActualChildControlsAreaSize()
        {
            double maxWidth = ((ScrollViewer)Parent).ActualWidth;
            double maxHeight = ((ScrollViewer)Parent).ActualHeight;
            double currentEdge = 0;
            bool hasUpdated = false;

            // A child with no explicit Width or Height yields a NaN edge. Comparisons with NaN are
            // false, so such children never enlarge the area.
            foreach (FrameworkElement child in this.Children)
            {
                currentEdge = child.Width + (double)child.GetValue(Canvas.LeftProperty);
                if (maxWidth < currentEdge)
                {
                    maxWidth = currentEdge;
                    hasUpdated = true;
                }
                currentEdge = child.Height + (double)child.GetValue(Canvas.TopProperty);
                if (maxHeight < currentEdge)
                {
                    maxHeight = currentEdge;
                    hasUpdated = true;
                }
            }
            // When no child reaches past the visible area, NaN is returned for both sides, so
            // SetSheetSize drops the fixed size.
            if (!hasUpdated)
            {
                maxWidth = double.NaN;
                maxHeight = double.NaN;
            }
            return new Size(maxWidth, maxHeight);
        }

        /// <summary>
        /// Called after a move ends or a file is opened when AutoSizing is on, so the sheet covers
        /// nodes past its edge.
        /// </summary>
        public void AdjustSizeToChildrenControls()
        {
            SetSheetSize(MeasureActualChildControlsAreaSize());
        }

        public void AlignSelectedNodesToLeft()
        {
            AlignLeft(selectedNodes);
        }

        public void AlignSelectedNodesToRight()
        {
            AlignRight(selectedNodes);
        }

        public void AlignSelectedNodesToTop()
        {
            AlignTop(selectedNodes);
        }

        public void AlignSelectedNodesToBottom()
        {
            AlignBottom(selectedNodes);
        }

        public void CenterSelectedNodesVertically()
        {
            AlignCenterVertiacally(selectedNodes);
        }

        public void CenterSelectedNodesHorizontally()
        {
            AlignCenterHorizontally(selectedNodes);
        }

        /// <summary>
        /// This and DistributeHorizontally act on the selection, which they also re-sort by
        /// position.
        /// </summary>
        public void DistributeVertically()
        {
            DistributeVertically(selectedNodes);
        }

        public void DistributeHorizontally()
        {
            DistributeHorizontally(selectedNodes);
        }

        public void ConnectToNode()
        {

        }

        public void DisconnectFromNode()
        {

        }

        public void RemoveSelectedNodes()
        {

        }

        public void IncreaseSpace()
        {

        }

        public void DecreaseSpace()
        {

        }

        /// <summary>
        /// placeholder for Event raised when diagram title is changed
        /// </summary>
        public event EventHandler<Utils.Events.ObjectEventArgs<string>> DiagramTitleChanged;
        private string mTitle = null;

        /// <summary>
        /// Gets or sets diagram title and notifies listeners by raising Diagram changed event.
        /// </summary>
        public string Title
        {
            get
            {
                return mTitle;
            }
            // Private setter: the title changes only through saving or opening, and every change
            // raises DiagramTitleChanged with the new value.
            private set
            {
                mTitle = value;
                if (DiagramTitleChanged != null)
                {
                    DiagramTitleChanged(this, new Utils.Events.ObjectEventArgs<string>() { Argument = value });
                }
            }
        }

        /// <summary>
        /// Parent is not set while the constructor runs, so the focus target is found on the first
        /// layout pass after the sheet is placed.
        /// </summary>
        private void DiagramSheet_LayoutUpdated(object sender, EventArgs e)
        {
            if (focusLostElement == null)
            {
                createFocusElement();
            }
        }
        /// <summary>
        /// Element that gets keyboard focus when the empty sheet is pressed, which takes focus away
        /// from node text fields. Each dragged-out node also gets it through FocusLostElement.
        /// </summary>
        UIElement focusLostElement = null;

        /// <summary>
        /// Takes the ScrollViewer's own parent, so the sheet must be the direct content of a
        /// ScrollViewer.
        /// </summary>
        private void createFocusElement()
        {
            focusLostElement = (UIElement)((ScrollViewer)Parent).Parent;
        }
        /// <summary>
        /// Tags are built with nameof from the type names, so they match the GetType().Name that
        /// the save code writes as element names.
        /// </summary>
        private const string ARROW_XML_BEGIN = "<" + nameof(ArrowLine) + ">";
        private const string ARROW_XML_END = "</" + nameof(ArrowLine) + ">";
        private const string NOTELINE_XML_BEGIN = "<" + nameof(ConnectionLineForNote) + ">";
        private const string NOTELINE_XML_END = "</" + nameof(ConnectionLineForNote) + ">";

        private const string ACTION_NODE_XML_BEGIN = "<" + nameof(ActionNode) + ">";
        private const string ACTION_NODE_XML_END = "</" + nameof(ActionNode) + ">";
        private const string DEC_NODE_XML_BEGIN = "<" + nameof(DecissionNode) + ">";
        private const string DEC_NODE_XML_END = "</" + nameof(DecissionNode) + ">";
        private const string NOTE_NODE_XML_BEGIN = "<" + nameof(NoteNode) + ">";
        private const string NOTE_NODE_XML_END = "</" + nameof(NoteNode) + ">";
        private const string START_NODE_XML_BEGIN = "<" + nameof(StartNode) + ">";
        private const string START_NODE_XML_END = "</" + nameof(StartNode) + ">";
        private const string STOP_NODE_XML_BEGIN = "<" + nameof(StopNode) + ">";
        private const string STOP_NODE_XML_END = "</" + nameof(StopNode) + ">";
        /// <summary>
        /// Filled while loading, mapping each saved ID to its rebuilt node so that lines can find
        /// their ends. Cleared at the start of each load. A repeated ID in one file makes Add
        /// throw, and LoadFromFile reports that error.
        /// </summary>
        private Dictionary<int, GenericNode> NodeIDs = new Dictionary<int, GenericNode>();
        /// <summary>
        /// Holds each loaded node's saved position until PutNodeIntoCurrentDiagram places the node
        /// on the canvas.
        /// </summary>
        private Dictionary<GenericNode, Point> NodePositions = new Dictionary<GenericNode, Point>();
        /// <summary>
        /// Wires the sheet's mouse handlers and places one start node at 50,80, so a new sheet
        /// already has a node to drag from. Work that needs the parent is deferred to
        /// LayoutUpdated, and AutoSizing starts on.
        /// </summary>
        public DiagramSheet()
            : base()
        {
            this.MouseMove += new MouseEventHandler(DiagramSheet_MouseMove);
            this.MouseDown += new MouseButtonEventHandler(DiagramSheet_MouseDown);
            this.MouseUp += new MouseButtonEventHandler(DiagramSheet_MouseUp);
            // A background makes the empty area hit-testable, so presses there reach the sheet.
            this.Background = Brushes.White;
            createFirstElement();
            this.LayoutUpdated += new EventHandler(DiagramSheet_LayoutUpdated);
            AutoSizing=true;


        }

        private void b_KeyUp(object sender, KeyEventArgs e)
        {
            KeyUpHandler(e);
        }

        private void b_KeyDown(object sender, KeyEventArgs e)
        {
            KeyDownHandler(e);
        }

        /// <summary>
        /// Alt combinations arrive as Key.System with the real key in SystemKey, so that key is
        /// unwrapped first. Delete removes the selection, Shift enters connect mode, Ctrl turns on
        /// multiple select and Space centers the selection in a column.
        /// </summary>
        public void KeyDownHandler(KeyEventArgs args)
        {
            Key key;
            if (args.Key == Key.System)
            {
                key = args.SystemKey;
            }
            else key = args.Key;
            if (key == Key.Delete)
            {
                DeleteSelectedNodes();
            }
            if (key == Key.LeftShift || key == Key.RightShift)
            {
                // A held key repeats KeyDown. The flag makes the cursor push happen once per
                // press, so KeyUp's single pop matches it.
                if (!ConnectToState)
                {
                    ConnectToState = true;
                    cursorStack.Push(this.Cursor);
                    this.Cursor = System.Windows.Input.Cursors.Cross;

                }
            }
            if (key == Key.RightCtrl || key == Key.LeftCtrl)
            {
                MultipleSelectMode = true;
            }
            if (key == Key.Space)
            {
                AlignCenterVertiacally(selectedNodes);
            }
        }

        /// <summary>
        /// Undoes the held-key modes that KeyDownHandler set. The flag check keeps a Shift release
        /// with no matching press from popping the cursor stack.
        /// </summary>
        public void KeyUpHandler(KeyEventArgs args)
        {
            Key key;
            if (args.Key == Key.System)
            {
                key = args.SystemKey;
            }
            else key = args.Key;
            if (key == Key.LeftShift || key == Key.RightShift)
            {
                if (ConnectToState)
                {
                    ConnectToState = false;
                    this.Cursor = cursorStack.Pop();
                }
            }
            if (key == Key.RightCtrl || key == Key.LeftCtrl)
            {
                MultipleSelectMode = false;
            }
        }

        /// <summary>
        /// Runs only when no node handled the press, because n_MouseDown marks its event handled.
        /// Without Ctrl the selection is dropped and keyboard focus moves off any node text field.
        /// A rectangle selection then starts at the pointer.
        /// </summary>
        private void DiagramSheet_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!MultipleSelectMode)
            {
                DeselectAllNodes();
                Keyboard.Focus(focusLostElement);
            }
            if (!RectangleSelectMode)
            {
                BeginRectangleSelect(e.GetPosition(this).X, e.GetPosition(this).Y);
            }
        }

        public void DeselectAllNodes()
        {
            deselectNodes(selectedNodes);
        }

        private void DiagramSheet_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (RectangleSelectMode)
            {
                EndRectangleSelect(e.GetPosition(this).X, e.GetPosition(this).Y);
            }
            // A release anywhere on the sheet drops a node being dragged out of a handle and
            // ends a move of the selected nodes.
            endDragChildNode();
            endMoveNodes();
        }

        /// <summary>
        /// Releases the capture taken in BeginRectangleSelect and removes the rubber band. It then
        /// selects each node whose center lies inside the band, and keeps the earlier selection
        /// only while Ctrl is held.
        /// </summary>
        private void EndRectangleSelect(double x, double y)
        {
            this.ReleaseMouseCapture();
            RectangleSelectMode = false;
            this.Children.Remove(rectSelect);

            #region code

            double nodeMidYPos;// determines node's vertical mid position 
            double nodeMidXPos;//determines node's horizontal mid position
            GenericNode node;
            double top = (double)rectSelect.GetValue(Canvas.TopProperty);
            double bottom = top + rectSelect.Height;
            double left = (double)rectSelect.GetValue(Canvas.LeftProperty);
            double right = left + rectSelect.Width;
            if (!MultipleSelectMode)
            {
                foreach (GenericNode n in selectedNodes)
                {
                    n.Selected = false;
                }
                selectedNodes.Clear();
            }
            // Lines and the rubber band are also children, so only GenericNode instances are
            // tested.
            foreach (object child in this.Children)
            {
                if (child is GenericNode)
                {
                    node = (GenericNode)child;
                    // Example: a node at left 100, top 100 with size 100x60 has its center at
                    // (150,130), which lies inside a band from (90,90) to (170,140). If the button
                    // goes up with no mouse move in between, the band never gets a Width or
                    // Height. Those read as NaN, every comparison fails and nothing is selected.
                    nodeMidYPos = (double)node.GetValue(Canvas.TopProperty) + node.Height / 2;
                    nodeMidXPos = (double)node.GetValue(Canvas.LeftProperty) + node.Width / 2;
                    if (nodeMidXPos >= left && nodeMidXPos <= right && nodeMidYPos >= top && nodeMidYPos <= bottom)
                    {
                        node.Selected = true;
                        if (!selectedNodes.Contains(node))
                        {
                            selectedNodes.Add(node);
                        }
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// Rubber-band rectangle shown while selecting. A new one is created on each press of the
        /// empty sheet.
        /// </summary>
        private System.Windows.Shapes.Shape rectSelect = null;
        /// <summary>
        /// True from a press on a node's shape until the next release; during that time MouseMove
        /// moves the whole selection.
        /// </summary>
        private bool MovingState = false;
        /// <summary>
        /// True while Shift is held. A press on another node then links it to, or unlinks it from,
        /// the single selected node.
        /// </summary>
        private bool ConnectToState = false;

        /// <summary>
        /// True from a press on the empty sheet until the release.
        /// </summary>
        private bool RectangleSelectMode = false;

        /// <summary>
        /// True while Ctrl is held. Presses then add to the selection instead of replacing it.
        /// </summary>
        private bool MultipleSelectMode = false;
        /// <summary>
        /// Anchor corner of the rubber band; it stays fixed for the whole drag.
        /// </summary>
        private double selectFromX = 0;
        private double selectFromY = 0;
        private void BeginRectangleSelect(double x, double y)
        {
            rectSelect = new Rectangle();
            rectSelect.Stroke = Brushes.LightBlue;
            rectSelect.StrokeThickness = 2;
            rectSelect.Fill = null;

            rectSelect.SetValue(Canvas.LeftProperty, x);
            rectSelect.SetValue(Canvas.TopProperty, y);
            this.Children.Add(rectSelect);

            // Capturing the mouse makes the release reach the sheet even when the pointer has left
            // it. EndRectangleSelect releases the capture.
            this.CaptureMouse();
            RectangleSelectMode = true;
            selectFromX = x;
            selectFromY = y;
        }

        GenericNode firstNode;

        /// <summary>
        /// The start node gets the same listeners as every other node. It is marked as unable to
        /// have multiple children.
        /// </summary>
        private void createFirstElement()
        {
            firstNode = new StartNode();
            firstNode.Width = 50;
            firstNode.Height = 50;
            firstNode.SetValue(Canvas.LeftProperty, 50d);
            firstNode.SetValue(Canvas.TopProperty, 80d);
            addListenersToNode(firstNode);
            firstNode.CanHaveMultipleChildren = false;
            this.Children.Add(firstNode);
        }

        /// <summary>
        /// Deltas are measured from the previous MouseMove, not from the press, so each step moves
        /// by the distance since the last event. Only one action runs per event, checked in this
        /// order: moving the selection, dragging a new node, then resizing the rubber band.
        /// </summary>
        private void DiagramSheet_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            mouseX = e.GetPosition(this).X;
            mouseY = e.GetPosition(this).Y;
            double xDelta = mouseX - oldMouseX;
            double yDelta = mouseY - oldMouseY;
            if (MovingState)
                moveSelectedNodes(xDelta, yDelta);
            else if (draggingNode != null)
            {
                if (!moveNodeByVector(draggingNode, xDelta, yDelta))
                    endDragChildNode();
            }
            else if (RectangleSelectMode)
            {
                UpdateRectangleSelect(mouseX, mouseY);
            }
            oldMouseX = mouseX;
            oldMouseY = mouseY;
        }

        /// <summary>
        /// Keeps the anchor fixed and lets the band grow in any direction. Example: anchor
        /// (200,200) and pointer (150,260) give width 50, height 60, left 150 and top 200.
        /// </summary>
        private void UpdateRectangleSelect(double x, double y)
        {
            rectSelect.Height = Math.Abs(selectFromY - y);
            rectSelect.Width = Math.Abs(selectFromX - x);
            if (selectFromY > y)
            {
                rectSelect.SetValue(Canvas.TopProperty, y);
            }
            else
            {
                rectSelect.SetValue(Canvas.TopProperty, selectFromY);
            }
            if (selectFromX > x)
            {
                rectSelect.SetValue(Canvas.LeftProperty, x);
            }
            else
            {
                rectSelect.SetValue(Canvas.LeftProperty, selectFromX);
            }
        }

        /// <summary>
        /// Node being dragged out of another node's handle. It is non-null only between
        /// beginDragChildNode and endDragChildNode.
        /// </summary>
        private GenericNode draggingNode = null;
        /// <summary>
        /// Pointer position at the previous MouseMove, kept so each move can be turned into a
        /// delta.
        /// </summary>
        private double oldMouseX;
        private double oldMouseY;
        private double mouseX;
        private double mouseY;

        /// <summary>
        /// The guard stops a second press during a move from pushing a second cursor. Resetting the
        /// old position makes the first delta count from the last known pointer position.
        /// </summary>
        private void beginMoveNodes()
        {
            //Przypisuje nowe wartości x i y
            if (!MovingState)
            {
                cursorStack.Push(this.Cursor);
                this.Cursor = Cursors.SizeAll;
                oldMouseX = mouseX;
                oldMouseY = mouseY;
                MovingState = true;
            }
        }

        /// <summary>
        /// Pops the cursor that beginMoveNodes pushed. With AutoSizing on, it then grows the sheet
        /// so nodes moved past its edge stay reachable in the ScrollViewer.
        /// </summary>
        private void endMoveNodes()
        {
            if (MovingState)
            {
                MovingState = false;
                this.Cursor = cursorStack.Pop();
                //Wyswietl node'a na powierzchni, na której Node'y się znajdują
                if (AutoSizing)
                {
                    AdjustSizeToChildrenControls();
                }
            }
        }

        /// <summary>
        /// Handles a node's ChildControlBeginDrag. It creates a node of the requested type at a
        /// fixed size, links it to the parent (a note through ConnectNote, other types with an
        /// arrow) and puts it under the pointer. The node's lines stay hidden until the drag ends,
        /// and MouseMove moves the node while draggingNode is set.
        /// </summary>
        private void beginDragChildNode(GenericNode parent, NODE_TYPE t)
        {
            NeedsSave = true;
            if (t == NODE_TYPE.ACTION_NODE)
            {
                draggingNode = new ActionNode();
                draggingNode.Width = 100;
                draggingNode.Height = 60;
                ConnectNodes(parent, draggingNode);
            }
            if (t == NODE_TYPE.DECISSION_NODE)
            {
                draggingNode = new DecissionNode();
                draggingNode.Width = 100;
                draggingNode.Height = 60;
                ConnectNodes(parent, draggingNode);
            }
            if (t == NODE_TYPE.NOTE_NODE)
            {
                draggingNode = new NoteNode();
                draggingNode.Width = 80;
                draggingNode.Height = 50;
                ConnectNote(draggingNode, parent);
            }
            if (t == NODE_TYPE.END_POINT)
            {
                draggingNode = new StopNode();
                draggingNode.Width = 50;
                draggingNode.Height = 50;
                ConnectNodes(parent, draggingNode);
            }

            draggingNode.FocusLostElement = focusLostElement;
            draggingNode.HideConnectionLines();
            SetNewlyCreatedNodePosition(mouseX, mouseY, draggingNode);
            // A release over the node ends the drag. endDragChildNode sets draggingNode to null,
            // so a second call from the sheet's MouseUp does nothing.
            draggingNode.MouseUp += new MouseButtonEventHandler(draggingNode_MouseUp);
            //Przypisanie eventów dla nowego nodea
            addListenersToNode(draggingNode);
            this.Children.Add(draggingNode);
        }
        /// <summary>
        /// Given parent and child connect them. 
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="child"></param>
        /// 
        public ArrowLine ConnectNodes(GenericNode parent, GenericNode child)
        {
            NeedsSave = true;
            if (child.ParentNodes == null)
            {
                child.ParentNodes = new List<GenericNode>();
            }
            // The parent is appended to ParentNodes on each call. Any line already recorded from
            // this parent to this child is removed before the new one is made, so the canvas shows
            // one line per pair.
            child.ParentNodes.Add(parent);
            RemoveConnection(parent, child);
            parent.ChildNodes.Add(child);
            ArrowLine link = parent.CreateConnectorLineTo(child);
            this.Children.Add(link);
            // The line is positioned only after it is on the canvas. It is returned so the loader
            // can copy notes onto it.
            link.updatePosition();
            return link;
        }

        /// <summary>
        /// Makes note a child of the node passed as child and draws a note line between them,
        /// replacing any line already recorded for that pair. Unlike ConnectNodes, it does not
        /// touch ParentNodes.
        /// </summary>
        public void ConnectNote(GenericNode note, GenericNode child)
        {
            NeedsSave = true;
            RemoveConnection(child, note);
            child.ChildNodes.Add(note);
            ConnectionLineForNote link = child.CreateNoteConnectorLineTo(note);
            this.Children.Add(link);
            link.updatePosition();
        }

        /// <summary>
        /// Looks the line up in child.ConnectionLines under the parent key. With a null end or no
        /// such entry, nothing changes except NeedsSave. Otherwise the line leaves the canvas, the
        /// child leaves parent.ChildNodes and the entry is dropped.
        /// </summary>
        public void RemoveConnection(GenericNode parent, GenericNode child)
        {
            NeedsSave = true;
            if (parent != null && child != null && child.ConnectionLines.ContainsKey(parent))
            {
                GenericConnectionLine aline = child.ConnectionLines[parent];
                if (aline != null)
                {
                    this.Children.Remove(aline);
                }
                parent.ChildNodes.Remove(child);
                child.ConnectionLines.Remove(parent);
            }
        }

        void draggingNode_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            endDragChildNode();
        }

        /// <summary>
        /// Marking the event handled keeps the sheet's MouseDown from also clearing the selection
        /// and starting a rectangle. With Ctrl held, the node is added to the selection. With Shift
        /// held and exactly one node selected, a left press links that node to this one and any
        /// other button unlinks them; with any other selection count, Shift makes the press do
        /// nothing. Otherwise the node becomes the only selection.
        /// </summary>
        private void n_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            GenericNode node = (GenericNode)sender;
            if (!node.Selected)//node is not selected
            {
                if (MultipleSelectMode)// multiple select mode is on
                {
                    selectNode(node);
                }
                else
                {
                    if (ConnectToState)//connect to state is on
                    {
                        if (selectedNodes.Count == 1)
                        {
                            if (e.LeftButton == MouseButtonState.Pressed)
                            {
                                ConnectNodes(selectedNodes[0], node);
                            }
                            else
                            {
                                RemoveConnection(selectedNodes[0], node);
                            }
                        }
                    }
                    else//connect to state is off. not selected, multiple - off
                    {
                        deselectNodes(selectedNodes);
                        selectNode(node);
                    }
                }

            }
            else//node already selected
            {
                if (!MultipleSelectMode)// single select mode
                {
                    deselectNodes(selectedNodes);
                    selectNode(node);
                }
            }
        }

        private void n_ShapeMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            endMoveNodes();
        }

        /// <summary>
        /// A press on a node's shape starts moving the whole selection. A release over the shape,
        /// or anywhere on the sheet, ends it.
        /// </summary>
        private void n_ShapeMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            beginMoveNodes();
        }

        public void SaveToFile()
        {
            SaveFileDialog myDialog = new SaveFileDialog();
            if (myDialog.ShowDialog() == true)
            {
                // The Title attribute is the file's name, and node texts are HTML-encoded.
                // The save flag and title change only when the dialog is confirmed.
                System.IO.File.WriteAllText(myDialog.FileName,
                        string.Format("<Diagram Title=\"{0}\">{1}</Diagram>", myDialog.SafeFileName, GetXmlForNodesAndConnections()));
                NeedsSave = false;
                Title = myDialog.SafeFileName;
            }

        }

        /// <summary>
        /// Nodes are written before lines, so every node already has its ID when a line refers to
        /// it.
        /// </summary>
        private string GetXmlForNodesAndConnections()
        {
            return GetXmlForAllNodes() + GetXmlForAllConnections();
        }

        /// <summary>
        /// Collects every ArrowLine and ConnectionLineForNote on the canvas, each written as one
        /// element named after its type.
        /// </summary>
        private string GetXmlForAllConnections()
        {
            string xml = string.Empty;
            var nodeConnections = from n in Children.OfType<GenericConnectionLine>()
                                  select n;
            foreach (GenericConnectionLine nodeline in nodeConnections)
            {
                xml += GetXmlFromGenericConnectionLine(nodeline);
            }
            return xml;
        }

        /// <summary>
        /// Each block holds the IDs of both ends and, for arrows, the note IDs; for example
        /// ParentID 1, ChildID 3 and NotesIDs 4,7.
        /// </summary>
        private string GetXmlFromGenericConnectionLine(GenericConnectionLine l)
        {
            string xmlstring = string.Format(
@"<{0}>
                  <ParentID>{1}</ParentID>
                  <ChildID>{2}</ChildID>
                  <NotesIDs>{3}</NotesIDs>
                  </{0}>", l.GetType().Name,
                  GetID(l.Parent), GetID(l.Child), GetCommaSeparatedNoteIDS(l));
            return xmlstring;
        }

        /// <summary>
        /// Joins the IDs of an arrow's notes with commas and drops the trailing comma: notes with
        /// IDs 4 and 7 build "4,7," and return "4,7". Note lines and arrows without notes give an
        /// empty string.
        /// </summary>
        private string GetCommaSeparatedNoteIDS(GenericConnectionLine l)
        {
            string notes = string.Empty;
            if(l is ArrowLine)
            {
                foreach(NoteNode n in (l as ArrowLine).Notes)
                {
                    notes += GetID(n) + ",";
                }
                if((l as ArrowLine).Notes.Count>0)
                {
                    notes = notes.Substring(0, notes.Length - 1);
                }
            }
            return notes;

        }

        private string GetXmlForAllNodes()
        {
            string xml = string.Empty;
            var nodes = from n in Children.OfType<GenericNode>()
                        select n;
            foreach (GenericNode node in nodes)
            {
                xml += GetXmlFromNode(node);
            }
            return xml;
        }
        /// <summary>
        /// Maps a node's hash code to its saved ID. It is not cleared between saves, so within one
        /// session a node keeps the ID it first got.
        /// </summary>
        Dictionary<int, int> ids = new Dictionary<int, int>();
        /// <summary>
        /// The text is HTML-encoded, so it contains no '&lt;'. The reader's [^&lt;]* pattern needs
        /// that to match the Txt element.
        /// </summary>
        private string GetXmlFromNode(GenericNode node)
        {
            string xmlstring = string.Format(
@"<{0}>
                <ID>{6}</ID>
                <W>{1}</W>
                <H>{2}</H>
                <Top>{3}</Top>
                <Left>{4}</Left>                
                <Txt>{5}</Txt>
              </{0}>", node.GetType().Name, node.Width,
                      node.Height, node.GetValue(Canvas.TopProperty), node.GetValue(Canvas.LeftProperty),
                      System.Net.WebUtility.HtmlEncode(node.NodeTextField.Text),
                      GetID(node));
            return xmlstring;

        }

        /// <summary>
        /// Returns the ID already given to this node, or one more than the largest ID handed out so
        /// far. With IDs 1, 2 and 5 taken, the next is 6; the first ever is 1.
        /// </summary>
        private string GetID(GenericNode node)
        {
            if (ids.ContainsKey(node.GetHashCode()))
            {
                return ids[node.GetHashCode()].ToString();
            }
            //zachlanny algorytm
            int nextFreeID = (ids.Values.Count > 0 ? ids.Values.Max() : 0) + 1;


            ids.Add(node.GetHashCode(), nextFreeID);
            return nextFreeID.ToString();
        }

        /// <summary>
        /// Offers saving only when there are connection lines and unsaved changes. The sheet and
        /// its selection are cleared only once a file is chosen, so cancelling leaves it as it was.
        /// </summary>
        public void LoadFromFile()
        {
            if (Children.OfType<GenericConnectionLine>().Count() > 0)
            {
                if (NeedsSave)
                {
                    if (MessageBox.Show(@"Zapisac aktualny diagram?", @"Pytanie", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        SaveToFile();
                    }
                }
            }

            OpenFileDialog myDialog = new OpenFileDialog();
            if (myDialog.ShowDialog() == true)
            {
                // Clearing the canvas also removes the constructor's start node, because the file
                // brings its own.
                this.Children.Clear();
                DeselectAllNodes();
                NodeIDs.Clear();
                NodePositions.Clear();
                string filename = myDialog.FileName;
                try
                {
                    string diagramsXml = System.IO.File.ReadAllText(filename);
                    // Text that does not start with <Diagram and end with </Diagram> exactly, with
                    // nothing after the closing tag, loads nothing.
                    if (IsValidXml(diagramsXml))
                    {
                        // Nodes must be parsed first. Node parsing fills NodeIDs and
                        // NodePositions, and line parsing looks up its ends in NodeIDs.
                        GenericNode[] nodes = GetNodesFromXml(diagramsXml);
                        GenericConnectionLine[] arrows = GetConnectionsFromXml(diagramsXml);
                        SetDiagramPropertiesFromXml(diagramsXml);
                        foreach (GenericNode n in nodes)
                        {
                            PutNodeIntoCurrentDiagram(n);
                        }
                        foreach (GenericConnectionLine l in arrows)
                        {
                            PutConnectionIntoCurrentDiagram(l);
                        }
                        if (AutoSizing)
                        {
                            AdjustSizeToChildrenControls();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading or parsing, such as a missing element, a bad
                    // number or an unknown ID, is shown in a message box instead of propagating.
                    ShowException(ex);
                }
            }
        }

        /// <summary>
        /// Shows the exception message as the caption and the stack trace as the body.
        /// </summary>
        private void ShowException(Exception ex)
        {
            MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void SetDiagramPropertiesFromXml(string xml)
        {
            // Reads back the Title attribute that SaveToFile writes. Setting Title raises
            // DiagramTitleChanged.
            Title = Regex.Match(xml, "<Diagram Title=\"([^\"]*)\">").Groups[1].Value;
        }

        /// <summary>
        /// The parsed line only supplies ends and notes. A new line is made through ConnectNote or
        /// ConnectNodes, which also rebuilds the node links, and the parsed notes are copied onto
        /// it. Any line that is not a note line is treated as an ArrowLine.
        /// </summary>
        private void PutConnectionIntoCurrentDiagram(GenericConnectionLine l)
        {
            if (l is ConnectionLineForNote)
            {
                ConnectNote(l.Parent, l.Child);
                return;
            }
            ArrowLine line = ConnectNodes(l.Parent, l.Child);
            line.Notes.AddRange((l as ArrowLine).Notes); //if there's anything...
            // For arrows that leave a start node, the start point is shifted by 25 in x and in y.
            if (line.Parent is StartNode)
            {
                line.X1 += 25;
                line.Y1 += 25;
            }
        }

        /// <summary>
        /// The position comes from NodePositions, which SetNodePropertiesFromXml filled. Listeners
        /// are added here, as they are for every other node.
        /// </summary>
        private void PutNodeIntoCurrentDiagram(GenericNode n)
        {
            this.Children.Add(n);
            addListenersToNode(n);
            n.SetValue(Canvas.LeftProperty, NodePositions[n].X);
            n.SetValue(Canvas.TopProperty, NodePositions[n].Y);
        }

        /// <summary>
        /// Finds each begin tag, takes the text up to the next matching end tag, and searches again
        /// from just after the begin tag. Arrows are read first, then note lines. A begin tag with
        /// no end tag stops that scan.
        /// </summary>
        private GenericConnectionLine[] GetConnectionsFromXml(string xml)
        {
            List<GenericConnectionLine> connectionLines = new List<GenericConnectionLine>();
            int sidx = 0;
            int index = xml.IndexOf(ARROW_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += ARROW_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(ARROW_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string arrowContent = xml.Substring(index, endIndex - index);
                connectionLines.Add(GetArrowLineFromXml(arrowContent));
                sidx = index;
                index = xml.IndexOf(ARROW_XML_BEGIN, sidx);
            }
            sidx = 0;
            index = xml.IndexOf(NOTELINE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += NOTELINE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(NOTELINE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string arrowContent = xml.Substring(index, endIndex - index);
                connectionLines.Add(GetNoteLineFromXml(arrowContent));
                sidx = index;
                index = xml.IndexOf(NOTELINE_XML_BEGIN, sidx);
            }
            return connectionLines.ToArray();
        }

        /// <summary>
        /// Both ends are looked up in NodeIDs, so all nodes must be parsed before any line.
        /// </summary>
        private GenericConnectionLine GetNoteLineFromXml(string ArrowContent)
        {
            GenericNode parent = GetParentOfLineFromXml(ArrowContent);
            GenericNode child = GetChildOfLineFromXml(ArrowContent);
            return new ConnectionLineForNote(parent, child);
        }

        /// <summary>
        /// An ID with no loaded node makes the dictionary lookup throw KeyNotFoundException.
        /// </summary>
        private GenericNode GetChildOfLineFromXml(string ArrowContent)
        {
            int childId = (int)GetXmlNodeNumericValueFromXml(ArrowContent, "ChildID");
            return NodeIDs[childId];
        }

        private GenericNode GetParentOfLineFromXml(string ArrowContent)
        {
            int parentId = (int)GetXmlNodeNumericValueFromXml(ArrowContent, "ParentID");
            return NodeIDs[parentId];
        }

        /// <summary>
        /// Builds the arrow with this sheet and attaches the notes listed by ID.
        /// </summary>
        private GenericConnectionLine GetArrowLineFromXml(string ArrowContent)
        {
            GenericNode parent = GetParentOfLineFromXml(ArrowContent);
            GenericNode child = GetChildOfLineFromXml(ArrowContent);
            List<NoteNode> notes = GetNotesOfLineFromXml(ArrowContent);
            ArrowLine line = new ArrowLine(parent, child, this);
            line.Notes.AddRange(notes);
            return line;
        }

        /// <summary>
        /// NotesIDs "4,7" yields the notes with IDs 4 and 7. An empty element splits into one empty
        /// string, which is skipped.
        /// </summary>
        private List<NoteNode> GetNotesOfLineFromXml(string ArrowContent)
        {
            List<NoteNode> notes = new List<NoteNode>();
            if (ArrowContent.Contains("NotesIDs"))
            {
                string[] nodesIDs = GetXmlNodeValueFromXml(ArrowContent, "NotesIDs").Split(',');
                if (nodesIDs != null)
                {
                    foreach (string idString in nodesIDs)
                    {
                        if (!string.IsNullOrEmpty(idString))
                        {
                            notes.Add(NodeIDs[int.Parse(idString)] as NoteNode);
                        }
                    }
                }
            }
            return notes;
        }

        /// <summary>
        /// Runs one scan per node type, so the result is grouped by type rather than in file order.
        /// Each scan resumes after the end tag it just used.
        /// </summary>
        private GenericNode[] GetNodesFromXml(string xml)
        {
            List<GenericNode> nodes = new List<GenericNode>();
            int sidx = 0;
            int index = xml.IndexOf(ACTION_NODE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += ACTION_NODE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(ACTION_NODE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string nodeContent = xml.Substring(index, endIndex - index);
                nodes.Add(GetActionNodeFromXml(nodeContent));
                sidx = endIndex + ACTION_NODE_XML_END.Length;
                index = xml.IndexOf(ACTION_NODE_XML_BEGIN, sidx);
            }
            sidx = 0;
            index = xml.IndexOf(DEC_NODE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += DEC_NODE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(DEC_NODE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string nodeContent = xml.Substring(index, endIndex - index);
                nodes.Add(GetDecissionNodeFromXml(nodeContent));
                sidx = endIndex + DEC_NODE_XML_END.Length;
                index = xml.IndexOf(DEC_NODE_XML_BEGIN, sidx);
            }

            sidx = 0;
            index = xml.IndexOf(NOTE_NODE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += NOTE_NODE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(NOTE_NODE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string nodeContent = xml.Substring(index, endIndex - index);
                nodes.Add(GetNoteNodeFromXml(nodeContent));
                sidx = endIndex + NOTE_NODE_XML_END.Length;
                if (endIndex == -1)
                {
                    break; // no end for current begin tag
                }
                index = xml.IndexOf(NOTE_NODE_XML_BEGIN, sidx);
            }
            sidx = 0;
            index = xml.IndexOf(START_NODE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += START_NODE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(START_NODE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string nodeContent = xml.Substring(index, endIndex - index);
                nodes.Add(GetStartNodeFromXml(nodeContent));
                sidx = endIndex + START_NODE_XML_END.Length;
                index = xml.IndexOf(START_NODE_XML_BEGIN, sidx);
            }
            sidx = 0;
            index = xml.IndexOf(STOP_NODE_XML_BEGIN, sidx);
            while (index > 0)
            {
                index += STOP_NODE_XML_BEGIN.Length;
                int endIndex = xml.IndexOf(STOP_NODE_XML_END, index);
                if (endIndex == -1) break; // no end for current begin tag
                string nodeContent = xml.Substring(index, endIndex - index);
                nodes.Add(GetStopNodeFromXml(nodeContent));
                sidx = endIndex + STOP_NODE_XML_END.Length;
                index = xml.IndexOf(STOP_NODE_XML_BEGIN, sidx);
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// This and the other per-type readers below create an empty node of one type and fill it
        /// from its element.
        /// </summary>
        private GenericNode GetStopNodeFromXml(string NodeContent)
        {
            StopNode node = new StopNode();
            SetNodePropertiesFromXml(node, NodeContent);
            return node;
        }

        private GenericNode GetStartNodeFromXml(string NodeContent)
        {
            StartNode node = new StartNode();
            SetNodePropertiesFromXml(node, NodeContent);
            return node;
        }


        private GenericNode GetNoteNodeFromXml(string NodeContent)
        {
            NoteNode node = new NoteNode();
            SetNodePropertiesFromXml(node, NodeContent);
            return node;
        }

        private GenericNode GetActionNodeFromXml(string NodeContent)
        {

            ActionNode node = new ActionNode();
            SetNodePropertiesFromXml(node, NodeContent);
            return node;
        }

        /// <summary>
        /// Registers the node under its saved ID and stores its position for later placement. The
        /// int casts cut W and H to whole numbers (W "100.6" gives 100), while Top and Left keep
        /// their fractions.
        /// </summary>
        private void SetNodePropertiesFromXml(GenericNode n, string NodeContent)
        {
            int ID = (int)GetXmlNodeNumericValueFromXml(NodeContent, "ID");
            NodeIDs.Add(ID, n);
            n.Width = (int)GetXmlNodeNumericValueFromXml(NodeContent, "W");
            n.Height = (int)GetXmlNodeNumericValueFromXml(NodeContent, "H");
            double y = GetXmlNodeNumericValueFromXml(NodeContent, "Top");
            double x = GetXmlNodeNumericValueFromXml(NodeContent, "Left");
            Point p = new Point(x, y);
            NodePositions.Add(n, p);
            n.NodeTextField.Text = System.Net.WebUtility.HtmlDecode(GetXmlNodeValueFromXml(NodeContent, "Txt"));
        }

        /// <summary>
        /// Finds the first element with this name whose value holds no '&lt;', and throws if there
        /// is none. The Substring strips the tags: for "&lt;W&gt;100&lt;/W&gt;" with a 1-letter
        /// name, it starts at 2+1 = 3 and takes 10-5-2 = 3 characters, giving "100".
        /// </summary>
        private string GetXmlNodeValueFromXml(string Xml, string XmlNode)
        {
            Regex reg = new Regex(string.Format("<{0}>[^<]*</{0}>", XmlNode));
            Match match = reg.Match(Xml);
            if (!match.Success) throw new Exception("Invalid XML file.");
            return match.Value.Trim()
                .Substring(2 + XmlNode.Length,
                    match.Value.Trim().Length - 5 - XmlNode.Length * 2);
        }

        /// <summary>
        /// double.Parse uses the current culture, as string.Format does when saving. A value that
        /// is not a number throws FormatException.
        /// </summary>
        private double GetXmlNodeNumericValueFromXml(string Xml, string XmlNode)
        {
            string value = GetXmlNodeValueFromXml(Xml, XmlNode);
            return double.Parse(value);
        }

        private GenericNode GetDecissionNodeFromXml(string NodeContent)
        {
            DecissionNode node = new DecissionNode();
            SetNodePropertiesFromXml(node, NodeContent);
            return node;
        }

        /// <summary>
        /// Only checks the outer tags; the inner content is checked as each element is read.
        /// </summary>
        private bool IsValidXml(string xml)
        {
            if (xml.StartsWith("<Diagram") && xml.EndsWith("</Diagram>")) return true;
            return false;
        }

        /// <summary>
        /// Writes the sheet, at its actual size, as a PNG image. It is drawn through a VisualBrush,
        /// so the scroll offset does not shift the picture.
        /// </summary>
        public void ExportToImageFile()
        {
            SaveFileDialog myDialog = new SaveFileDialog();
            if (myDialog.ShowDialog() == true)
            {
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    context.DrawRectangle(new VisualBrush(this), null, new Rect(0, 0, ActualWidth, ActualHeight));
                }
                // The bitmap is the sheet's rendered size cut to whole pixels. At 96 dpi, one
                // pixel stands for one device-independent unit.
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream stream = File.Create(myDialog.FileName))
                {
                    encoder.Save(stream);
                }
            }
        }

        /// <summary>
        /// Centers the new node horizontally on the pointer and puts its top 40 above it. Example:
        /// pointer (300,200) and width 100 give left 250 and top 160.
        /// </summary>
        private void SetNewlyCreatedNodePosition(double x, double y, GenericNode node)
        {
            if (node != null)
            {
                node.SetValue(Canvas.TopProperty, y - 40);
                node.SetValue(Canvas.LeftProperty, x - node.Width / 2);
            }
        }

        /// <summary>
        /// Shifts every selected node by the same delta, so their layout relative to each other is
        /// kept. The loop stops and the move ends if a node reports that it could not move.
        /// </summary>
        private void moveSelectedNodes(double x, double y)
        {
            foreach (GenericNode n in selectedNodes)
            {
                if (!moveNodeByVector(n, x, y))
                {
                    endMoveNodes();
                    break;
                }
            }
        }

        /// <summary>
        /// Adds the delta to the node's position and clamps each coordinate to at least 1, so nodes
        /// stay on the sheet. Example: left 3 moved by -10 gives -7, which is stored as 1. Lines
        /// are redrawn after each step, and true is returned.
        /// </summary>
        private bool moveNodeByVector(GenericNode n, double x, double y)
        {
            NeedsSave = true;

            double leftPos = (double)n.GetValue(Canvas.LeftProperty) + x;
            if (leftPos > 0)
            {
                n.SetValue(Canvas.LeftProperty, leftPos);
            }
            else
            {
                n.SetValue(Canvas.LeftProperty, 1.0);
            }

            double topPos = (double)n.GetValue(Canvas.TopProperty) + y;
            if (topPos > 0)
            {
                n.SetValue(Canvas.TopProperty, topPos);
            }
            else
            {
                n.SetValue(Canvas.TopProperty, 1.0);
            }

            n.UpdateConnectionLines();
            return true;
        }

        /// <summary>
        /// Each call adds the handlers again, so it runs once per node: for the constructor's start
        /// node, for each dragged-out node and for each loaded node.
        /// </summary>
        public void addListenersToNode(GenericNode n)
        {
            n.MouseDown += new MouseButtonEventHandler(n_MouseDown);
            n.ChildControlBeginDrag += new GenericNode.BeginDragDelegate(beginDragChildNode);
            n.ShapeMouseDown += new MouseButtonEventHandler(n_ShapeMouseDown);
            n.ShapeMouseUp += new MouseButtonEventHandler(n_ShapeMouseUp);
        }

        private void n_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void n_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        private void n_MouseLeave(object sender, System.Windows.Input.MouseEventArgs args)
        {
        }

        /// <summary>
        /// Finishes a drag-out. The new node becomes the only selection, its lines are shown and
        /// redrawn at its final place, and its text field gets focus with all text selected, so
        /// typing replaces it. With no drag in progress, it only leaves draggingNode null.
        /// </summary>
        private void endDragChildNode()
        {
            if (draggingNode != null)
            {
                DeselectAllNodes();
                draggingNode.EndDrag();
                draggingNode.MouseUp -= draggingNode_MouseUp;
                draggingNode.UpdateConnectionLines();
                draggingNode.ShowConnectionLines();
                draggingNode.NodeTextField.Focusable = true;
                draggingNode.NodeTextField.Focus();
                selectNode(draggingNode);
                draggingNode.NodeTextField.SelectAll();
            }
            draggingNode = null;
        }

        /// <summary>
        /// Sets the Selected flag and adds the node to the list only if it is not already there.
        /// </summary>
        public void selectNode(GenericNode n)
        {
            n.Selected = true;
            if (!selectedNodes.Contains(n))
            {
                selectedNodes.Add(n);
            }
        }

        private void deselectNode(GenericNode n)
        {
            n.Selected = false;
            if (selectedNodes.Contains(n))
            {
                selectedNodes.Remove(n);
            }
        }

        /// <summary>
        /// Clears the Selected flag on each node and then empties the given list. Callers pass
        /// selectedNodes, so this clears the selection.
        /// </summary>
        private void deselectNodes(List<GenericNode> l)
        {
            foreach (GenericNode n in l)
            {
                n.Selected = false;
            }
            l.Clear();
        }

        /// <summary>
        /// Removes the node and every line touching it. When the node is the only start node left,
        /// it stays on the canvas, but its lines and links are still removed.
        /// </summary>
        private void DeleteNode(GenericNode node)
        {
            NeedsSave = true;
            if (!(node is StartNode && Children.OfType<StartNode>().Count() == 1))
            {
                this.Children.Remove(node);
            }
            // A note made by clicking an arrow is listed in that arrow's Notes, which are saved.
            if (node is NoteNode)
            {
                foreach (ArrowLine arrow in Children.OfType<ArrowLine>())
                {
                    arrow.Notes.Remove((NoteNode)node);
                }
            }
            // Lines in the node's own ConnectionLines lead to it from its parents. They are taken
            // off the canvas and disposed.
            if (node.ConnectionLines != null)
            {
                foreach (GenericConnectionLine line in node.ConnectionLines.Values)
                {
                    this.Children.Remove(line);
                    line.Dispose();
                }
            }
            if (node.ChildNodes != null)
            {
                // A line from this node to a child is stored in that child's ConnectionLines under
                // this node's key.
                foreach (GenericNode child in node.ChildNodes)
                {
                    if (child.ConnectionLines != null)
                    {
                        this.Children.Remove(child.ConnectionLines[node]);
                        child.ConnectionLines[node].Dispose();
                    }
                }
            }
            // Drops the node from each parent's child list, so later saves and connection changes
            // no longer reach it through its parents.
            if (node.ParentNodes != null)
            {
                foreach (GenericNode parent in node.ParentNodes)
                {
                    parent.ChildNodes.Remove(node);
                }
            }
            node = null;
        }


        /// <summary>
        /// DeleteNode changes Children and the node links but not selectedNodes, so the selection
        /// is emptied once all its nodes are deleted.
        /// </summary>
        private void DeleteSelectedNodes()
        {
            foreach (GenericNode node in selectedNodes)
            {
                DeleteNode(node);
            }
            deselectNodes(selectedNodes);
        }
        #endregion
        public void Dispose()
        {
        }



    }
}
