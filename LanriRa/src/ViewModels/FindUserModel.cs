/*
 * A view model for a user search screen. It sends a search order through the shared client
 * connection, carrying the stored user's ID and the typed keyword, and disables input while it
 * waits. Replies arrive through MessageProccess.FrontUpdate, which the constructor subscribes to.
 * A parsed user list replaces peopleChat, while a failure flag or an unreadable reply only
 * re-enables input. A reminder shows a timeout notice if it is not cancelled first, and changePage
 * detaches the handler and clears FindUserViewModel.back before it navigates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using System;

namespace LanriRa.ViewModels
{
		public class FindUserModel : INotifyPropertyChanged
		{
				private static ClientConnect clientConnect = ClientConnect.getClass();


				public FindUserModel()
				{
						peopleChat = new List<PersonAppModel>();
						// The handler stays attached until changePage removes it, so leaving the
						// page by another route would leave this instance receiving replies.
						MessageProccess.FrontUpdate += RecieveMessges;
						this.Enable = true;
						FindUserViewModel.back = () => { this.changePage<MainPageViewModel>(); };
				}

				public Command Search
				{
						get
						{
								return new Command(() =>
								{
										search();
								});
						}
				}

				public Command<int> Chat
				{
						get
						{
								return new Command<int>((int userid) =>
								{
										StartChat(userid);
								});
						}
				}

				public Command Back
				{
						get
						{
								return new Command(() =>
								{
										this.changePage<MainPageViewModel>();
								});
						}
				}


				public bool Connection
				{
						get
						{
								// This is inverted: true means the client is not connected, which
								// search treats as an error.
								return !clientConnect.IsConnected;
						}
				}

				public bool isVisible
				{
						get
						{
								return this.peopleChat.Count == 0 ? false : true;
						}
				}
				public bool Enable { get; set; }
				public bool MesEnable
				{
						get
						{
								return !Enable;
						}
				}
				public string Message { get; set; }
				public bool SearchEnable
				{
						get
						{
								// The backing field is checked for null before Length is read. The
								// name needs at least four characters and input must be enabled,
								// so "abc" gives false and "abcd" gives true.
								if (this.username != null)
								{
										if (this.Username.Length > 3 && this.Enable)
												return true;
								}
								return false;
						}
				}

				public bool empty
				{
						get
						{
								return !this.isVisible;
						}
				}

				private string username { get; set; }
				public string Username
				{
						get { return this.username; }
						set
						{
								this.username = value;
								// Only SearchEnable is raised, since it is the only derived value
								// that depends on the name.
								this.OnPropertyChanged("SearchEnable");
						}
				}

				public List<PersonAppModel> peopleChat { get; set; }

				private void changePage<T>() where T : Xamarin.Forms.Page, new()
				{
						MessageProccess.FrontUpdate -= RecieveMessges;
						FindUserViewModel.back = null;
						ChangePage<T>.ChangePageTo(false, 2000, "", "#888", "#222");
				}

				private void search()
				{
						if (SearchEnable)
								if (this.Connection)
								{
										showErr();
								}
								else
								{
										// Input stays disabled until showErr, UserResault or
										// ShowResault calls setProperty(true).
										setProperty(false);
										setMessage("Fetching data...");
										IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.Allusers);
										order.setData(OrderType.userId, this.lastPage.userID.ToString());
										order.setData(OrderType.keyword, this.Username);
										bool sent = clientConnect.SendOrder(order);
										if (!sent)
												showErr();
										else
										{
												// The reminder is armed with 7000 after a successful
												// send. If it fires, ResRemeinder shows the
												// no-answer notice.
												reminder.remeind += ResRemeinder;
												reminder.setRemeinder(7000, true);
										}
								}
				}


				private async void StartChat(int userid)
				{
						// An entry may match on its local ID or its server ID. SingleOrDefault
						// throws if more than one entry matches.
						var person = this.peopleChat.SingleOrDefault(m => m.person.ID == userid || m.person.serverID == userid);

						if (person != null)
						{
								person.person.ID = userid;
								var newP = await person.person.addRecievedPerson(person.person);
								if (newP != null)
								{
										SendRecieveMessage.UsertoChat = newP;
										this.changePage<ChatViewModel>();
								}
								else
								{
										showErr("Some error occured!");
								}
						}
						else
						{
								showErr("User is not avalable!");
						}
				}


				private void showErr(string mes = "Connection Faild!")
				{
						// The alert is queued on the UI thread because showErr can run from reply
						// handlers. Input is re-enabled without waiting for the alert to close.
						Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.DisplayAlert("Error!", mes, "OK"); });
						this.setProperty(true);
				}
				private void setProperty(bool enable)
				{
						Enable = enable;
						this.OnPropertyChanged("Enable");
						this.OnPropertyChanged("SearchEnable");
						this.OnPropertyChanged("MesEnable");
				}
				private void setMessage(string message)
				{
						Message = message;
						this.OnPropertyChanged("Message");
						this.OnPropertyChanged("MesEnable");
				}

                public event PropertyChangedEventHandler PropertyChanged;
                private void OnPropertyChanged(string propertyName = null)
                {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                /// <summary>
                /// The message is shown with input disabled for one second, then input is enabled
                /// again.
                /// </summary>
                private async void ShowResault(string mes)
				{
						this.setProperty(false);
						this.setMessage(mes);
						await Task.Delay(1000);
						this.setProperty(true);
				}

				private void UserResault(List<LanriRa.Models.DB.Person> persons)
				{
						// With null, the current list is kept and only input is re-enabled. With
						// an empty list, the results are cleared and the empty state shows.
						reminder.Cancellation();
                        if(persons != null)
                        {
							if (persons.Count != 0)
								this.peopleChat = persons.Select(p => new PersonAppModel() { person = p, source = PersonAppModel.getImageSource(p) }).ToList();
							else
								this.peopleChat = new List<PersonAppModel>();

							this.OnPropertyChanged("peopleChat");
							this.OnPropertyChanged("empty");
							this.OnPropertyChanged("isVisible");
						}
						this.setProperty(true);

				}

				private void RecieveMessges(IOrderModelReturn order)
				{

						// A failure flag ends the wait, but processing does not stop. If the order
						// type is also Allusers, the user field is still parsed.
						if (order.Order[OrderType.goodOrBad] == "F")
						{
								this.UserResault(null);
						}


						if (order.OrderType == OrderType.Allusers)
						{
								try
								{
										List<LanriRa.Models.DB.Person> users = JasonModels<List<LanriRa.Models.DB.Person>>.toModel(order.Order[OrderType.User]);
										this.UserResault(users);
								}
								catch
								{
										// An unreadable result ends the wait as a failed one.
										this.UserResault(null);
								}
						}
				}

				private void ResRemeinder()
				{
						ShowResault("No Answer Recieved!");
				}

				/// <summary>
				/// This field initializer runs before the constructor body and reads one stored
				/// entry from index 0. Its userID goes into every search order.
				/// </summary>
				private LastPage lastPage = new LastPage().ReadList(0, 1)[0];
				private Remeinder reminder = new Remeinder();
		}
}
