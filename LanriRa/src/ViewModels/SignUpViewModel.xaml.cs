/*
 * A sign-up page that hides its navigation bar and forwards each switch toggle's new value to a
 * static callback, which every new instance clears first.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanriRa.Libs.EntryAccept;

namespace LanriRa.ViewModels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUpViewModel : ContentPage
    {
        public static Action<bool> sexToggled = null;

        public SignUpViewModel()
        {
            // The field is static, so without this reset a handler registered for an earlier page
            // would also receive this page's toggles.
            sexToggled = null;
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }
        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            // Toggles that happen before anyone assigns a handler are dropped.
            if (sexToggled != null)
            {
                sexToggled(e.Value);
            }
        }
    }
}
