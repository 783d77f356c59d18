/*
 * Lets the user pick one of the local IP addresses and a port, then starts a text TCP listener on
 * them. The constructor refreshes the address list, then inspects existing listeners: an idle one
 * is restarted with its own IP and port, a listening one sends the user straight to the server
 * page, and with none the controls are enabled. start() disables the controls and hands
 * StartListening to cr. StartListening subscribes a one-shot result handler before starting to
 * listen. A success stores a "Server" LastPage row and navigates; a failure clears that table,
 * stops cr and shows an error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using CommunicationLibNF.IPs;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using Xamarin.Forms;

namespace LanriRa.ViewModels {
	public class ServerSetupModel : INotifyPropertyChanged {
		#region Command
		public Command Back => new Command(() => { ChangePage<ClientOrServerViewModel>.ChangePageTo(false, 2000, "", "#888", "#222"); });
		public Command Refresh => new Command(() => refresh());
		public Command Start => new Command(() => start());
		/// <summary>
		/// The action sheet returns the chosen text, which is matched back to an address through
		/// ToString; null or "Cancel" keeps the current selection.
		/// </summary>
		public Command showIPs => new Command(async () => {
			string chosenIp = await Application.Current.MainPage.DisplayActionSheet("Select an IP :", "Cancel", null, IPs.Select(m => m.ToString()).ToArray());
			if(chosenIp != null && chosenIp != "Cancel") {
				IPselected = IPs.FirstOrDefault(m => m.ToString() == chosenIp);
				OnPropertyChanged("IPselected");
			}
		});
		#endregion
		#region Data
		string Message { get; set; }
		public string message {
			get {
				return Message;
			}
			set {
				Message = value;
				OnPropertyChanged("message");
			}
		}
		bool enable { get; set; }
		public bool Enable {
			get {
				return enable;
			}
			set {
				enable = value;
				OnPropertyChanged("Enable");
				OnPropertyChanged("Visibel");
			}
		}
		/// <summary>
		/// Always the inverse of Enable, which is why the Enable setter raises change events for
		/// both names.
		/// </summary>
		public bool Visibel => !enable;
		public List<IPAddress> IPs { get; set; }
		public IPAddress IPselected { get; set; }
		public int Port { get; set; }
		#endregion
		#region Event
		ConnectionResaults cr = ConnectionResaults.getClass();
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		public ServerSetupModel() {
			refresh();

			List<ITCPListenerModel> listeners = TCPListener.getListenerClass().getAllListener();

			if(listeners.Count != 0) {
				if(!listeners[0].isListen) {
					ITCPListenerModel listener = listeners[0];
					IPselected = IPAddress.Parse(listener.config.ip);
					Port = listener.config.port;

					// The idle listener is taken out of the listener list before start() reuses
					// its IP and port.
					TCPListener.getListenerClass().removeListener(listener);
					start();
				} else
					ChangePage<ServerViewModel>.ChangePageTo(true, 300, "", "#888", "#222");
			} else {
				Enable = true;
			}
		}


		void refresh() {
			// Disables the controls while the list reloads; the second call re-enables them after
			// 50 ms.
			setMessage("Please Wait...", false, 50);
			IPs = getLocalips.ip;
			if(IPs.Count > 0)
				IPselected = IPs[0];
			Port = 8020;
			OnPropertyChanged("IPs");
			OnPropertyChanged("IPselected");
			OnPropertyChanged("Port");
			setMessage("Please Wait...", true, 50);
		}

		void start() {
			// Does nothing if no local address was found or the port is not positive.
			if(IPselected != null && Port > 0) {
				message = "Starting Serivce...";
				Enable = false;

				cr.SetupSubs(StartListening, true, true);
			}
		}

		void OnPropertyChanged(string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		void StartListening() {
			SetupAnswer();
			var connectionconfig = ConfigTCP.setConfig(IPselected.ToString(), Port, eventType.Listener, ConnectionType.Text);
			ConnectionSetup.getClass().ListenFunction(connectionconfig, true);
		}


		async void setMessage(string mes, bool hide, int wait = 50) {
			// Showing a message disables the controls at once; hiding re-enables them only after
			// the delay, so the message stays visible for at least that long, and only if no other
			// message (a start begun meanwhile) replaced it.
			if(!hide) Enable = hide;

			message = mes;
			await Task.Delay(wait);

			if(hide && message == mes) Enable = hide;
		}

		async void ChangePage() {
			LastPage lastPage = new LastPage() { Page = "Server", IPServer = IPselected.ToString(), PortServer = Port };
			// Clearing the table before adding keeps a single LastPage row.
			await lastPage.DeleteAllTable();
			await lastPage.Add(false);

			setMessage("Done!", false, 50);
			ChangePage<ServerViewModel>.ChangePageTo(true, 300, "", "#888", "#222");
		}

		async void Stop() {
			await new LastPage().DeleteAllTable();

			cr.StopWorking(true, false);

			// The error stays up for 2000 ms before the controls come back.
			setMessage("Error: Port is not free!", true, 2000);
		}

		void SetupAnswer() {
			setMessage("Waiting for Resault...", false, 50);

			// Declared as null first so the lambda can refer to itself and unsubscribe, so it
			// handles only one result.
			Action<IListener<ITCPListenerModel>, bool> resault = null;
			resault = (listener, res) => {
				if(res) {
					ChangePage();
				} else {
					Stop();
				}


				cr.ListenerResault -= resault;
			};

			cr.ListenerResault += resault;
		}
	}
}
