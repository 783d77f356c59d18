/*
 * Sign-in view model for a Xamarin.Forms page: bound properties hold the user name, password and
 * phone number, and commands start sign-in, cancel the number prompt, log out or open sign-up.
 * SignIn disables the form through setProp, shows a status message, and signIn attaches a one-shot
 * reply handler to the shared ConnectionResaults, arms a reminder and sends a serialized Person as
 * a SignIn order. A failure reply shows the error or asks for a number. A success reply stores the
 * returned token and user id in LastPage, restarts the connection with that code and changes page.
 */
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace LanriRa.ViewModels
{
    public class SignInModel : INotifyPropertyChanged
    {

        private ClientConnect clientConnect = ClientConnect.getClass();
        private ConnectionResaults Cres = ConnectionResaults.getClass();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #region Properties
        /// <summary>
        /// The setter raises a change only for NumberOK, the property the view reads to validate
        /// the number.
        /// </summary>
        public string Number { get { return number; } set { number = value; OnPropertyChanged("NumberOK"); } }
        /// <summary>
        /// True only for exactly 11 characters: a 10-character entry or null gives false.
        /// </summary>
        public bool NumberOK { get { if (Number != null) if (Number.Length == 11) return true; return false; } }
       
        public bool GetNumber { get; set; } = false;
        /// <summary>
        /// Hides the number prompt and re-enables the form. The entered number is kept.
        /// </summary>
        public Command Cancel { get { return new Command(() => { GetNumber = false; OnPropertyChanged("GetNumber"); setProp(true); }); } }

        public string Password { get { return password; } set { password = value; OnPropertyChanged("Enable"); } }
        public string UserName { get { return userName; } set { userName = value; OnPropertyChanged("Enable"); } }
        public string Message { get; set; }
        /// <summary>
        /// Reads the lower-case backing properties. Needs more than 3 characters of user name, more
        /// than 4 of password, and an idle form: "abcd" with "12345" passes, "abc" does not.
        /// </summary>
        public bool Enable { get { if (userName != null && password != null && CommenEnable) if (userName.Length > 3 && password.Length > 4) { return true; } return false; } }

        public bool CommenEnable { get; set; } = true;

        /// <summary>
        /// Inverted: true when the client is not connected.
        /// </summary>
        public bool Connection { get { return !ClientConnect.getClass().IsConnected; } }
        /// <summary>
        /// The status message is visible exactly while the form is disabled.
        /// </summary>
        public bool MeesageVisibel { get { return !CommenEnable; } }
        #endregion
        #region Commands
        /// <summary>
        /// When offline the form is disabled for about 1500 ms to show the message. serMessage is
        /// not awaited, so its own delay never holds up these steps.
        /// </summary>
        public Command SignIn { get { return new Command(async () => { GetNumber = false;OnPropertyChanged("GetNumber");if (ClientConnect.getClass().IsConnected) { setProp(false); serMessage("Signing In, Please Wait...", 500); signIn(); } else { setProp(false); serMessage("Server is not available!", 100); await Task.Delay(1500); setProp(true); } }); } }

        public Command LogOut { get { return new Command(() => { LogingOut(); }); } }


        public Command SignUp { get { return new Command(() => { ChangePage<SignUpViewModel>.ChangePageTo(false, 2000, "", "#888", "#222"); }); } }
        #endregion

        public SignInModel()
        {
            // checkConnection runs whenever the client reports a connection change.
            clientConnect.connectionCheck(checkConnection);
            signInReminder = new Remeinder();
        }

        #region sign In
        /// <summary>
        /// Backing stores for the bound properties; the Person sent to the server is built from
        /// these.
        /// </summary>
        private string number { get; set; }
        public string password { get; set; }
        public string userName { get; set; }

        private Remeinder signInReminder = null;
        // The reply handler of the attempt in progress: it detaches itself on the reply, and
        // SgnRemeinder detaches it when no reply comes.
        private Action<IClientEvent, IdataModelCore> NewMessageResault = null;
        private void signIn()
        {
            // If no answer comes within 5100 ms, SgnRemeinder detaches the handler and re-enables
            // the form. Added on each attempt, since the reminder drops its handlers when a wait ends.
            signInReminder.remeind += SgnRemeinder;
            signInReminder.setRemeinder(5100, true);
            SetupAnswer();

            ITCPclient client = TCPclientConnect.getClientClass();
            // The first client whose connection type is Text carries the order.
            ITCPClientModel Mainclient = client.getClients().FirstOrDefault(m => m.config.ConnectionType == ConnectionType.Text);
            // With no connected main client nothing is sent. The reminder still detaches the
            // handler and re-enables the form.
            if (Mainclient != null)
                if (Mainclient.isConnected)
                {
                    Person person = new Person()
                    {
                        Password = password,
                        UserName = userName,
                        Number = number,
                        ConnectionCode = client.ConnectionCode
                    };
                    // The person is serialized to JSON, stored under the User key of a SignIn
                    // order, and exported as an Order-type data model for sending.
                    string jason = person.toJasonI(person);
                    OrderDataModel order = new OrderDataModel(OrderType.SignIn);
                    order.setData(OrderType.User, jason);
                    IdataModelCore bytes = order.ClassExporter.getDataModelByte(dataType.Order);

                    client.sendMessage(Mainclient, bytes);
                }
        }

        /// <summary>
        /// Timeout path: removes this attempt's reply handler so a late reply is ignored, then
        /// re-enables the form.
        /// </summary>
        private void SgnRemeinder()
        {
            Cres.NewMessageResault -= NewMessageResault;
            setProp(true);
        }

        private void SetupAnswer()
        {
            // Only the sign-in reply ends the wait: the handler then detaches and cancels the
            // reminder. Other messages are passed over, and a lost link drops every handler.
            NewMessageResault = async (sender, data) =>
            {

                #region mesage recive
                if (data != null)
                    if (data.type == dataType.Order)
                    {
                        IOrderModelReturn order = data.ConvertToIdataModel().dataReader.getModel();
                        if (order.OrderType == OrderType.SignIn)
                        {
                            // "F" marks a failed sign-in. The Error field holds the numeric value
                            // of an ErrorMessage, and int.Parse throws if it is not a number.
                            if (order.Order[OrderType.goodOrBad] == "F")
                            {
                                ErrorMessage error = (ErrorMessage)int.Parse(order.Order[OrderType.Error]);
                                // Here the form stays disabled while the number prompt is shown.
                                // Cancel or a new SignIn, which then sends the number, leaves this
                                // state.
                                if (error == ErrorMessage.User_is_already_in)
                                {
                                    GetNumber = true;
                                    OnPropertyChanged("GetNumber");
                                }
                                else
                                {
                                    number = null;
                                    // The enum name is shown with underscores turned into spaces.
                                    // Number is cleared so the next attempt is sent without it.
                                    serMessage("Error: " + error.ToString().Replace("_", " ") + "!", 100);
                                    await Task.Delay(1500);
                                    setProp(true);
                                }

                            }

                            else
                            {
                                serMessage("Done!", 100);

                                LastPage new_last_page = new LastPage();
                                // Server IP and port are copied from the first saved row. Indexing
                                // [0] throws if the table is empty.
                                LastPage server_det = new_last_page.ReadList(0, 1)[0];
                                new_last_page.PortServer = server_det.PortServer;
                                new_last_page.IPServer = server_det.IPServer;


                                new_last_page.Page = "client";
                                new_last_page.UserName = userName;
                                new_last_page.ConnectCode = GUIDMaker.parse(order.Order[OrderType.Token]);
                                new_last_page.userID = int.Parse(order.Order[OrderType.userId]);
                                // The table is emptied before adding, so only this session's row
                                // remains.
                                await new_last_page.DeleteAllTable();
                                await new_last_page.Add();
                                // The token becomes the connection code before the restart, so the
                                // new connection uses it.
                                TCPclientConnect.getClientClass().setConnectionCode(new_last_page.ConnectCode);
                                clientConnect.Restart(true);
                                ChangePage<MainPageViewModel>.ChangePageTo(true, 800, "", "#888", "#222");
                            }
                            // Reached on both the failure and the success branch of a sign-in
                            // reply, after their awaits.
                            Cres.NewMessageResault -= NewMessageResault;
                            signInReminder.Cancellation();
                        }
                    }
                #endregion

            };

            Cres.NewMessageResault += NewMessageResault;
        }

        #endregion
        #region Log Out

        /// <summary>
        /// Deleting the saved row removes the stored session before disconnecting and returning to
        /// the client-or-server page.
        /// </summary>
        private async void LogingOut()
        {
            setProp(false);
            serMessage("Loging Out...", 100);
            await new LastPage().DeleteAllTable();
            clientConnect.Disconnect(true, true, true);
            ChangePage<ClientOrServerViewModel>.ChangePageTo(true, 800, "", "#888", "#222");

        }
        #endregion
        /// <summary>
        /// Enable and MeesageVisibel depend on CommenEnable, so all three are raised together.
        /// </summary>
        private void setProp(bool enable)
        {
            CommenEnable = enable;
            OnPropertyChanged("Enable");
            OnPropertyChanged("CommenEnable");
            OnPropertyChanged("MeesageVisibel");
        }

        /// <summary>
        /// async void: callers cannot await it, so the wait only delays code inside this method.
        /// </summary>
        private async void serMessage(string mes, int wait)
        {
            Message = mes;
            OnPropertyChanged("Message");
            if (wait != 0)
                await Task.Delay(wait);
        }

        /// <summary>
        /// Acts only when the link is down while a request is pending (form disabled). It then
        /// shows a failure and re-enables the form after 1000 ms.
        /// </summary>
        private async void checkConnection()
        {
            OnPropertyChanged("Connection");
            if (Connection)
                if (!CommenEnable)
                {
                    serMessage("Connection failed!", 0);
                    await Task.Delay(1000);
                    setProp(true);
                }
        }

    }
    
}
