using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    /// <summary>
    /// The signed-in client's main page: the chats of this user.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageViewModel : ContentPage
    {
        /// <summary>
        /// Set when the page is opened by restoring the saved page at start.
        /// </summary>
        public static bool RunFromFirst { get; set; }
        public MainPageViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            RunFromFirst = false;
        }
    }
}
