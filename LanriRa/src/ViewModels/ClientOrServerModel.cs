using Xamarin.Forms;

namespace LanriRa.ViewModels{
/// <summary>
///   That view model allow to user to choose which type of connection he want to have: client or server method.
/// </summary>
    public class ClientOrServerModel{

        /// <summary>
        /// A new Command is built on every read, so bindings that fetch it twice get different
        /// instances.
        /// </summary>
        public Command<string> SubmitCommand{
            get{
                return new Command<string>(type =>{
                    // Only the exact strings "Server" and "Client" navigate; any other parameter,
                    // including null, does nothing.
                    if(type == "Server") Libs.ChangePage<ServerSetupViewModel>.ChangePageTo(false, 2000, "", "#888", "#222"); 
                    if(type == "Client") Libs.ChangePage<ClientSetupViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
                });
            }
        }
    }
}
