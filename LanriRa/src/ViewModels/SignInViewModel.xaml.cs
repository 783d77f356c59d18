/*
 * Code-behind for a sign-in page whose tap and click handlers both request a change to the
 * SignUpViewModel page.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanriRa.Libs;
namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignInViewModel : ContentPage
    {
        public SignInViewModel()
        {
            InitializeComponent();

            // Hides the navigation bar when this page is shown inside a NavigationPage.
            NavigationPage.SetHasNavigationBar(this, false);

        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {

            ChangePage<SignUpViewModel>.ChangePageTo();
        }

        private void ClickGestureRecognizer_Clicked(object sender, EventArgs e)
        {
            // Same target as the tap handler, so tapping or clicking leads to the same page.
            ChangePage<SignUpViewModel>.ChangePageTo();

        }
    }
}
