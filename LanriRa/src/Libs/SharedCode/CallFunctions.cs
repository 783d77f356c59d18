/*
 * Holds the single process-wide state of one audio call and moves it through its stages. MakeCall
 * or IncommingCall saves a call record with RecievedMessage.Add and sets CallingCode, which makes
 * OnCall true. They also start the CallEnd reminder, which calls CheckEndCall every 4 s to resend
 * the request or end an unanswered call. Answers arrive through SetDeliveryCall, which lets the
 * stored AnswerType only move forward (except Busy). BeginCall (callee) or StartCall (caller)
 * opens UDP on the TCP client's local port. EndCall updates the record and resets the ids. Sounds,
 * service text and display changes go out as MessagingCenter messages.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using LanriRa.Models;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace LanriRa.Libs.SharedCode
{
    public class CallFunctions
    {
        /// <summary>
        /// All three ids are -1 when no call is set up; EndCall resets them to that value.
        /// </summary>
        public int CalledUserId { get; set; } = -1;
        public int CalledLocalUserId { get; set; } = -1;
        public int CallerUserId { get; set; } = -1;

        /// <summary>
        /// Private, so the static instance returned by GetClass is the only one.
        /// </summary>
        private CallFunctions()
        {
            CallEnd = new Remeinder();
            TimeUpdate = new Remeinder();
        }
        public event Action EndCallEvent = null;
        public event Action UpdateTime = null;
        /// <summary>
        /// Depends only on CallingCode. It becomes true once a call record is saved and false as
        /// soon as EndCall starts, before the other fields are cleared.
        /// </summary>
        public bool OnCall {
            get {
                if (CallingCode != Guid.Empty)
                    return true;
                else return false;
            }
        }
        public bool CallSended { get; set; }
        /// <summary>
        /// Set once the call is connected; EndCall uses it to save the record as Ongoing instead of
        /// missed.
        /// </summary>
        private bool Ongoing { get; set; }
        /// <summary>
        /// Set by a Ringing answer. onBusy ends the call only if no Ringing arrived during its 2.5
        /// s wait.
        /// </summary>
        private bool Rigning { get; set; }
        public RecievedMessage CurrentCallMessage { get; set; }
        public CallModel CallDetail { get; set; }
        public System.Guid CallingCode { get; set; }
        private string UserName { get; set; }
        private Remeinder CallEnd { get; set; }
        private Remeinder TimeUpdate { get; set; }
        /// <summary>
        /// CheckEndCall ticks left before an unanswered call ends. Each answer SetDeliveryCall
        /// accepts sets it back to 6.
        /// </summary>
        private int Retry { get; set; }
        public static CallFunctions GetClass()
        {
            return callFunctions;
        }
        private static CallFunctions callFunctions { get; set; } = new CallFunctions();
        public  void ClearEvents()
        {
            EndCallEvent = null;
            UpdateTime = null;
        }

        /// <summary>
        /// Returns false without touching state if the device audio is already in a call mode or
        /// the record can't be saved. data must carry ByU and ToU: ByU is stored as CalledUserId
        /// and ToU as CallerUserId. If parsing fails, CallingCode and the ids are reset.
        /// </summary>
        public async Task<bool> IncommingCall(IOrderModelReturn data, Guid code,int LocalUserid,string userName)
        {
            Rigning = false;
            if (!StateApp.isDeviceFree)
                return false;
            CallDetail = new CallModel() { answerType = AnswerType.IncomingCalling, StartTime = DateTime.Now };
            CurrentCallMessage = new RecievedMessage()
            {
                deliveryType = DeliveryType.IncommingCall,
                fk_userReciever_rm_id = LocalUserid,
                Message = JasonModels<CallModel>.toJason(CallDetail),
                ID = code,
                MessageType = ConnectionType.tcp,
                RecieveTime = DateTime.UtcNow,
                sendType = SendType.Recieved,
                Seen = true,
                mediaType = MediaType.AudioCall,
            };
            bool res=await CurrentCallMessage.Add(false);
            if (res)
            {
                try
                {
                    Ongoing = false;
                    UserName = userName;
                  
                    CallingCode = CurrentCallMessage.ID;
                    CalledLocalUserId = LocalUserid;
                    CalledUserId = int.Parse(data.Order[OrderType.ByU]);

                    CallerUserId = int.Parse(data.Order[OrderType.ToU]);
                    // This is async void and not awaited, so device setup runs alongside the steps
                    // below.
                    setDeviceStateOnINcall();
                    Retry = 6;
                    // The handler is added with += on each call. Only CallEnd.Cancellation removes
                    // it, which StartCall, BeginCall and EndCall invoke.
                    CallEnd.remeind += CheckEndCall;
                    CallEnd.setRemeinder(4000,false);
                    // The Service text has the form Call_{time}_{name}; a time of 0 means not yet
                    // connected, matching UpdateTimeDisplay.
                    MessagingCenter.Send<string, bool>($"Call_0_{userName}", "Service", false);
                    MessagingCenter.Send("Ringtone.mp3", "PlayCall", false);
                    MessagingCenter.Send<string>("", "InComing");
                    return true;
                }
                catch (Exception)
                {
                    CallingCode =System.Guid.Empty;
                    CalledUserId = -1;
                    CallerUserId = -1;
                }
                
            }
            return false;
        }
        private async void setDeviceStateOnINcall()
        {
            try
            {
                StateApp.Mute = false;
                if (StateApp.platform == "Android")
                {
                    StateApp.DisplayOn();
                    // Incoming calls start on the speaker; setDeviceStateOnBeginCall turns it off
                    // when an incoming call is answered.
                    StateApp.SpeakerMode = true;
                    StateApp.SetDeviceState(0, 2);
                    await Task.Delay(1500);
                }
                else if (StateApp.platform == "WPF")
                {
                    Xamarin.Forms.MessagingCenter.Send<string>("", "bringTofront");
                }
            }
            catch { }
        }
        private void setDeviceStateOnMakeCall()
        {
            StateApp.Mute = false;
            if (StateApp.platform == "Android")
            {
                StateApp.SpeakerMode = false;
                StateApp.SetDeviceState(0, 2);
            }
        }
        private void setDeviceStateOnBeginCall()
        {
            if (CurrentCallMessage.deliveryType == DeliveryType.IncommingCall)
            {
                StateApp.SpeakerMode = false;
                StateApp.Mute = false;
            }
            if (StateApp.platform == "Android")
            {
                StateApp.SetDeviceState(2, 2);
            }
        }
        private void setDeviceStateOnStop()
        {
            if (StateApp.platform == "Android")
            {
                StateApp.SpeakerMode = true;
                StateApp.SetDeviceState(0,2);
            }
        }
        /// <summary>
        /// Returns true without starting anything if a call is already active. Returns false if the
        /// device is busy, the record isn't saved, or anything throws. The request itself is sent
        /// later by SendCall.
        /// </summary>
        public async Task<bool> MakeCall(int Userid, int LocalUserid, int Suderid,string userName)
        {
            try
            {
                Rigning = false;
                if (!StateApp.isDeviceFree)
                    return false;
                if (OnCall)
                    return true;
                Guid code = CommunicationLib.Log.GUIDMaker.make();
                CallDetail = new CallModel() { answerType=AnswerType.Waiting, StartTime = DateTime.Now };
                CurrentCallMessage = new RecievedMessage()
                {
                    deliveryType = DeliveryType.OutgoingCall,
                    fk_userReciever_rm_id = LocalUserid,
                    Message = JasonModels<CallModel>.toJason(CallDetail),
                    ID = code,
                    MessageType = ConnectionType.tcp,
                    RecieveTime = DateTime.UtcNow,
                    sendType =SendType.Sended,
                    Seen = true,
                    mediaType= MediaType.AudioCall,
                };
               bool res= await CurrentCallMessage.Add(false);
                if (res)
                {
                    Ongoing = false;
                    CallingCode = CurrentCallMessage.ID;
                    CalledUserId = Userid;
                    CalledLocalUserId = LocalUserid;
                    CallerUserId = Suderid;
                    Retry =6;
                    CallEnd.remeind += CheckEndCall;
                    CallEnd.setRemeinder(4000, false);
                    setDeviceStateOnMakeCall();
                    UserName = userName;
                    MessagingCenter.Send<string, bool>($"Call_0_{userName}","Service",false);
                    return true;
                }
            }
            catch { }
            return false;
        }
      
        /// <summary>
        /// Does nothing unless OnCall. The order carries CurrentCallMessage.ID as its Code.
        /// CheckEndCall resends it on each tick while the stored answer is Calling.
        /// </summary>
        public void SendCall(ClientConnect clientConnect)
        {
            try
            {
                if (OnCall)
                {
                    CallSended = true;
                    var order = new CommunicationLib.Model.OrderDataModel(OrderType.CallRequest);
                    order.setData(OrderType.ByU, CallerUserId.ToString());
                    order.setData(OrderType.ToU, CalledUserId.ToString());
                    var data = order.ClassExporter.getDataModelByte(dataType.Order);
                    data.Code = CurrentCallMessage.ID;
                    data.ForceLog = true;
                    data.isCall = true;
                    clientConnect.SendOrder(data);
                }
            }
            catch { }
        }
        void CallOrderSended()
        {
            MessagingCenter.Send<string,bool>("ring.mp3", "PlayCall",true);
        }
        /// <summary>
        /// Caller side, run when the answer reaches Ongoing. CallEnd is cancelled first so
        /// CheckEndCall can no longer resend or end the call, then TimeUpdate starts ticking every
        /// 1 s.
        /// </summary>
        private async void StartCall()
        {
            CallEnd.Cancellation();
            Ongoing = true;
            TimeUpdate.remeind += UpdateTimeDisplay;
            TimeUpdate.setRemeinder(1000, false);
           // twoTimesRun is true, so the stop message goes out now and again after 900 ms.
           RunFuncOnDelay.run(()=> {
               MessagingCenter.Send<string,bool>("stop", "PlayCall", true);
            }, true, 900);
            setDeviceStateOnBeginCall();
            ClientConnect clientConnect = ClientConnect.getClass();
            await Task.Delay(500);
            var tcpclient = clientConnect.getConnection();
            var lastP = ClientConnect.getClass().lastPage;
            // UDP is set up using the TCP connection's local port, read after the 500 ms wait.
            int port =((System.Net.IPEndPoint) tcpclient.tcpClient.Client.LocalEndPoint).Port;
            ConnectionSetup.getClass().SetupUDP(lastP.IPServer, lastP.PortServer, eventType.Client, port, 10, 1300);
            MessagingCenter.Send<string>("Start", "Calling");
        }
        /// <summary>
        /// Callee side answer. It marks the record Ongoing, sends BeginCall to the peer, then opens
        /// UDP like StartCall, but uses the given lastP instead of ClientConnect's.
        /// </summary>
        public async void BeginCall(ClientConnect clientConnect, LastPage lastP)
        {
            CallEnd.Cancellation();
            RunFuncOnDelay.run(() => {
                MessagingCenter.Send<string, bool>("stop", "PlayCall", true);
            }, true, 800);
            setDeviceStateOnBeginCall();
            // SaveNewData is async void and not awaited, so the BeginCall order can go out before
            // the record edit completes.
            SaveNewData(AnswerType.Ongoing);
            var order = new OrderDataModel(OrderType.BeginCall);
            order.setData(OrderType.ByU, CallerUserId.ToString());
            order.setData(OrderType.ToU, CalledUserId.ToString());
            var data = order.ClassExporter.getDataModelByte(dataType.Order);
            data.Code = CurrentCallMessage.ID;
            data.ForceLog = true;
            data.isCall = true;
            clientConnect.SendOrder(data);
            Ongoing = true;
            TimeUpdate.remeind += UpdateTimeDisplay;
            TimeUpdate.setRemeinder(1000, false);
            await Task.Delay(500);
            var tcpclient = clientConnect.getConnection();
            int port = ((System.Net.IPEndPoint)tcpclient.tcpClient.Client.LocalEndPoint).Port;
            ConnectionSetup.getClass().SetupUDP(lastP.IPServer, lastP.PortServer, eventType.Client, port, 10, 1300);
            MessagingCenter.Send<string>("Start", "Calling");
        }
        /// <summary>
        /// Runs on the callee side when the user declines: tells the caller, then ends here.
        /// </summary>
        public void DeclineCall(ClientConnect clientConnect)
        {
            var order = new OrderDataModel(OrderType.CallDecline);
            order.setData(OrderType.ByU, CallerUserId.ToString());
            order.setData(OrderType.ToU, CalledUserId.ToString());
            var data = order.ClassExporter.getDataModelByte(dataType.Order);
            data.Code = CurrentCallMessage.ID;
            data.ForceLog = true;
            data.isCall = true;
            clientConnect.SendOrder(data);
            // sendEnd is false because the decline order has already gone to the peer.
            EndCall(clientConnect, CallingCode, CalledUserId, CallerUserId, false);
        }
        /// <summary>
        /// Ends the call at whatever stage it reached. Clearing CallingCode first makes OnCall
        /// false at once, so SetDeliveryCall and SendCall ignore late messages while teardown runs.
        /// </summary>
        public async void EndCall(ClientConnect clientConnect, Guid messageCode, int Userid, int SuserId, bool sendEnd = true)
        {
            try
            {
                CallingCode = System.Guid.Empty;
                CallEnd.Cancellation();
                TimeUpdate.Cancellation();
                RunFuncOnDelay.run(() => {
                    MessagingCenter.Send<string,bool>("stop", "PlayCall",false);
                }, true, 1200);
                RunFuncOnDelay.run(() => {
                    MessagingCenter.Send<string>("", "CancelProgressService");
                }, true,2100);
                MessagingCenter.Send<string>("Stop", "Calling");
                UDPServise.getClass().StopClient();
                if (CurrentCallMessage != null)
                {
                    // Sent only when sendEnd is true and the stored answer ranks at least Ongoing,
                    // which depends on the order of AnswerType values.
                    if (sendEnd && CallDetail.answerType >= AnswerType.Ongoing)
                    {
                        var order = new OrderDataModel(OrderType.EndCall);
                        order.setData(OrderType.ToU, Userid.ToString());
                        order.setData(OrderType.ByU, SuserId.ToString());
                        var data = order.ClassExporter.getDataModelByte(dataType.Order);
                        data.Code = CurrentCallMessage.ID;
                        data.ForceLog = true;
                        clientConnect.SendOrder(data);
                       await Task.Delay(250);
                    }
                    // Stays UpdateChatinBackRecieve unless the call was connected, which switches
                    // it to CallRequest below.
                    OrderType updateType = OrderType.UpdateChatinBackRecieve;
                    if (CallDetail.answerType != AnswerType.Busy)
                    {
                        MessagingCenter.Send<string,bool>("end.mp3", "PlayCall",false);
                    }
                    else
                    {
                        // For Busy, the pauses around Busy.mp3 (650 ms before, 1050 ms after)
                        // delay the record update by about 1.7 s.
                        await Task.Delay(650);
                        MessagingCenter.Send<string,bool>("Busy.mp3", "PlayCall",false);
                        await Task.Delay(1050);
                    }
                    // Reloads the details from the saved JSON, so the stored record, not the
                    // in-memory CallDetail, is the base for the final edit.
                    CallDetail = JasonModels<CallModel>.toModel(CurrentCallMessage.Message);
                    if (Ongoing)
                    {
                        // A connected call is saved as Ongoing, whatever answer type was stored.
                        CallDetail.answerType = AnswerType.Ongoing;
                        updateType = OrderType.CallRequest;
                    }
                    CallDetail.EndTime = DateTime.Now;
                    // A call never answered is marked MissedCall; a caller then reports it to
                    // the peer as a missed call update.
                    if (updateType == OrderType.UpdateChatinBackRecieve)
                        CurrentCallMessage.deliveryType = DeliveryType.MissedCall;
                    CurrentCallMessage.Message = CallDetail.toJasonI(CallDetail);
                   await CurrentCallMessage.Edit();
                    if (CurrentCallMessage.sendType == SendType.Sended && updateType == OrderType.UpdateChatinBackRecieve)
                        SendRecieveMessage.SendMessageOrder(clientConnect, updateType.ToString(), Userid, SuserId, CurrentCallMessage.ID, ConnectionType.tcp, MediaType.Text);
                    EndCallEvent?.Invoke();
                }
                // Cleared even when no record exists, so subscribers must add EndCallEvent again
                // for each call.
                EndCallEvent = null;
            }
            catch { }
            // These resets run even if anything above threw, because the catch swallows the
            // exception.
            CurrentCallMessage = null;
            CallDetail = null;
            CalledUserId = -1;
            CallerUserId = -1;
            CalledLocalUserId = -1;
            CallSended = false;
           
            setDeviceStateOnStop();
        }
        
        /// <summary>
        /// Runs on every CallEnd tick. With Retry at 6, the first six ticks decrement it and resend
        /// while Calling. The seventh tick, about 28 s in, ends the call unless it is Ongoing.
        /// </summary>
        public  void CheckEndCall()
        {
            if (Retry<=0)
            {
                if (CallDetail.answerType != AnswerType.Ongoing) 
                EndCall(ClientConnect.getClass(), CallingCode, CalledUserId, CallerUserId);
            }else
            {
                Retry--;
                if(CallDetail.answerType == AnswerType.Calling)
                    SendCall(ClientConnect.getClass());
            }
        }
        public void UpdateTimeDisplay()
        {
            // Shows 0 until connected, then the time since StartTime as hh:mm:ss, for example
            // 00:01:05 after 65 s.
            string sec = CallDetail.answerType != AnswerType.Ongoing ? "0":DateTime.Now.Subtract(CallDetail.StartTime).ToString(@"hh\:mm\:ss");
            MessagingCenter.Send<string,bool>($"Call_{sec}_{UserName}", "Service",false);
            UpdateTime?.Invoke();
        }
        /// <summary>
        /// Starts from the JSON in CurrentCallMessage, not the in-memory CallDetail. Ongoing resets
        /// StartTime, so the timer counts from the answer. The order's RecieveTime must be in the
        /// form yyyy-MM-dd HH:mm:ss.ff for ParseExact.
        /// </summary>
        private async void SaveNewData(AnswerType answerType, IOrderModelReturn orderModel = null)
        {
            CallDetail = JasonModels<CallModel>.toModel(CurrentCallMessage.Message);
            if (answerType == AnswerType.Ongoing)
                CallDetail.StartTime = DateTime.Now;
            CallDetail.answerType = answerType;
            CurrentCallMessage.Message = CallDetail.toJasonI(CallDetail);
            if (orderModel != null)
            {
                CurrentCallMessage.RecieveTime = DateTime.ParseExact(orderModel.Order[OrderType.RecieveTime], "yyyy-MM-dd HH:mm:ss.ff", System.Globalization.CultureInfo.InvariantCulture);
            }
            await CurrentCallMessage.Edit();
        }
        void onRinging()
        {
            try
            {
                // The check runs now, but the sound plays 500 ms later without checking again.
                if (CallDetail != null && !Ongoing && OnCall)
                {
                    RunFuncOnDelay.run(()=> { MessagingCenter.Send<string,bool>("OnRinging.mp3", "PlayCall", true); },false,500);
                }
            }
            catch { }
        }
        /// <summary>
        /// Waits 2.5 s, then ends the call without an EndCall order unless a Ringing answer set
        /// Rigning in the meantime.
        /// </summary>
        async void onBusy()
        {
            try
            {
                await Task.Delay(2500);
                if (CallDetail != null && !Rigning)
                {
                    EndCall(ClientConnect.getClass(), CallingCode, CalledUserId, CallerUserId, false);
                }
            }
            catch { }
        }
        /// <summary>
        /// Accepts an answer only while OnCall, and only if it ranks above the stored one or is
        /// Busy; for example, Ringing after Ongoing is ignored. Each accepted answer resets Retry
        /// to 6.
        /// </summary>
        public void SetDeliveryCall(AnswerType answerType, IOrderModelReturn orderModel = null)
        {
            if (OnCall)
            {
                if (CallDetail.answerType < answerType || answerType == AnswerType.Busy)
                {
                    SaveNewData(answerType, orderModel);
                    Retry = 6;
                    // SaveNewData replaces CallDetail with the new answer before its first await,
                    // so this switch sees the answer just accepted.
                    switch (CallDetail.answerType)
                    {
                        case AnswerType.Busy:
                            onBusy();
                            break;
                        case AnswerType.Declined:
                            EndCall(ClientConnect.getClass(), CallingCode, CalledUserId, CallerUserId, false);
                            break;
                        case AnswerType.Calling:
                            CallOrderSended();
                            break;
                        case AnswerType.Ringing:
                            Rigning = true;
                            onRinging();
                            break;
                        case AnswerType.Ongoing:
                            StartCall();
                            break;
                    }
                    UpdateTimeDisplay();
                }
            }
        }
    }
}
