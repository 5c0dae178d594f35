using System.Windows;
using System.Windows.Controls;
namespace DiagramCreator
{
    /// <summary>
    /// Interaction logic for StyledButton.xaml
    /// </summary>
    public partial class StyledButton : Button
    {
        /// <summary>
        /// Loads the XAML template, which supplies the dark border and the hover, pressed and
        /// disabled looks.
        /// </summary>
        public StyledButton()
        {
            this.InitializeComponent();
        }


    }
}
