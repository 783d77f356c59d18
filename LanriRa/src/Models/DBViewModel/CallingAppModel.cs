/*
 * Exposes the state of the current call to a Xamarin.Forms call screen. Most properties read live
 * from the CallFunctions singleton (CallDetail, CurrentCallMessage), from StateApp or from the
 * Android audio mode, so their values follow those objects. The Accept, Decline and End commands
 * forward to CallFunctions together with the ClientConnect singleton. getCallModel builds a fresh
 * instance filled with the other party's Person and avatar. ChnageG is the only member that raises
 * PropertyChanged, and it passes a null name, which tells bindings to re-read every property.
 */
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using Xamarin.Forms;

namespace LanriRa.Models.DBViewModel
{
    using System;
    using System.ComponentModel;

    public class CallingAppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Write-only switch: setting it stores the value into EndCall and then notifies, so
        /// TopMessage and the other bound values are re-read together.
        /// </summary>
        public bool ChnageG
        {
            set
            {
                EndCall = value;
                OnPropertyChanged();
            }
        }
        public bool EndCall { get; set; }
        public bool Answering { get { return !Outgoing; } }
        public bool Outgoing
        {
            get
            {
                // True only while the call detail reports Ongoing; Answering is its negation, so
                // every other answer type (Waiting, Busy, IncomingCalling and so on) counts as
                // answering.
                if (callModel.answerType == AnswerType.Ongoing)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Set only by getCallModel when the call detail is IncomingCalling; Calling is its
        /// negation.
        /// </summary>
        public bool Incomeing { get; set; }
        public bool Calling { get { return !Incomeing; } }
        /// <summary>
        /// The end button: an outgoing call can be ended at once, an incoming one once accepted.
        /// </summary>
        public bool CanEnd { get { return Calling || Outgoing; } }
        /// <summary>
        /// Each get builds a new Command; Accept passes the connection's lastPage to BeginCall.
        /// </summary>
        public Command Accept { get { return new Command(() => CallFunctions.GetClass().BeginCall(ClientConnect.getClass(), ClientConnect.getClass().lastPage)); } }
        public Command Decline { get { return new Command(() => CallFunctions.GetClass().DeclineCall(ClientConnect.getClass())); } }
        public Command End
        {
            get
            {
                return new Command(() =>
                {
                    var call = CallFunctions.GetClass();
                    // The calling code and both user ids are read from the CallFunctions instance
                    // when the command runs, not when the command was created.
                    call.EndCall(ClientConnect.getClass(), call.CallingCode, call.CalledUserId, call.CallerUserId);
                });
            }
        }
        public string UserName { get { return person.UserName; } }
        public string TopMessage
        {
            get
            {
                // Checks run in this order: ending, no call detail, busy, connection still
                // waiting, then the answer type's enum name.
                if (EndCall)
                    return "Ending the call";
                else if (callModel == null)
                    return "";
                else if (callModel.answerType == AnswerType.Busy)
                    return "User is busy!";
                else if (ConnectionSetup.getClass().answerType == AnswerType.Waiting)
                    return "Connecting...";
                else
                    return callModel.answerType.ToString();
            }
        }
        public bool muted { get { return StateApp.UserMuteState; } }
        public bool RemovingDeviceAudio
        {
            get
            {
                // On WPF the device audio mode is never queried; elsewhere true means the Android
                // audio mode is InCommunication.
                if (StateApp.platform == "WPF")
                    return false;
                else
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'AndroidStateApp' is unsupported on: 'windows'
                    return AndroidStateApp.DeviceStateMode == Android.Media.Mode.InCommunication;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'AndroidStateApp' is unsupported on: 'windows'
            }
        }
        public string time
        {
            get
            {
                // Empty unless a call is ongoing; otherwise the time elapsed since StartTime, e.g.
                // 1 h 2 min 5 s gives 01:02:05.
                if (callModel == null) return "";
                if (callModel.answerType != AnswerType.Ongoing) return "";
                return (DateTime.Now.Subtract(callModel.StartTime)).ToString(@"hh\:mm\:ss");
            }
        }
        public RecievedMessage recievedMessage { get { return CallFunctions.GetClass().CurrentCallMessage; } }
        public CallModel callModel { get { return CallFunctions.GetClass().CallDetail; } }
        public Person person { get; set; }
        public ImageSource source { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string pname = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pname));
        }
        /// <summary>
        /// Ignores the current instance and returns a new one; the other party is read from the
        /// current call message's fk_userReciever_rm_id. Any exception on the way yields null
        /// instead of a partly filled model.
        /// </summary>
        public CallingAppModel getCallModel()
        {
            try
            {
                var model = new CallingAppModel();
                model.person = new Person().Read(model.recievedMessage.fk_userReciever_rm_id);
                model.source = PersonAppModel.getImageSource(model.person);
                if (model.callModel.answerType == AnswerType.IncomingCalling)
                {
                    model.Incomeing = true;
                }
                return model;
            }
            catch
            {
                return null;
            }
        }
    }
}
