/*
 * Application class whose one override passes the load-completed notification on to the base
 * class.
 */
using System.Windows;
using System.Windows.Navigation;

namespace DiagramCreator
{
    public partial class App : Application
    {
        protected override void OnLoadCompleted(NavigationEventArgs e)
        {
            base.OnLoadCompleted(e);

        }
    }
}
