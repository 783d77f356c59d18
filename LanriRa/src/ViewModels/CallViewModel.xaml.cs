using LanriRa.Libs.SharedCode;
using LanriRa.Models.DBViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriRa.ViewModels
{
    /// <summary>
    /// The in-call page: it shows the current call over the page that was open, and that page
    /// comes back when the call ends.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CallViewModel : ContentPage
    {
        public CallViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// Opens the page of the current call: on an incoming call ("InComing") and on an outgoing
        /// one (ChatModel.Call).
        /// </summary>
        public static void Open()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var model = new CallingAppModel().getCallModel();
                if (model == null)
                    return;
                var calls = CallFunctions.GetClass();
                var back = Application.Current.MainPage;
                // Each state change and each second of the call re-reads every binding, while the
                // call is on: once it ends, its details are cleared.
                System.Action update = () => Device.BeginInvokeOnMainThread(() => { if (calls.OnCall) model.ChnageG = false; });
                calls.UpdateTime += update;
                calls.EndCallEvent += () =>
                {
                    calls.UpdateTime -= update;
                    Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = back);
                };
                Application.Current.MainPage = new CallViewModel { BindingContext = model };
            });
        }
    }
}
