/*
 * Restores the app to the last saved page at startup. After a short delay on a background task, it
 * reads the stored page record and picks a path from it. The "Server" path prepares the TCP
 * listener, the "client" path prepares a client connection, and the "SignIn" path connects if
 * needed. Each of these paths then navigates to its page. With no stored record, it opens the
 * client-or-server choice page.
 */
using LanriRa.Libs;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using CommunicationLib.TCP;
using LanriRa.Models.DB;
using System.Collections.Generic;
using CommunicationLib.Parent;
using LanriRa.Libs.SharedCode;
using CommunicationLib.Model;
using LanriRa.ViewModels;

namespace LanriRa.ViewModels
{


    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartupViewModel : ContentPage
    {
        public StartupViewModel()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // RestoreLastPage is async void and not awaited, so the constructor returns before any
            // restoring happens.
            RestoreLastPage();
        }

        private async void RestoreLastPage()
        {
            await Task.Run(async () =>
            {
                // Waits 600 ms before reading the stored record.
                await Task.Delay(600);

                // Only the first returned record is used.
                List<LastPage> lastPages = new LastPage().ReadList(0, 1);
                if (lastPages.Count > 0)
                {
                    var lp = lastPages[0];

                    // Page values are compared exactly and case-sensitively, so "Server" and
                    // "client" differ in capitalisation.
                    if (lp.Page == "Server")
                        SetupServer(lp);
                    else if (lp.Page == "client")
                        SetupClient(lp);
                    else if (lp.Page == "SignIn")
                    {
                        SetupSignIn(lp);
                    }
                }
                else
                {
                    ChangePage<ClientOrServerViewModel>.ChangePageTo();
                }
            });
        }

        private void SetupServer(LastPage lastPage)
        {
            var server = TCPListener.getListenerClass();

            var listeners = server.getAllListener();
            // With no listener yet, one is built from the saved IP and port and the setup page
            // opens; otherwise the first listener's isListen picks the server or setup page.
            if (listeners.Count == 0)
            {
                //NewServer
                var conf = ConfigTCP.setConfig(lastPage.IPServer, lastPage.PortServer, CommunicationLib.Model.eventType.Listener, CommunicationLib.Model.ConnectionType.Text);
                server.setNewListener(conf);
                ChangePage<ServerSetupViewModel>.ChangePageTo();
            }
            else
            {
                if (listeners[0].isListen)
                {
                    // Subscriptions are set up with null before the server page is shown.
                    ConnectionResaults.getClass().SetupSubs(null);
                    ChangePage<ServerViewModel>.ChangePageTo(false);
                }
                else
                {
                    ChangePage<ServerSetupViewModel>.ChangePageTo(false, 200);
                }
            }
        }
        private void SetupSignIn(LastPage lp)
        {
            var tcpClient = TCPclientConnect.getClientClass();

            // Connects only when no client is counted; the sign-in page opens in both cases.
            if (tcpClient.getCountClients() == 0)
            {
                var client = ClientConnect.getClass();
                ConnectToServer(lp, client);
            }
            ChangePage<SignInViewModel>.ChangePageTo();
        }

        private void ConnectToServer(LastPage lp, ClientConnect clientConnect)
        {
            var connect = new Action(() => clientConnect.Connect(lp.IPServer, lp.PortServer, null, ConnectionType.Text, true));
            // The connect call is wrapped in an Action and handed to RunFuncOnDelay with 610.
            RunFuncOnDelay.run(connect, false, 610);
        }

        private void SetupClient(LastPage lp)
        {

            var client = TCPclientConnect.getClientClass();
            var clientConnect = ClientConnect.getClass();
            // When ClientConnect is not running, existing clients are disconnected and the saved
            // connection code is set before reconnecting.
            if (!clientConnect.isRunning)
            {
                client.DisconnectAll();
                client.setConnectionCode(lp.ConnectCode);
                ConnectToServer(lp, clientConnect);


            }
            // The flag is set before navigating, so MainPageViewModel can read it.
            MainPageViewModel.RunFromFirst = true;
            ChangePage<MainPageViewModel>.ChangePageTo();
        }
    }
}
