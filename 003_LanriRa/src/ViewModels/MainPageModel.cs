using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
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
            peopleChat = new PersonAppModel().ReadAllUsersApp();
            OnPropertyChanged("peopleChat");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
