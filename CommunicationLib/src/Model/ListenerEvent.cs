/*
 * Event argument for a listener; it marks itself with eventType.Listener and carries the remote
 * and local connection configurations, while Index is left for the caller to set.
 */
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Model
{
    public class ListenerEvent : EventArgs, IEvent
    {
        public int Index { get; set; }
        public eventType type { get; private set; } = eventType.Listener;
        public IConfigConnection From { get; set; }
        public IConfigConnection Local { get; set; }

        public static ListenerEvent setEvent(IConfigConnection sender, IConfigConnection receiver)
        {
            ListenerEvent content = new ListenerEvent();
            content.From = sender;
            content.Local = receiver;
            return content;
        }
        private ListenerEvent()
        {

        }
    }
}
