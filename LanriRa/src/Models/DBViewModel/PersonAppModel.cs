/*
 * Builds the contact list rows. ReadAllUsersApp pairs each contact with its last message, unseen
 * count and avatar, skips contacts without message text, and sorts the rows newest first. The row
 * properties then derive the unread highlight, a short preview of the last message, its time and
 * the contact's online state from the stored Person and RecievedMessage. Setting _Unseen updates
 * the count and passes a null-name change notification to RunFuncOnDelay.run with a 500 delay
 * argument, so bindings re-read every property. Setting Unseen directly does not notify.
 */
using LanriRa.Libs;
using LanriRa.Models.DB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace LanriRa.Models.DBViewModel
{
    public class PersonAppModel : INotifyPropertyChanged
    {
        public Person person { get; set; }
        public RecievedMessage RecievedMessage { get; set; }
        
        #region have Notification so on rebuild objects these count cloud variable change 
        public int Unseen { get; set; }
        public int _Unseen { get { return Unseen; } set { Unseen = value; RunFuncOnDelay.run(() => OnPropertyChanged(), true, 500); } }
        /// <summary>
        /// True when there are unseen messages, false when the count is zero.
        /// </summary>
        public bool isSeen { get { return Unseen == 0 ? false : true; } }
        public Color Color
        {
            get
            {
                if (Unseen > 0)
                    return Color.CornflowerBlue;
                else
                    return Color.Transparent;
            }
        }
        public string LastMessage
        {
            get
            {
                // The prefix is "me: " for sent messages, otherwise the contact's name. Replies
                // and plain text are cut to 12 characters, files show the media type name and
                // calls just "Call". Example: a sent "Hello there everyone" in state Seen gives
                // "me: Hello there ... (Seen)".
                string text = RecievedMessage.Message;
                string me = RecievedMessage.sendType == SendType.Sended ? "me: " : person.UserName + ": ";
                int maxlen = 12;
                if (RecievedMessage.mediaType == MediaType.Reply)
                {
                    ReplyModel reply = ReplyModel.toModel(text);
                    return me + setStringLength(reply.MainMessage, maxlen);
                }
                else if (RecievedMessage.mediaType.ToString().Contains("File"))
                {
                    return $"{me}{RecievedMessage.mediaType.ToString()}";
                }
                else if (RecievedMessage.mediaType.ToString().Contains("Call"))
                {
                    return $"{me}Call";
                }
                else
                {
                    var deliverytxt = RecievedMessage.sendType == SendType.Sended ? $"({RecievedMessage.deliveryType})" : "";
                    return me + setStringLength(text, maxlen) + " " + deliverytxt;
                }
            }
        }
        public string Time
        {
            get
            {
                DateTime dt = RecievedMessage.RecieveTime;
                dt = dt.ToLocalTime();
                // Local time on a 12-hour clock with the AM/PM designator.
                return dt.ToString("hh:mm tt");
            }
        }
        public string State
        {
            get
            {
                switch (person.userState)
                {
                    case UserState.WaitForApprove:
                        return "Waiting...";
                    case UserState.Offline:
                        // DateTime.MinValue means no last-online time is stored, so the plain word
                        // is shown; otherwise the local day, abbreviated month and 24-hour time
                        // are shown.
                        if (person.LastOnline != DateTime.MinValue)
                        {
                            DateTime dt = person.LastOnline;
                            dt = dt.ToLocalTime();
                            return dt.ToString("dd.MMM HH:mm");
                        }
                        else
                            return "Offline";
                    default:
                        return person.userState.ToString();
                }
            }
        }
        public ImageSource source { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string pname = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pname));
        }

        #endregion
        #region Func
        /// <summary>
        /// Runs one ReadLastMessage and one CountUnseens query per contact; contacts whose last
        /// message is missing or has null text get no row.
        /// </summary>
        public List<PersonAppModel> ReadAllUsersApp()
        {
            List<PersonAppModel> people = new List<PersonAppModel>();
            var messageTable = new RecievedMessage();
            var all = new Person().ReadAllUsersApp();
            all.ForEach(contact =>
            {
                var Lastmess = messageTable.ReadLastMessage(contact.ID);
                if (Lastmess != null)
                    if (Lastmess.Message != null)
                    {
                        var model = new PersonAppModel()
                        {
                            person = contact,
                            source = getImageSource(contact),
                            Unseen = messageTable.CountUnseens(contact.ID),
                            RecievedMessage = Lastmess
                        };
                        people.Add(model);
                    }
            });
            // Sorted by the last message's stored time, most recent first.
            return people.OrderByDescending(m => m.RecievedMessage.RecieveTime).ToList();
        }
        public static ImageSource getImageSource(Person p)
        {
            string img = "";
            // Maps Sex to an embedded resource image name, which ImageSource.FromResource resolves
            // when the image loads.
            switch (p.Sex)
            {
                case Sex.Female:
                    img = "Female.png";
                    break;
                case Sex.Male:
                    img = "Male.png";
                    break;

                case Sex.Neutral:
                    img = "Neutral.png";
                    break;
                case Sex.Unknowen:
                    img = "Unknowen.png";
                    break;
            }
            return ImageSource.FromResource(img);
        }
        static string setStringLength(string txt, int len)
        {
            // Only the platform newline sequence is replaced with a space before measuring. Longer
            // text keeps its first len characters followed by "...", so the result can be len + 3
            // characters long.
            txt = txt.Replace(Environment.NewLine, " ");
            if (txt.Length > len)
            {
                txt = txt.Substring(0, len) + "...";
            }
            return txt;
        }

        #endregion
    }
}
