/*
 * Backs the client connection setup screen, where the user enters a server IP and port and
 * connects. The Connect command disables the inputs, subscribes ConnectRemeinder to the reminder,
 * arms it and starts the connection with ClientConnected as the callback. ClientConnected treats a
 * non-null result as success: it stores the server as the last page and opens sign-in. A null
 * result, which ConnectRemeinder also sends, shows a failure message and re-enables the inputs.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    public class ClientSetupModel : INotifyPropertyChanged
    {
        ClientConnect clientConnect = ClientConnect.getClass();

        int port { get; set; } = 8020;
        Remeinder ConnectionReminder = null;

        public ClientSetupModel()
        {
            ConnectionReminder = new Remeinder();
            CommenEnable = true;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        string ip { get; set; }
        public string IP
        {
            get => ip;
            set
            {
                ip = value;
                // Only Enable is notified, because the connect button's state is derived from IP
                // and Port.
                OnPropertyChanged("Enable");
            }
        }
        public int Port
        {
            get => port;
            set
            {
                port = value;
                OnPropertyChanged("Enable");
            }
        }
        public string Message { get; set; }
        public bool Enable
        {
            get
            {
                if (IP != null)
                    if (IP.Split('.').Length == 4 && Port != 0 && CommenEnable)
                    {
                        return true;
                    }
                return false;
            }
        }
        public bool CommenEnable { get; set; }
        /// <summary>
        /// This is the inverse of CommenEnable, so the status message shows only while the inputs
        /// are locked.
        /// </summary>
        public bool MeesageVisibel => !CommenEnable;

        public Command Back => new Command(() =>
        {
            ChangePage<ClientOrServerViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
        });
        public Command Connect => new Command(() =>
        {
            // If a connection already exists, the user goes straight to sign-in.
            if (!ClientConnect.getClass().IsConnected)
            {
                SetProperties(false);
                setMessage("Connecting...");
                ConnectionReminder.remeind += ConnectRemeinder;
                ConnectionReminder.setRemeinder(6500, true);
                if (IP != "" && Port != 0)
                    clientConnect.Connect(IP, Port, ClientConnected, ConnectionType.Text,false);
            }
            else
                ChangePage<SignInViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
        });

        void ConnectRemeinder()
        {
            // If the connection has still not been made, it is torn down and reported to
            // ClientConnected as a failure with null.
            if (!clientConnect.IsConnected)
            {
                clientConnect.Disconnect(true, true, true);
                ClientConnected(null);
            }
        }

        async void ClientConnected(IOrderModelReturn clientOrder)
        {
            // The reminder is cancelled on both success and failure.
            ConnectionReminder.Cancellation();
            if (clientOrder != null)
            {
                setMessage("Connected!");
                LastPage lpage = new LastPage
                {
                    IPServer = IP,
                    PortServer = Port,
                    Page = "SignIn"
                };
                // The table is cleared first, so the saved server replaces any earlier record.
                await lpage.DeleteAllTable(); await lpage.Add(false);
                ChangePage<SignInViewModel>.ChangePageTo(true, 900, "", "#888", "#222");
            }
            else
            {
                setMessage("Connection Failed!");
                // The pause keeps "Connection Failed!" visible, because re-enabling the inputs
                // hides the message.
                await Task.Delay(1000);
                SetProperties(true);
            }
        }

        void SetProperties(bool enable)
        {

            CommenEnable = enable;
            // Enable and MeesageVisibel are derived from CommenEnable, so all three are raised
            // together.
            OnPropertyChanged("CommenEnable");
            OnPropertyChanged("Enable");
            OnPropertyChanged("MeesageVisibel");

        }
        void setMessage(string message)
        {
            Message = message;
            OnPropertyChanged("Message");
        }

        void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
