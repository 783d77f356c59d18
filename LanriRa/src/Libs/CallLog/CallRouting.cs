/*
 * Keeps one shared routing table that pairs two peers, so that traffic from one side can be sent
 * on to the other. There are two separate stores. One is a list of CallRoutingModel pairs matched
 * by IP string and port. The other is a dictionary keyed by endpoint, whose value holds the
 * partner endpoint and the local and public ports learned later. The Set methods build pairs from
 * two client models, the find methods return the partner and refresh lastSave, and the Remove
 * methods drop pairs. Two loops started by the constructor purge stale entries while
 * ConnectionSetup reports a listener. Both stores are only touched under a lock on that store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace LanriRa.Libs.CallLog
{
    public class CallRouting
    {
        /// <summary>
        /// The single instance, created lazily by getClass.
        /// </summary>
        private static CallRouting callRouting { get; set; }
        private List<CallRoutingModel> source = new List<CallRoutingModel>();
        /// <summary>
        /// dicSource is assigned before the cleanup loops start, because removeLogDic locks and
        /// scans it.
        /// </summary>
        private CallRouting()
        {
            dicSource = new Dictionary<IPEndPoint, CallRoutingModelOn>();
            removeLog();
            removeLogDic();
        }
        /// <summary>
        /// Creating the instance on the first call also starts both cleanup loops.
        /// </summary>
        public static CallRouting getClass()
        {
            if (callRouting == null)
            {

                callRouting = new CallRouting();
            }
            return callRouting;
        }
        private async void removeLog()
        {
            await Task.Run(async () =>
            {
                var connectionSetup = SharedCode.ConnectionSetup.getClass();
                // The loop ends once isListener is false, and this class never starts it again.
                while (connectionSetup.isListener)
                {
                    try
                    {
                        // For example, a pair saved at t=0 is checked at t=13.1; 13.1 > 13, so it
                        // is dropped unless findRout refreshed it in between.
                        await Task.Delay(13100);
                        lock (source)
                        {
                            // ToList copies the matches, so removing from source does not change
                            // the sequence being enumerated.
                            var logs = source.Where(m => (DateTime.Now.Subtract(m.lastSave).TotalSeconds > 13)).ToList();
                            logs.ForEach(log =>
                            {
                                source.Remove(log);


                            });
                        }
                    }
                    catch
                    {

                    }

                }
            });


        }
        /// <summary>
        /// isOneSide is true when the match is the OneSide endpoint and false when it is the OtherSide,
        /// which tells the caller which side to answer with.
        /// </summary>
        private (CallRoutingModel model, bool isOneSide) findModel(string ip, int port)
        {
            var isOneSide = true;
            // Takes the first pair where either side has this ip and port; the second test below
            // tells which side matched.
            var rout = source.FirstOrDefault(m => ((m.OneSideIP == ip && m.OneSidePort == port) || (m.OtherSideIP == ip && m.OtherSidePort == port)));
            if (rout != null)
                if (rout.OtherSideIP == ip && rout.OtherSidePort == port)
                {
                    isOneSide = false;

                }
            return (rout, isOneSide);
        }
        public IPEndPoint findRout(string ip, int port, int lport)
        {
            lock (source)
            {
                var rout = findModel(ip, port);
                if (rout.model == null)
                    rout = findModel(ip, lport);
                IPEndPoint result = null;
                if (rout.model != null)
                {
                    if (!rout.isOneSide)
                    {
                        rout.model.OtherSidePort = port;
                        result = new IPEndPoint(IPAddress.Parse(rout.model.OneSideIP), rout.model.OneSidePort);

                    }
                    else
                    {
                        rout.model.OneSidePort = port;
                        result = new IPEndPoint(IPAddress.Parse(rout.model.OtherSideIP), rout.model.OtherSidePort);

                    }
                    // The refresh keeps the pair from being purged by removeLog.
                    rout.model.lastSave = DateTime.Now;

                }
                else
                {

                }
                return result;
            }
        }
        public IPEndPoint SetRout(IPEndPoint side)
        {
            return null;
        }
        /// <summary>
        /// Does nothing if either client's ip and Memory value, used here as the port, already
        /// matches a pair.
        /// </summary>
        public void SetRout(CommunicationLib.Parent.ITCPClientModel cl1, CommunicationLib.Parent.ITCPClientModel cl2)
        {
            lock (source)
            {
                if (findModel(cl1.config.ip, cl1.Memory).model != null) return;
                if (findModel(cl2.config.ip, cl2.Memory).model != null) return;
                var model = new CallRoutingModel()
                {
                    OneSideIP = cl1.config.ip,
                    OneSidePort = cl1.Memory,
                    OtherSideIP = cl2.config.ip,
                    OtherSidePort = cl2.Memory,
                    lastSave = DateTime.Now,

                };
                source.Add(model);
            }
        }
        /// <summary>
        /// Both lookups may find the same pair; the second then finds nothing for it.
        /// </summary>
        public void RemoveRout(CommunicationLib.Parent.ITCPClientModel cl1, CommunicationLib.Parent.ITCPClientModel cl2)
        {
            lock (source)
            {
                var rout = findModel(cl1.config.ip, cl1.Memory);

                if (rout.model != null)
                {
                    source.Remove(rout.model);

                }
                rout = findModel(cl2.config.ip, cl2.Memory);

                if (rout.model != null)
                {
                    source.Remove(rout.model);

                }

            }
        }
        //********dicionary
        private Dictionary<IPEndPoint, CallRoutingModelOn> dicSource;
        /// <summary>
        /// Runs on the same 13.1 s cycle, but an entry is dropped only after 360 * 10 = 3600 s
        /// without a refresh.
        /// </summary>
        private void removeLogDic()
        {
            Task.Run(async () =>
            {
                var connectionSetup = SharedCode.ConnectionSetup.getClass();
                while (connectionSetup.isListener)
                {
                    try
                    {
                        await Task.Delay(13100);
                        lock (dicSource)
                        {
                            var logs = dicSource.Where(m => (DateTime.Now.Subtract(m.Value.lastSave).TotalSeconds > 360 * 10)).ToList();
                            foreach (var x in logs)
                            {
                                try
                                {
                                    dicSource.Remove(x.Key);
                                }
                                catch
                                {

                                }

                            }
                        }
                    }
                    catch
                    {

                    }

                }
            });


        }

        /// <summary>
        /// Returns null when there is no entry, no local port is known yet, or the public port for
        /// this peer has not been learned. Once learned, the entry gets a new endpoint with that
        /// port and the lookup is not repeated.
        /// </summary>
        public IPEndPoint findRoutDic(IPEndPoint side)
        {
            lock (dicSource)
            {
                CallRoutingModelOn rout = null;
                try
                {
                    // A missing key makes the indexer throw; this is caught and rout stays null.
                    // IPEndPoint keys compare by address and port.
                    rout = dicSource[side];
                }
                catch
                {

                }

                if (rout == null) return null;
                // myLocalPort stays -1 until findRoutDicWithLocalPort has re-keyed the sender's
                // entry.
                if (rout.myLocalPort == -1) return null;
                if (!rout.isPublicPort)
                {
                    // Finds the partner's own entry: it points back at the sender's address and
                    // has recorded a local port equal to the port held here. Example: A local 5000
                    // and B local 6000. B is re-keyed with public port 40000, so its myLocalPort
                    // is 6000. A's entry points at B:6000, so B's entry matches and A's endPoint
                    // becomes B:40000.
                    var publicRout = dicSource.Values.FirstOrDefault(m => (m.endPoint.Address.ToString() == side.Address.ToString() && m.myLocalPort == rout.endPoint.Port));
                    if (publicRout != null && publicRout.myPublicPort != -1)
                    {
                        rout.endPoint = new IPEndPoint(rout.endPoint.Address, publicRout.myPublicPort);
                        rout.isPublicPort = true;
                    }
                    else return null;
                }
                rout.lastSave = DateTime.Now;
                return rout.endPoint;
            }
        }
        /// <summary>
        /// Moves the entry stored under the local port to the sender's current port and records
        /// both ports. The caller's endpoint becomes the new key and keeps its own port; the method
        /// always returns null.
        /// </summary>
        public IPEndPoint findRoutDicWithLocalPort(IPEndPoint side, int lport)
        {
            lock (dicSource)
            {
                CallRoutingModelOn rout = null;
                var publicPort=side.Port;
                // The entry is stored under the local-port key, so side is switched to lport for
                // the lookup.
                side.Port = lport;
                try
                {
                    rout = dicSource[side];
                }
                catch
                {
                   // Restores the caller's port before returning on a miss.
                   side.Port = publicPort;
                   return null;
                }
                try
                {
                    // Removal uses the lport key; side is then set back to the public port and
                    // becomes the new key.
                    dicSource.Remove(side);
                    side.Port = publicPort;
                    rout.myLocalPort = lport;
                    rout.myPublicPort = publicPort;
                    dicSource[side] = rout;
                }
                catch
                {

                }
                rout.lastSave = DateTime.Now;

                return null;
            }
        }
        /// <summary>
        /// Clearing both clients first also removes entries already re-keyed to public ports. The
        /// nested lock is re-entrant. Each client's address and Memory value then maps to the other
        /// client.
        /// </summary>
        public void SetRoutDic(CommunicationLib.Parent.ITCPClientModel cl1, CommunicationLib.Parent.ITCPClientModel cl2)
        {
            lock (dicSource)
            {

                RemoveRoutDic(cl1, cl2);
                IPEndPoint one = new IPEndPoint(cl1.config.EndPoint.Address, cl1.Memory);
                IPEndPoint other = new IPEndPoint(cl2.config.EndPoint.Address, cl2.Memory);
                var modelOne = new CallRoutingModelOn() { endPoint = other, lastSave = DateTime.Now };
                var modelOther = new CallRoutingModelOn() { endPoint = one, lastSave = DateTime.Now };
                try
                {
                    // These keys are normally gone after RemoveRoutDic; the checks keep Add below
                    // from throwing on a duplicate key.
                    if (dicSource.ContainsKey(one))
                        dicSource.Remove(one);
                }
                catch
                {

                }
                try
                {
                    if (dicSource.ContainsKey(other))
                        dicSource.Remove(other);
                }
                catch
                {

                }

                dicSource.Add(one, modelOne);
                dicSource.Add(other, modelOther);

            }
        }
        public void RemoveRoutDic(CommunicationLib.Parent.ITCPClientModel cl1, CommunicationLib.Parent.ITCPClientModel cl2)
        {
            lock (dicSource)
            {
                try
                {
                    var one = new IPEndPoint(cl1.config.EndPoint.Address, cl1.Memory);
                    if (dicSource.ContainsKey(one))
                    {
                        try
                        {
                            dicSource.Remove(one);
                        }
                        catch
                        {
                            ;
                        }

                    }

                }
                catch
                {

                }
                try
                {

                    var other = new IPEndPoint(cl2.config.EndPoint.Address, cl2.Memory);
                    if (dicSource.ContainsKey( other))
                    {
                        try
                        {
                            dicSource.Remove(other);
                        }
                        catch
                        {
                            ;
                        }

                    }

                }
                catch
                {

                }

               try
                {
                    // Catches entries re-keyed by findRoutDicWithLocalPort: their key holds the
                    // public port, but myLocalPort still equals the client's Memory value.
                    var rout = dicSource.Where(m => (m.Key.Address.ToString() == cl1.config.EndPoint.Address.ToString() && m.Value.myLocalPort == cl1.Memory) || (m.Key.Address.ToString() == cl2.config.EndPoint.Address.ToString() && m.Value.myLocalPort == cl2.Memory)).ToList();
                    foreach (var x in rout)
                    {
                        try
                        {
                            dicSource.Remove(x.Key);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }
            }
        }
    }
    /// <summary>
    /// One dictionary value. endPoint is the partner; -1 ports are not yet learned; isPublicPort is
    /// set once endPoint has switched to the partner's public port.
    /// </summary>
    public class CallRoutingModelOn
    {
        public IPEndPoint endPoint { get; set; }

        public int myLocalPort { get; set; } = -1;
        public int myPublicPort { get; set; } = -1;
        public bool isPublicPort { get; set; }
       
        public DateTime lastSave { get; set; }
    }
    /// <summary>
    /// One list pair; findRout overwrites either port with the port last observed from that side.
    /// </summary>
    public class CallRoutingModel
    {
        public string OneSideIP { get; set; }
        public int OneSidePort { get; set; }
        public string OtherSideIP { get; set; }
        public int OtherSidePort { get; set; }
        public DateTime lastSave { get; set; }
       
    }
}
