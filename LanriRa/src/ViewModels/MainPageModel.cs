using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    public class MainPageModel : INotifyPropertyChanged
    {
        private static ClientConnect clientConnect = ClientConnect.getClass();

        public MainPageModel()
        {
            // The signed-in user's saved row; the connection handlers read it from here.
            clientConnect.lastPage = new LastPage().ReadList(0, 1).FirstOrDefault();
            MessageProccess.FrontUpdate += RecieveMessges;
            peopleChat = new PersonAppModel().ReadAllUsersApp();
        }

        public List<PersonAppModel> peopleChat { get; set; }
        public string UserName
        {
            get { return clientConnect.lastPage?.UserName; }
        }

        public Command<int> Chat
        {
            get
            {
                return new Command<int>((int userid) =>
                {
                    SendRecieveMessage.UsertoChat = new Person().Read(userid);
                    changePage<ChatViewModel>();
                });
            }
        }

        public Command FindUser
        {
            get
            {
                return new Command(() =>
                {
                    changePage<FindUserViewModel>();
                });
            }
        }

        /// <summary>
        /// Signs the user out on the server; the reply comes back through FrontUpdate.
        /// </summary>
        public Command SignOut
        {
            get
            {
                return new Command(() =>
                {
                    IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.SignOut);
                    order.setData(OrderType.userId, clientConnect.lastPage.userID.ToString());
                    clientConnect.SendOrder(order);
                });
            }
        }

        string password;

        /// <summary>
        /// Asks the current password and has the server check it; the answer comes back through
        /// FrontUpdate.
        /// </summary>
        public Command EditProfile
        {
            get
            {
                return new Command(async () =>
                {
                    password = await Application.Current.MainPage.DisplayPromptAsync("Edit Profile", "Current password:");
                    if (password != null)
                        clientConnect.sendPassword(password);
                });
            }
        }

        /// <summary>
        /// Blocks or unblocks a chat's user (its server id); the answer comes back through FrontUpdate.
        /// </summary>
        public Command<int> Block
        {
            get
            {
                return new Command<int>(async (int serverid) =>
                {
                    string action = await Application.Current.MainPage.DisplayActionSheet("User:", "Cancel", null, "Block", "Unblock");
                    if (action == "Block")
                        BlockFunc.setUserBlock(clientConnect.lastPage.userID, serverid, clientConnect);
                    else if (action == "Unblock")
                        BlockFunc.setUserUnBlock(clientConnect.lastPage.userID, serverid, clientConnect);
                });
            }
        }

        public Command BlockList
        {
            get
            {
                return new Command(() =>
                {
                    BlockFunc.getBlockList(clientConnect.lastPage.userID, clientConnect);
                });
            }
        }

        private void changePage<T>() where T : Page, new()
        {
            MessageProccess.FrontUpdate -= RecieveMessges;
            ChangePage<T>.ChangePageTo(false, 2000, "", "#888", "#222");
        }

        /// <summary>
        /// Any update from the server may change a chat's last message or state: the list is read
        /// again.
        /// </summary>
        private void RecieveMessges(IOrderModelReturn order)
        {
            // Signed out: SignOutClient has cleared the local data; the link is closed as LogOut does.
            if (order.OrderType == OrderType.SignOut && order.Order[OrderType.goodOrBad] == "T")
            {
                clientConnect.Disconnect(true, true, true);
                changePage<ClientOrServerViewModel>();
                return;
            }
            // The current password was right: the edit page opens with the user's data (SignUpModel.Rorder).
            if (order.OrderType == OrderType.PassworSend && order.Order[OrderType.goodOrBad] == "T")
            {
                order.Order[OrderType.Person_Sex] = order.Order[OrderType.Sex];
                order.Order[OrderType.Person_UserName] = clientConnect.lastPage.UserName;
                order.Order[OrderType.SingIn_tPhone] = order.Order[OrderType.Number];
                order.Order[OrderType.FriendState] = password;
                order.Order[OrderType.ServerID] = clientConnect.lastPage.userID.ToString();
                SignUpModel.Rorder = order;
                changePage<SignUpViewModel>();
                return;
            }
            if ((order.OrderType == OrderType.PassworSend || order.OrderType == OrderType.BlockAUser) && order.Order[OrderType.goodOrBad] == "F")
            {
                showAlert("Error!", ((ErrorMessage)int.Parse(order.Order[OrderType.Error])).ToString().Replace("_", " "));
                return;
            }
            // A block or unblock done: the block list is asked again and shown.
            if (order.OrderType == OrderType.BlockAUser)
                BlockFunc.getBlockList(clientConnect.lastPage.userID, clientConnect);
            if (order.OrderType == OrderType.BlockList)
            {
                string list = order.Order[OrderType.BlockList];
                showAlert("Block List", list == "" ? "" : string.Join(", ", JasonModels<List<PerosnShort>>.toModel(list).Select(p => p.UserName)));
                return;
            }
            peopleChat = new PersonAppModel().ReadAllUsersApp();
            OnPropertyChanged("peopleChat");
        }

        private void showAlert(string title, string message)
        {
            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.DisplayAlert(title, message, "OK"); });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
