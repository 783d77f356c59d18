// Plain stand-in for Xamarin.Forms.Platform.WPF, which is not served: it lets the WPF head compile.
// The real Forms.Init sets the platform services (Device.RuntimePlatform "WPF") and the real
// LoadApplication shows the application's MainPage in the window; these do nothing.
namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init() { }
    }
}

namespace Xamarin.Forms.Platform.WPF
{
    public class FormsApplicationPage : System.Windows.Window
    {
        public void LoadApplication(Application application) { }
    }
}
