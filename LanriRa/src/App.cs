using CommunicationLib.Model;
using LanriRa.Libs.SharedCode;
using LanriRa.ViewModels;
using System;
using System.IO;
using Xamarin.Forms;

namespace LanriRa
{
    /// <summary>
    /// The start that every head loads: the first page, the platform, the data folder, and the
    /// background service that runs the listener or the client.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            StateApp.platform = Device.RuntimePlatform;
            SavePath.path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanriRa");
            MessagingCenter.Subscribe<string>(this, "ServiceFunc", ServiceFunc);
            MessagingCenter.Subscribe<string>(this, "InComing", s => CallViewModel.Open());
            MainPage = new StartupViewModel();
        }

        /// <summary>
        /// The service's orders, as ConnectionResaults sends them.
        /// </summary>
        private void ServiceFunc(string order)
        {
            switch (order)
            {
                case "RUNListener":
                    ConnectionSetup.getClass().SubCommand(true);
                    break;
                case "RUNClient":
                    ConnectionSetup.getClass().SubCommand(false);
                    break;
                case "STOPListener":
                case "STOPClient":
                    ConnectionSetup.getClass().UnsubCommand();
                    break;
            }
        }

        protected override void OnSleep()
        {
            MainPage.Resources["State"] = "Sleep";
        }

        protected override void OnResume()
        {
            MainPage.Resources["State"] = "Resume";
            // A message came while the app was away: the page shown reads its data again.
            if (StateApp.newMessage)
                MessageProccess.frontUpdate(new OrderDataModel(OrderType.Message).getModel());
        }
    }
}
