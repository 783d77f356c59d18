/*
 * Builds a page with its navigation bar hidden and, on every construction, clears the running flag
 * and the last page held by the shared connection objects.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClientOrServerViewModel : ContentPage
    {
        public ClientOrServerViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Libs.SharedCode.ConnectionResaults.getClass().isRunning = false;
            Libs.SharedCode.ClientConnect.getClass().lastPage = null;
        }
    }
}
