/*
 * A Xamarin.Forms view model for a form that either registers a new account or, when the static
 * Rorder holds an earlier order, edits an existing profile prefilled from that order. The four
 * field setters raise change notices for Enable, which gates the submit button. The SignUp command
 * disables the form and calls signUp. signUp attaches a reply handler, sends a serialized Person
 * inside an order over the first text-type client, then starts a 7000 ms reminder. The reply
 * handler or Remeind later re-enables the form or changes page, and checkConnection re-enables it
 * if the link drops while a request is pending.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    public class SignUpModel:INotifyPropertyChanged
    {
        ClientConnect clientConnect;
        ConnectionResaults Cres;
        Remeinder remeinder = new Remeinder();
        public bool sex { get; set; }=true;
        public string signText { get; set; } = "Sign Up";
        public string PageTitle { get; set; } = "SignUp";
        public string gesch { get; set; } = "Female";
        public bool isSignUp { get; set; } = true;
        Action<IClientEvent, IdataModelCore> NewMessageResault = null;

        public SignUpModel()
        {
            // sexToggled is reached through the SignUpViewModel type, so each new instance
            // replaces the callback set by the previous one; it updates only the gesch label, not
            // sex.
            SignUpViewModel.sexToggled = (value) =>
            {
                if (value)
                    gesch = "Female";
                else
                    gesch = "Male";
                OnPropertyChanged(nameof(gesch));

            };
            // Starting true lets Enable pass once the fields are valid and keeps MeesageVisibel
            // false until a request begins.
            CommenEnable = true;
             Cres = ConnectionResaults.getClass();

             clientConnect = ClientConnect.getClass();
            // Hands checkConnection to the shared ClientConnect instance; checkConnection re-reads
            // Connection each time it runs.
            clientConnect.connectionCheck(checkConnection);

            // Edit mode: Enum.Parse throws if the stored Person_Sex text is not a Sex name.
            if (Rorder !=null)
            {
                Sex userSex = (Sex)Enum.Parse(typeof(Sex), Rorder.Order[OrderType.Person_Sex]);
                if (userSex == Sex.Female)
                {
                    this.gesch = "Female";
                    this.sex = true;
                }
                else
                {
                    this.gesch = "Male";
                    this.sex = false;
                }


                UserName = Rorder.Order[OrderType.Person_UserName];
                Number = Rorder.Order[OrderType.SingIn_tPhone];
                // Both passwords come from the same FriendState entry, so Enable's match check
                // already passes when the form opens.
                Password = Rorder.Order[OrderType.FriendState];
                REPassword = Rorder.Order[OrderType.FriendState];
                this.PageTitle = "UserID: " +UserName;
                isSignUp = false;
                signText = "Done";
            }
        }

        #region set Get 

        string password;
         string repassword;
        string userName;
         string number;

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged(nameof(Enable));
            }
        }

        public string REPassword
        {
            get { return repassword; }
            set
            {
                repassword = value;
                OnPropertyChanged(nameof(Enable));
            }
        }
        public string UserName
        {
            get { return userName; }
            set
            {
                userName = value;
                OnPropertyChanged(nameof(Enable));
            }
        }
        public string Number
        {
            get { return number; }
            set
            {
                number = value;
                OnPropertyChanged(nameof(Enable));
            }
        }
        public string Message { get; set; }
        public static IOrderModelReturn Rorder
        {
            get;
            set;
        }

        /// <summary>
        /// Every check must hold. For example, userName "abcd" (4 &gt; 3), password "12345" (length
        /// 5), an 11-character number, an equal repassword and CommenEnable true give true. A
        /// userName of "abc", any null field, or a busy form gives false.
        /// </summary>
        public bool Enable
        {
            get
            {
                if (userName != null)
                    if (password != null)
                        if (repassword != null)
                            if (number != null)
                                if (CommenEnable)
                                    if (userName.Length > 3)
                                        if (password.Length >= 5)
                                            if (number.Length == 11)
                                                if (password == repassword)
                                                {
                                                    return true;
                                                }
                return false;
            }
        }

        public bool CommenEnable { get; set; }
        #endregion
        
        /// <summary>
        /// Inverted: true means the client is not connected.
        /// </summary>
        public bool Connection
        {
            get
            {
                return !ClientConnect.getClass().IsConnected;
            }
        }
        /// <summary>
        /// Shows the status message exactly while the form is disabled.
        /// </summary>
        public bool MeesageVisibel
        {
            get { return !CommenEnable; }
        }

        #region button comand


        public Command SignUp
        {
            get
            {
                // The getter builds a new Command on each read. serMessage is async void, so the
                // callers here go on without waiting for its delay; only the Task.Delay calls
                // written here pace the UI.
                return new Command((async () =>
                {
                    if (!Connection)
                    {
                        setProp(false);
                        serMessage("Signing Up... Please Wait!", 0);
                        signUp();
                    }
                    else
                    {
                        setProp(false);
                        serMessage("Server is unavalable!", 100);
                        await Task.Delay(1000);
                        setProp(true);
                    }
                }));
            }
        }

        public Command Back
        {
            get
            {
                return new Command((() =>
                {
                    // Clearing Rorder makes the next SignUpModel open in sign-up mode rather than
                    // edit mode.
                    if (Rorder!=null)
                    {
                        Rorder = null;
                        ChangePage<MainPageViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
                    }
                    else
                        ChangePage<SignInViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");

                }));
            }
        }
        #endregion

        #region set properties
        /// <summary>
        /// Enable, CommenEnable and MeesageVisibel all depend on CommenEnable, so all three are
        /// raised together.
        /// </summary>
        void setProp(bool enable)
        {
            CommenEnable = enable;
            OnPropertyChanged(nameof(Enable));
            OnPropertyChanged(nameof(CommenEnable));
            OnPropertyChanged(nameof(MeesageVisibel));
        }

        async void serMessage(string mes, int wait)
        {
            this.Message = mes;
            OnPropertyChanged(nameof(Message));

            if (wait != 0)
                await Task.Delay(wait);
        }
        #endregion

        #region request Singup
        void signUp()
        {
            // The handler is attached before anything is sent, so a quick reply is not missed.
            setUpAnswer();
            var client = TCPclientConnect.getClientClass();
            var server = client.getClients().FirstOrDefault(m => m.config.ConnectionType == ConnectionType.Text);

            if (server != null)
                if (server.isConnected)
                {
                    Sex userSex = sex ? Sex.Female : Sex.Male;
                    var person = new Person() { Number = number, Password = password, Sex = userSex, UserName = userName ,ConnectionCode=client.ConnectionCode};

                    var order = new OrderDataModel(OrderType.SignUp);

                    // Edit mode turns the order into EditProfile. It adds the serverID from the
                    // stored order, where int.Parse throws on non-numeric text, and sends the
                    // stored FriendState value under PassworSend.
                    if (Rorder!=null)
                    {
                        order.editType(OrderType.EditProfile);
                        person.serverID = int.Parse(Rorder.Order[OrderType.ServerID]);
                        order.setData(OrderType.PassworSend, Rorder.Order[OrderType.FriendState]);
                    }

                    string jsonData = person.toJasonI(person);
                    order.setData(OrderType.User, jsonData);

                    // The order is flattened to bytes tagged as an Order, which is the type the
                    // reply handler filters on.
                    var data = order.ClassExporter.getDataModelByte(dataType.Order); 

                    client.sendMessage(server, data);
                }

            // If nothing arrives within 7000 ms, Remeind detaches the handler, so a late reply is
            // ignored. It runs when nothing could be sent too, so the form comes back.
            remeinder.remeind += Remeind;
            remeinder.setRemeinder(7000, true);
        }

        /// <summary>
        /// Detaches the reply handler first, so a reply arriving after the timeout finds nothing to
        /// run. The form is re-enabled 2500 ms after the message.
        /// </summary>
        async void Remeind()
        {
            Cres.NewMessageResault -= NewMessageResault;

            serMessage("No answer from Server!", 100);
            await Task.Delay(2500);
            setProp(true);
        }

        #endregion
        #region set event

        void setUpAnswer()
        {
            // Only the sign-up reply cancels the timeout and detaches this handler; other messages
            // are passed over, and a lost link drops every handler (ClientConnect's Stop).
            NewMessageResault = async (sender, data) =>
            {
                if (data != null)
                    if (data.type == dataType.Order)
                    {
                        // Converts the generic message into an order model so its entries can be
                        // read by OrderType key.
                        var orderData = dataModel<OrderDataModel>.ConvertToIdataModel(data);

                        var order = orderData.dataReader.getModel();

                        if (order.OrderType == OrderType.SignUp)
                        {
                            // "F" marks a failure. The Error entry is parsed as an ErrorMessage
                            // value, and the underscores in its name become spaces, so a member
                            // named Some_Error would show "Error: Some Error!".
                            if (order.Order[OrderType.goodOrBad] == "F")
                            {
                                ErrorMessage error = (ErrorMessage)int.Parse(order.Order[OrderType.Error]);
                                this.serMessage("Error: " + error.ToString().Replace("_", " ") + "!", 100);
                                await Task.Delay(2500);
                                setProp(true);

                            }
                            else
                            {
                                this.serMessage("Done!", 100);
                                await Task.Delay(700);
                                // On success, after 700 ms, edit mode clears Rorder and returns to
                                // the main page; sign-up mode goes to the sign-in page.
                                if (Rorder!=null)
                                {
                                    Rorder = null;
                                    ChangePage<MainPageViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
                                }
                                else
                                ChangePage<SignInViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
                            }
                            // Reached after either outcome: it stops the 7000 ms reminder and
                            // detaches the handler, so later orders are no longer handled here.
                            remeinder.Cancellation();
                            Cres.NewMessageResault -= NewMessageResault;
                    }
                }
            };
            Cres.NewMessageResault += NewMessageResault;
        }

        #endregion

        #region check connection
        /// <summary>
        /// Acts only when the link is down and a request is pending (CommenEnable false). It
        /// cancels the reminder, shows the failure and re-enables the form after 1000 ms.
        /// </summary>
        async void checkConnection()
        {
            OnPropertyChanged(nameof(Connection));

            if (Connection)
                if (!CommenEnable)
                {
                    remeinder.Cancellation();
                    serMessage("Connection failed!", 0);
                    await Task.Delay(1000);
                    setProp(true);
                }
        }
        #endregion

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;  // the event

        /// <summary>
        /// Raises the event only when a subscriber exists. A null name signals that all properties
        /// changed.
        /// </summary>
        void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
