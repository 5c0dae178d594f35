/*
 * User control with a main button and a drop-down toggle that opens or closes a popup whose panel
 * holds extra buttons.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiagramCreator
{
    /// <summary>
    /// Interaction logic for SplitButton.xaml
    /// </summary>
    public partial class SplitButton : UserControl
    {
        public SplitButton()
        {
            InitializeComponent();
            DropDownButton.Click += new RoutedEventHandler(DropDownButton_Click);
        }
        public object ButtonContent
        {
            get
            {
                return MainButton.Content;
            }

            set
            {
                MainButton.Content = value;
            }
        }
        /// <summary>
        /// Callers add the extra buttons here; this is the drop-down panel's own child list.
        /// </summary>
        public UIElementCollection SubButtons
        {
            get
            {
            return DropDownButtonsStackPanel.Children;
            }
        }
        /// <summary>
        /// Each click flips IsOpen, so a second click closes the list.
        /// </summary>
        void DropDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (!DropDownButtons.IsOpen)
            {
                DropDownButtons.IsOpen = true;
            }
            else
            {
                DropDownButtons.IsOpen = false;
            }
        }
    }
}
