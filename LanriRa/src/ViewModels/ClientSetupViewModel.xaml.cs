/*
 * Builds a page that hides its navigation bar and, if ClientConnect.getClass() already reports
 * IsConnected, immediately changes to SignInViewModel.
 */
using LanriRa.Libs;
using LanriRa.Libs.EntryAccept;
using LanriRa.Libs.SharedCode;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClientSetupViewModel : ContentPage
    {


        public ClientSetupViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // The check runs only once, here in the constructor, so a connection made after the
            // page is built does not switch pages.
            if (ClientConnect.getClass().IsConnected)
                ChangePage<SignInViewModel>.ChangePageTo(true, 150, "", "#888", "#222");
        }

    }
}
