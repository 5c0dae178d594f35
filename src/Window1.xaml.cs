/*
 * Hosts diagram sheets in tabs, each tab holding a ScrollViewer that wraps a DiagramSheet. Key
 * presses, window resizes and toolbar clicks go to the sheet in the selected tab through
 * CurrentSheet. A title change raised by a sheet rewrites the Label at the front of a tab header.
 * AddNewSheet builds each extra tab in code, and its header gets an icon that adds yet another
 * sheet when clicked.
 */
using System;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using DiagramCreator.Diagram;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Ink;
using DiagramCreator.Utils;
using System.Windows.Shell;

namespace DiagramCreator
{
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();

            Focusable = true;//FOR KEY BOARD EVENTS
            Background = Brushes.Gray;
            KeyDown += Window1_KeyDown;
            KeyUp += Window1_KeyUp;

            SizeChanged += Window1_SizeChanged;

            TabManager.Items.CurrentChanged += TabManager_Items_CurrentChanged;
            // Only the sheet named FirstSheet is wired here; sheets created later subscribe in
            // AddNewSheet.
            FirstSheet.DiagramTitleChanged += new EventHandler<Utils.Events.ObjectEventArgs<string>>(CurrentSheet_DiagramTitleChanged);
        }

        private void TabManager_Items_CurrentChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Writes the new title into the tab that the Items collection view reports as current,
        /// whichever sheet raised the event.
        /// </summary>
        private void CurrentSheet_DiagramTitleChanged(object sender, Utils.Events.ObjectEventArgs<string> e)
        {
            if (CurrentTabItem != null)
            {
                //the first children is label
                var header = CurrentTabItem.Header as StackPanel;

                // Expects the header to be a StackPanel holding at least one Label, as AddNewSheet
                // builds it; First throws when no Label is present.
                Label label = header.Children.OfType<Label>().First();
                label.Content = e.Argument;
            }
        }

        private TabItem CurrentTabItem
        {
            get { return TabManager.Items.CurrentItem as TabItem; }
        }

        /// <summary>
        /// Only the sheet in the selected tab is refit, and only when its AutoSizing flag is set.
        /// </summary>
        private void Window1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //update sizing of the diagrams

            if (CurrentSheet != null && CurrentSheet.AutoSizing)
                CurrentSheet.AdjustSizeToChildrenControls();
        }

        /// <summary>
        /// Reads a resource addressed by a pack URI and decodes it into a BitmapImage, which
        /// AddNewSheet uses for the tab header icon.
        /// </summary>
        private BitmapSource GetBitmapImage(string path)
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri(path));

            BitmapImage img = new BitmapImage();
            // Properties set between BeginInit and EndInit are applied together at EndInit, so
            // StreamSource has to be assigned inside that pair.
            img.BeginInit();
            img.StreamSource = info.Stream;
            img.EndInit();

            return img;

        }

        private void Window1_KeyUp(object sender, KeyEventArgs e)
        {
            CurrentSheet.KeyUpHandler(e);
        }
        private void Window1_KeyDown(object sender, KeyEventArgs e)
        {
            CurrentSheet.KeyDownHandler(e);
        }

        /// <summary>
        /// Assumes the selected tab's content is a ScrollViewer wrapping a DiagramSheet, the layout
        /// AddNewSheet creates; any other content makes the cast throw.
        /// </summary>
        public DiagramSheet CurrentSheet
        {
            get { return (DiagramSheet)((ScrollViewer)TabManager.SelectedContent).Content; }
        }

        #region UI Click Handlers

        private void BtnSave_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.SaveToFile();
            // Marking the routed event handled stops it from bubbling to ancestor elements; each
            // toolbar handler below does the same after its single call.
            e.Handled = true;
        }
        private void BtnOpen_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.LoadFromFile();

            e.Handled = true;
        }
        private void BtnToLeft_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.AlignSelectedNodesToLeft();

            e.Handled = true;
        }
        private void BtnToRight_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.AlignSelectedNodesToRight();

            e.Handled = true;
        }


        private void BtnDistributeVertical_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.DistributeVertically();//distributing


            e.Handled = true;
        }
        private void BtnDistributeHorizontal_MouseDown(object sender, RoutedEventArgs e)
        {
            CurrentSheet.DistributeHorizontally();//distributing


            e.Handled = true;
        }

        private void BtnCenterVertical_Click(object sender, RoutedEventArgs e)
        {
            CurrentSheet.CenterSelectedNodesVertically();
            e.Handled = true;
        }

        private void BtnCenterHorizontal_Click(object sender, RoutedEventArgs e)
        {
            CurrentSheet.CenterSelectedNodesHorizontally();
            e.Handled = true;
        }

        private void BtnToTop_Click(object sender, RoutedEventArgs e)
        {
            CurrentSheet.AlignSelectedNodesToTop();
            e.Handled = true;
        }

        private void BtnToBottom_Click(object sender, RoutedEventArgs e)
        {
            CurrentSheet.AlignSelectedNodesToBottom();
            e.Handled = true;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            CurrentSheet.ExportToImageFile();
            e.Handled = true;
        }

        /// <summary>
        /// Attached to the icon in every tab header that AddNewSheet builds, so clicking any of
        /// them appends one more sheet.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AddNewSheet();
            e.Handled = true;

        }
        /// <summary>
        /// Puts a new sheet into a new tab, with a header like the first tab's, and selects it.
        /// </summary>
        private void AddNewSheet()
        {
            ScrollViewer viewerControl = new ScrollViewer();
            viewerControl.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            viewerControl.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            DiagramSheet sheet = new DiagramSheet();
            // Routes this sheet's title changes to the handler that updates the header label.
            sheet.DiagramTitleChanged += new EventHandler<Utils.Events.ObjectEventArgs<string>>(CurrentSheet_DiagramTitleChanged);
            viewerControl.Content = sheet;

            // The Label must be the header's first Label child, because the title handler picks it
            // with OfType and First.
            StackPanel header = new StackPanel();
            header.Orientation = Orientation.Horizontal;
            Label label = new Label();
            label.Content = "Diagram";
            label.Padding = new Thickness(2);
            header.Children.Add(label);
            Image image = new Image();
            image.Width = 16;
            image.Height = 16;
            image.Margin = new Thickness(4, 0, 0, 0);
            image.Cursor = Cursors.Hand;
            image.Source = GetBitmapImage("pack://application:,,,/Images/NewSheet.png");
            // The icon reuses Image_MouseDown, so each new tab can itself spawn further tabs.
            image.MouseDown += new MouseButtonEventHandler(Image_MouseDown);
            header.Children.Add(image);

            TabItem tab = new TabItem();
            tab.Header = header;
            tab.Content = viewerControl;
            TabManager.Items.Add(tab);
            // Selecting the tab makes CurrentSheet resolve to the new sheet, so later key presses
            // and toolbar clicks act on it.
            TabManager.SelectedItem = tab;
        }

        #endregion

    }
}
