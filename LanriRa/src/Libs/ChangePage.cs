using System;
using static Xamarin.Forms.Application;
using System.Threading.Tasks;
namespace LanriRa.Libs
{
    /// <summary>
    /// T must have a public parameterless constructor because the page is created with new T().
    /// </summary>
    public static class ChangePage<T> where T : Xamarin.Forms.Page , new()
    {
        /// <summary>
        /// async void: callers cannot await the switch, and an exception here is not caught by
        /// them.
        /// </summary>
        public static async void ChangePageTo(bool wait = false, int delay = 2000,string title = "",string BarBackColor = "#888",string BarTextColor = "#222")
        {
            if (wait)
                await Task.Delay(delay);
            // A fixed 100 ms pause always runs, even when wait is false, so the switch is never
            // immediate.
            await Task.Delay(100);

            // Making the page and setting MainPage must happen on the UI thread, since after the
            // awaits this code may be on another one (the page's background is joined to it on
            // the UI thread while the page is made).
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                Current.MainPage = new T { Title = title};
            });
        }

        public static async void ChangePageNavTo(bool wait = false, int delay = 2000, string title = "",string BarBackColor = "#111", string BarTextColor = "#222")
        {
            if (wait)
                await Task.Delay(delay);
            var newPage = new T { Title = title };
            var nav = new Xamarin.Forms.NavigationPage(newPage) { BarBackgroundColor = Xamarin.Forms.Color.FromHex(BarBackColor), BarTextColor = Xamarin.Forms.Color.FromHex(BarTextColor) };
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                Current.MainPage = nav;
            });
        }
    }
    //تغییر صفحه
}
