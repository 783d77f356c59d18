/*
 * A compiled-XAML page whose constructor builds its controls, then hides the navigation bar.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerSetupViewModel : ContentPage
    {
        public ServerSetupViewModel()
        {
            InitializeComponent();

            // This only has an effect when a NavigationPage hosts the page.
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
