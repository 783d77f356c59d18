/*
 * A XAML page that hides its navigation bar and stores "Server" under its "Page" resource key.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerViewModel : ContentPage
    {
        public ServerViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // Set after InitializeComponent so resources loaded from XAML cannot replace this
            // entry.
            Resources["Page"] = "Server";
        }
    }
}
