/*
 * Keeps one shared registry of TCP listener models and starts or stops them. setNewListener wraps
 * a config's EndPoint in an unstarted TcpListener and registers it. startListen starts the socket,
 * gives it a fresh cancellation source, subscribes the caller's new-client handler and hands the
 * model to the inherited waitingForClient loop. stopListen cancels the model, stops it and
 * unregisters it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunicationLib.Parent;
using System.Net.Sockets;
using CommunicationLib.Model;
using CommunicationLib.Log;
using CommunicationLib.Error;
using System.Net;

namespace CommunicationLib.TCP
{
    public class TCPListener : WaitingforClient, IListener<ITCPListenerModel>
    {
        /// <summary>
        /// The only instance, created with the class; callers reach it through getListenerClass
        /// because the constructor is private.
        /// </summary>
        private static IListener<ITCPListenerModel> Listener { get; set; } = new TCPListener();

        private TCPListener()
        {
        }

        public static IListener<ITCPListenerModel> getListenerClass()
        {
            return Listener;
        }

        private IErrorWriter errorWriter { get; set; } = new ErrorWriter();
        public List<ITCPListenerModel> tCPListeners { get; set; } = new List<ITCPListenerModel>();
        public List<ITCPListenerModel> getAllListener()
        {
            // A shallow copy: callers can change the returned list without touching the registry,
            // but the models themselves are shared.
            List<ITCPListenerModel> copy = new List<ITCPListenerModel>();
            copy.AddRange(this.tCPListeners);
            return copy;
        }
        public int getCountListeners()
        {
            return tCPListeners.Count;
        }
        public ITCPListenerModel setNewListener(IConfigConnection _config)
        {
            ITCPListenerModel listener = new tcpListenerModel()
            {
                config = _config,
                isListen = false,
                Listener = new TcpListener(_config.EndPoint),
                tcpClients = new List<TcpClient>()
            };
            tCPListeners.Add(listener);
            return listener;
        }
        public List<ITCPListenerModel> setNewListener(List<IConfigConnection> _config)
        {
            List<ITCPListenerModel> listeners = new List<ITCPListenerModel>();
            _config.ForEach(m =>
            {
                listeners.Add(setNewListener(m));
            });
            return listeners;
        }
        public delegate void newClientFunc(object sender, IEvent e);

        public bool startListen(ITCPListenerModel Listener, newClientFunc clientFunc)
        {

            try
            {
                // An already-listening model is left alone and false is returned, so the handler
                // is not subscribed twice.
                if (!Listener.isListen)
                {
                    Listener.Listener.Start();
                    // The cancellation source and isListen must be set before the accept loop
                    // starts, because the loop tests isListen and reads the token.
                    Listener.cancellation = new CancellationTokenSource();
                    Listener.isListen = true;
                    Listener.newClient += new Action<object, IEvent>(clientFunc);
                    // waitingForClient is async void, so it returns at its first await and this
                    // call does not block.
                    waitingForClient(Listener, errorWriter);
                    return Listener.isListen;
                }
            }
            catch
            {
                // A model whose socket fails to start is dropped from the registry.
                if (Listener != null) tCPListeners.Remove(Listener);
                return Listener.isListen = false;
            }
            return false;
        }
        public bool stopListen(ITCPListenerModel Listener)
        {
            try
            {
                // Cancelling first lets the accept loop see the cancellation and end once Stop
                // makes its pending accept fail, instead of looping on.
                Listener.cancellation.Cancel();
                Listener.Listener.Stop();
                Listener.resetEvent();
                Listener.isListen = false;
            }
            catch
            {
                Listener.isListen = true;
            }
            // The model is unregistered even when stopping threw; in that case it is still
            // reported as listening.
            if (Listener != null) tCPListeners.Remove(Listener);
            return Listener.isListen;
        }

        public List<bool> startListenAll(newClientFunc clientFunc)
        {
            for (int i = 0; i < tCPListeners.Count; i++)
            {
                startListen(tCPListeners[i], clientFunc);
            }
            return tCPListeners.Select(m => m.isListen).ToList();
        }
        public List<bool> stopListenAll()
        {
            // Backwards, because stopListen removes each listener from the list.
            for (int i = tCPListeners.Count - 1; i >= 0; i--)
            {
                stopListen(tCPListeners[i]);
            }
            // The registry is emptied before the flags are read, so the returned list is always
            // empty.
            tCPListeners = new List<ITCPListenerModel>();
            return tCPListeners.Select(m => m.isListen).ToList();
        }

        public void removeListener(ITCPListenerModel Listener)
        {
            tCPListeners.Remove(Listener);
        }
    }
}
