/*
 * Maintains one TCP connection to a local voice channel service, frames outgoing JSON text into
 * packages and dispatches incoming ones. StartChannel connects, starts the asynchronous read loop
 * and registers. RegisterClient sends a register request and blocks until the reply callback or a
 * timeout releases it. A request that wants a reply gets a serial number from PushCallback, which
 * stores the callback with a 5-second timer. TcpReadCallback rebuilds packages in _readCache,
 * raises ChannelMessageEvent for incoming requests and passes responses to PopupCallback by
 * serial. The state moves between Disconnect, Connected, Registered and Exit, and
 * ChannelNotifyEvent reports each change.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace VoiceAssistantModel
{
    public class ChannelClient
    {
        /// <summary>
        /// Byte size of the marshalled header, computed the same way as ChannelPackage.HeaderSize.
        /// The read loop copies this many bytes from the front of _readCache to parse a header
        /// before it knows the content length.
        /// </summary>
        public static int    HEADER_SIZE = Marshal.SizeOf(typeof(ChannelPackageHeader));

        public const int        VOICE_CHANNEL_PORT = 8346;
        /// <summary>
        /// Size of each asynchronous read. A package longer than this arrives over several
        /// callbacks and is rebuilt in _readCache, and one read may also carry several packages.
        /// </summary>
        public const int        READ_BUFFER_SIZE = 4096;

        TcpClient   _tcpClient;
        string      _clientType;
        string      _clientName;
        ChannelState _channelState;

        /// <summary>
        /// Shared target of every BeginRead. Its bytes are copied into _readCache before the next
        /// read starts, because that read reuses the same array.
        /// </summary>
        byte[]      _readBuffer = new byte[READ_BUFFER_SIZE];
        /// <summary>
        /// Holds received bytes not yet consumed. Complete packages are removed from the front, and
        /// a trailing partial package stays here until later reads complete it.
        /// </summary>
        public List<byte>     _readCache = new List<byte>();

        /// <summary>
        /// Reply callbacks waiting for a response, keyed by serial number. The dictionary itself is
        /// the lock shared by PushCallback, PopupCallback and OnSendMessageTimer.
        /// </summary>
        Dictionary<ushort, MessageCallbackItem>     _messageCbList;

        /// <summary>
        /// Last serial number handed out. It starts at 1, so the first PushCallback increments it
        /// to 2 and returns 2 when that key is free.
        /// </summary>
        ushort      _lastSerialnum;

        /// <summary>
        /// Serializes StartChannel calls only; the send, register and read paths do not take it.
        /// </summary>
        object _startLock = new object();

        /// <summary>
        /// Raised on the read thread for each incoming request package, with its decoded text and
        /// serial number.
        /// </summary>
        public event ChannelMessageEventHandle ChannelMessageEvent;
        /// <summary>
        /// Raised with the current state, plus the register reply text when there is one, on
        /// connect, register result, reconnect and disconnect.
        /// </summary>
        public event ChannelStateEventHandle ChannelNotifyEvent;

        /// <summary>
        /// Private so the only instance comes from Instance; the channel starts in Disconnect with
        /// no pending callbacks.
        /// </summary>
        private ChannelClient()
        {
            _channelState = ChannelState.Disconnect;
            _tcpClient = new TcpClient();
            _messageCbList = new Dictionary<ushort, MessageCallbackItem>();
            _lastSerialnum = 1;
        }

        ~ChannelClient()
        {
        }

        private static object _sLock = new object();
        private static ChannelClient _sInstance;

        /// <summary>
        /// Creates the single instance on first use. The second null check inside the lock stops
        /// two threads that both passed the first check from each constructing one.
        /// </summary>
        public static ChannelClient Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ChannelClient();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public ChannelState State
        {
            get
            {
                return _channelState;
            }
        }

        /// <summary>
        /// Connects, starts the read loop and registers, returning true once registered. A null
        /// type or name keeps the values stored by an earlier call, and RegisterClient uses those.
        /// Any exception from parsing the host or connecting is logged and gives false.
        /// </summary>
        public bool StartChannel(string type, string name, string host = "127.0.0.1", int port = VOICE_CHANNEL_PORT)
        {
            Logger.Instance.Info("ChannelClient", "StartChannel", " Begin and _channelState is {0} ", _channelState);
            lock (_startLock)
            {
                if (type != null)
                {
                    _clientType = type;
                }
                if (name != null)
                {
                    _clientName = name;
                }

                try
                {
                    if (_tcpClient == null)
                    {
                        _tcpClient = new TcpClient();
                    }
                    // Connect throws when the peer refuses, and the catch turns that into false.
                    // The second attempt runs only when the first returned without a connection.
                    if (!_tcpClient.Connected)
                    {
                        _tcpClient.Connect(IPAddress.Parse(host), port);
                        if (!_tcpClient.Connected)  // second connect
                        {
                            _tcpClient.Connect(IPAddress.Parse(host), port);
                        }
                    }
                    if (_tcpClient.Connected)
                    {
                        NetworkStream nStream = _tcpClient.GetStream();
                        // The read loop starts only from Disconnect or Exit, so a repeat call
                        // while Connected or Registered does not start a second read on the shared
                        // _readBuffer.
                        if (_channelState == ChannelState.Disconnect || _channelState == ChannelState.Exit)
                        {
                            nStream.BeginRead(_readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(TcpReadCallback), null);
                        }

                        // Already registered: return without notifying listeners or registering
                        // again.
                        if (_channelState == ChannelState.Registered)
                        {
                            return true;
                        }

                        // Set before registering so listeners see Connected first. The register
                        // reply then moves the state to Registered or back to Disconnect.
                        _channelState = ChannelState.Connected;
                        if (ChannelNotifyEvent != null)
                        {
                            ChannelNotifyEvent(this._channelState, null);
                        }
                        

                        // Blocks, still holding _startLock, until the register reply arrives on
                        // the read thread or the callback's 5-second timer fails it.
                        if (RegisterClient())
                        {
                            Logger.Instance.Info("ChannelClient", "StartChannel", " end and result is true");
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Info("ChannelClient", "StartChannel", ex.Message);
                }

                Logger.Instance.Info("ChannelClient", "StartChannel", " end and result is false");
                return false;
            }
        }

        /// <summary>
        /// Closes and drops the client so the next StartChannel creates a fresh one. CheckChannel
        /// returns false for Exit without reconnecting, while both Exit and Disconnect let
        /// StartChannel restart the read loop. Listeners are not notified here; TcpReadCallback
        /// notifies after calling this.
        /// </summary>
        public void StopChannel(bool bExit = false)
        {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }
            if (bExit)
            {
                _channelState = ChannelState.Exit;
            }
            else
            {
                _channelState = ChannelState.Disconnect;
            }
            Logger.Instance.Info("ChannelClient", "StopSocket", "end");
        }

        /// <summary>
        /// Sends a register request built from the stored type and name and waits for its outcome.
        /// The reply callback runs on the read thread, or on the timer thread with reason Error
        /// after 5 seconds. Its finally releases the wait in both cases, so a timeout returns false
        /// and leaves the state unchanged.
        /// </summary>
        public bool RegisterClient(bool encrypt = false)
        {
            bool ret = false;

            AutoResetEvent autoEvent = new AutoResetEvent(false);
            string content = MessageAssembler.RegisterRequest(_clientType, _clientName);
            try
            {
                Logger.Instance.Info("ChannelClient", "RegisterClient", "begin and message is {0}", content);

                if (_tcpClient != null
                    && _tcpClient.Connected)
                {
                    byte[] writeBuffer = System.Text.Encoding.UTF8.GetBytes(content);

                    // The lambda captures ret and autoEvent. It writes ret before Set, so the
                    // value read after WaitOne is the callback's result.
                    ushort serial = PushCallback((reason, response) =>
                    {
                        try
                        {
                            if (reason == MsgFinishReason.Complete)
                            {
                                JObject response_json = JObject.Parse(response);
                                string msg = response_json["msg"].ToString();
                                string command = response_json["command"].ToString();
                                string action = response_json["action"].ToString();
                                // Only a register response that carries content changes state:
                                // result success gives Registered, and any other result gives
                                // Disconnect. Other reply shapes leave the state and ret as they
                                // were.
                                if (msg.Equals("connect") && command.Equals("register")
                                    && action.Equals("response") && response_json["content"] != null)
                                {
                                    if (response_json["content"]["result"].ToString().Equals("success"))
                                    {
                                        _channelState = ChannelState.Registered;
                                        if (ChannelNotifyEvent != null)
                                        {
                                            ChannelNotifyEvent(_channelState, response);
                                        }
                                    
                                        ret = true;
                                    }
                                    else
                                    {
                                        _channelState = ChannelState.Disconnect;
                                        if (ChannelNotifyEvent != null)
                                        {
                                            ChannelNotifyEvent(_channelState, response);

                                        }
                                        ret = false;
                                    }
                                }

                            }
                        }
                        finally
                        {
                            autoEvent.Set();
                        }
                    });

                    byte type = (byte)PackageType.Request;
                    if(encrypt)
                    {
                        type = (byte)PackageType.RequestEncrypt;
                    }

                    // The serial goes into the header so that the reply's serial can find this
                    // callback through PopupCallback.
                    byte[] writeData = ChannelPackage.PackageBuffer(type, serial, writeBuffer, writeBuffer.Length);
                    _tcpClient.GetStream().Write(writeData, 0, writeData.Length);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ChannelClient", "RegisterClient", "Exception : " + e.Message);
            }
            // Release comes only from the callback's finally, either on the reply or on the
            // 5-second timeout.
            autoEvent.WaitOne();
            return ret;
        }

        /// <summary>
        /// Sends one request package after CheckChannel, which may first reconnect or re-register
        /// synchronously. True means the bytes were written, not that a reply came. A given
        /// callback is later called with Complete and the reply text, or with Error and null after
        /// 5 seconds.
        /// </summary>
        public bool SendMessage(string message, MessageCallback callback = null, bool encrypt = false)
        {
            try
            {
                Logger.Instance.Info("ChannelClient", "SendMessage", "bebgin and message is {0}", message);

                if (!CheckChannel())
                {
                    Logger.Instance.Error("ChannelClient", "SendMessage", "Check channel false");
                    return false;
                }

                if (_tcpClient != null
                    && _tcpClient.Connected)
                {
                    byte[] writeBuffer = System.Text.Encoding.UTF8.GetBytes(message);

                    ushort serialNum = 0;   // 序列号为零，表示不需要应答
                    if (callback != null)
                    {
                        // This serial stays registered only until its reply or its timeout,
                        // whichever comes first.
                        serialNum = PushCallback(callback);
                    }

                    byte type = (byte)PackageType.Request;
                    if (encrypt)
                    {
                        type = (byte)PackageType.RequestEncrypt;
                    }

                    byte[] writeData = ChannelPackage.PackageBuffer(type, serialNum, writeBuffer, writeBuffer.Length);
                    _tcpClient.GetStream().Write(writeData, 0, writeData.Length);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ChannelClient", "SendMessage", "Exception : " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// 应答包
        /// </summary>
        public bool ResponseMessage(string message, ushort serialnum, bool encrypt = false)
        {
            // Answers a request received through ChannelMessageEvent by reusing its serial number
            // so the peer can match the reply. Unlike SendMessage, it skips CheckChannel and
            // registers no callback.
            Logger.Instance.Info("ChannelClient", "ResponseMessage", "Begin and Message is : {0}", message);
            try
            {
                if (_tcpClient != null
                    && _tcpClient.Connected)
                {
                    byte[] writeBuffer = System.Text.Encoding.UTF8.GetBytes(message);

                    byte type = (byte)PackageType.Response;
                    if (encrypt)
                    {
                        type = (byte)PackageType.ResponseEncrypt;
                    }

                    byte[] writeData = ChannelPackage.PackageBuffer(type, serialnum, writeBuffer, writeBuffer.Length);
                    _tcpClient.GetStream().Write(writeData, 0, writeData.Length);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ChannelClient", "ResponseMessage", "Exception : " + e.Message);
            }

            Logger.Instance.Info("ChannelClient", "ResponseMessage", "End");
            return false;
        }

        /// <summary>
        /// Completion handler for each asynchronous read, on a thread-pool thread. It appends the
        /// new bytes to _readCache and cuts out every complete package. Requests go to
        /// ChannelMessageEvent and responses to their pending callbacks, then the next read starts.
        /// Events and callbacks run on this thread, so the next read waits until they return.
        /// </summary>
        private void TcpReadCallback(IAsyncResult ar)
        {
            try
            {
                if (!_tcpClient.Connected)
                {
                    Logger.Instance.Warn("ChannelClient", "TcpReadCallback", "disconnectted");
                    return;
                }
                NetworkStream nStream = _tcpClient.GetStream();
                if (nStream == null)
                {
                    Logger.Instance.Warn("ChannelClient", "TcpReadCallback", "NetworkStream is null");
                    return;
                }

                int readDataLen = nStream.EndRead(ar);
                Logger.Instance.Debug("ChannelClient", "TcpReadCallback", "Recv TCP data {0}", readDataLen);
                // Zero bytes means the peer closed the connection.
                if (readDataLen <= 0)
                {
                    Logger.Instance.Info("ChannelClient", "TcpReadCallback", "remote tcp close");
                    // 退出通道
                    StopChannel();
                    // StopChannel has set Disconnect, which listeners receive here.
                    if (ChannelNotifyEvent != null)
                    {
                        ChannelNotifyEvent(_channelState, null);
                    }
                    
                    return;
                }
                // Take limits the copy to the bytes this read filled; the rest of _readBuffer
                // holds older data.
                _readCache.AddRange(_readBuffer.Take(readDataLen));
                // Waits for more than a header's worth of bytes. Since contentLength must be
                // positive, a package is always longer than its header.
                while (_readCache.Count > HEADER_SIZE)
                {
                    byte[] hdrData = new byte[HEADER_SIZE];
                    _readCache.CopyTo(0, hdrData, 0, hdrData.Length);
                    ChannelPackageHeader hdr = ChannelPackage.GetHeader(hdrData);

                    // A wrong flag or a non-positive length means the cache has lost package
                    // boundaries. Everything buffered is dropped, and parsing restarts with the
                    // next read. Only PACK_FLAG passes this check.
                    if (hdr.flag != ChannelPackage.PACK_FLAG || hdr.contentLength <= 0)
                    {
                        Logger.Instance.Error("ChannelClient", "TcpReadCallback", "can't found header in cache");
                        _readCache.Clear();
                        break;
                    }

                    // 消息内容未全部读取到
                    if (_readCache.Count < (HEADER_SIZE + hdr.contentLength))
                    {
                        // With header size H and contentLength 100, a cache of H + 60 bytes stops
                        // here. Those bytes stay until later reads bring the remaining 40.
                        break;
                    }

                    // 获取一个完整的报文
                    byte[] data = new byte[HEADER_SIZE + hdr.contentLength];
                    _readCache.CopyTo(0, data, 0, data.Length);
                    // Removing the package lets the next iteration parse the following one from
                    // index 0.
                    _readCache.RemoveRange(0, data.Length);

                    // 解包
                    byte[] content = ChannelPackage.UnpackageBuffer(hdr, data);
                    // Null comes from a flag mismatch or a failed decryption; as with a bad
                    // header, all buffered bytes are dropped.
                    if (content == null)
                    {
                        Logger.Instance.Error("ChannelClient", "TcpReadCallback", "Unpackage Error");
                        _readCache.Clear();
                        break;
                    }

                    // Package types other than the four handled here are consumed and ignored.
                    PackageType type = (PackageType)hdr.type;
                    switch (type)
                    {
                        case PackageType.Request:
                        case PackageType.RequestEncrypt:
                            // 当前报文为请求报文
                            if (ChannelMessageEvent != null)
                            {
                                string content_str = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);
                                // The serial number is passed on so the handler can answer with
                                // ResponseMessage.
                                ChannelMessageEvent(content_str, hdr.serialnum);
                            }
                            break;
                        case PackageType.Response:
                        case PackageType.ResponseEncrypt:
                            // 当前报文为消息回应
                            MessageCallback cb = PopupCallback(hdr.serialnum);
                            if (cb != null)
                            {
                                string content_str = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);
                                cb(MsgFinishReason.Complete, content_str);
                            }
                            break;
                    }
                }

                // Re-arming the read keeps the loop going. Every early return above ends it until
                // StartChannel starts a new one.
                nStream.BeginRead(_readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(TcpReadCallback), null);
            }
            catch (Exception e)
            {
                // Any exception here, including one thrown by an event handler or a reply
                // callback, closes the channel and reports Disconnect.
                Logger.Instance.Warn("ChannelClient", "TcpReadCallback", "Exception {0}", e.Message);
                StopChannel();
                if (ChannelNotifyEvent != null)
                {
                    ChannelNotifyEvent(_channelState, null);
                }

            }
        }

        private void TcpWriteCallback(IAsyncResult ar)
        {
            try
            {
                if (!_tcpClient.Connected)
                {
                    Logger.Instance.Warn("ChannelClient", "TcpWriteCallback", "disconnectted");
                    return;
                }
                NetworkStream nStream = _tcpClient.GetStream();
                if (nStream == null)
                {
                    Logger.Instance.Warn("ChannelClient", "TcpWriteCallback", "NetworkStream is null");
                    return;
                }

                nStream.EndWrite(ar);

                Logger.Instance.Debug("ChannelClient", "TcpWriteCallback", "Write TCP data complete");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ChannelClient", "TcpWriteCallback {0}", e.Message);
            }
        }

        /// <summary>
        /// Makes the channel usable before a send. Exit gives false without any attempt, and an
        /// already registered channel gives true. A channel that is connected but unregistered
        /// re-registers, blocking. Otherwise StartChannel connects to the default host and port
        /// with the fixed type and name, which replace the stored ones. Listeners are notified once
        /// more after a successful reconnect.
        /// </summary>
        public bool CheckChannel()
        {
            Logger.Instance.Info("ChannelClient", "CheckChannel", "bebgin ");

            if (_channelState == ChannelState.Exit)
            {
                return false;
            }

            if (_tcpClient != null && _tcpClient.Connected)
            {
                Logger.Instance.Info("ChannelClient", "CheckChannel", "_channelState is {0} ", _channelState);
                if (_channelState == ChannelState.Registered)
                {
                    return true;
                }
                // register agin
                return RegisterClient();
            }
            else
            {
                // 重新连接
                if (StartChannel("floatingpoint", "floatingpoint"))
                {
                    if (ChannelNotifyEvent != null)
                    {
                        ChannelNotifyEvent(_channelState, null);
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores a callback under a free serial number and starts its 5-second timeout. Serials
        /// run from 1 to 254: the counter wraps to 1 when it reaches 0xff or 0, then scans upward
        /// past serials still in use. For example, a last serial of 253 gives 254, and the next
        /// call gives 1 if that is free. A null callback gives 0, which is sent as a no-reply
        /// request.
        /// </summary>
        ushort PushCallback(MessageCallback callbak)
        {
            if (_messageCbList == null || callbak == null)
            {
                return 0;
            }

            lock (_messageCbList)
            {
                _lastSerialnum++;
                // 序列号溢出
                if (_lastSerialnum >= 0xff || _lastSerialnum == 0)
                {
                    Logger.Instance.Info("ChannelClient", "PushCallback", "serial number is 0xff");
                    _lastSerialnum = 1;
                }

                while (_lastSerialnum < 0xff)
                {
                    if (!_messageCbList.ContainsKey(_lastSerialnum))
                    {
                        MessageCallbackItem item = new MessageCallbackItem();
                        item.Callback = callbak;
                        // One-shot timer, due in 5000 ms with period -1, carrying the serial as
                        // its state for OnSendMessageTimer.
                        item.OverTimer = new Timer(OnSendMessageTimer, _lastSerialnum, 5 * 1000, -1);
                        _messageCbList.Add(_lastSerialnum, item);

                        Logger.Instance.Info("ChannelClient", "PushCallback", String.Format("Add Msg callback {0}", _lastSerialnum));
                        return _lastSerialnum;
                    }
                    _lastSerialnum++;
                }

                // _messageCbList容器满，清空容器。存在问题：列表满时，其它应答回来时会找不到serialnum.
                Logger.Instance.Error("ChannelClient", "PushCallback", "Callback list overflow, empty list.");
                // All 254 serials are in use, so every pending callback is failed with Error and
                // its timer disposed while the lock is held, before numbering restarts at 1.
                foreach (MessageCallbackItem item in _messageCbList.Values)
                {
                    item.OverTimer.Dispose();
                    if (item.Callback != null)
                    {
                        item.Callback(MsgFinishReason.Error, null);
                    }
                }
                _messageCbList.Clear();

                _lastSerialnum = 1;
                MessageCallbackItem info = new MessageCallbackItem();
                info.Callback = callbak;
                info.OverTimer = new Timer(OnSendMessageTimer, _lastSerialnum, 5 * 1000, 5 * 1000);
                _messageCbList.Add(_lastSerialnum, info);

                return _lastSerialnum;
            }
        }

        /// <summary>
        /// Removes and returns the callback for a reply's serial and disposes its timer; serial 0
        /// or an unknown serial gives null. This method and OnSendMessageTimer both remove entries
        /// under the same lock, so a callback is handed out at most once.
        /// </summary>
        MessageCallback PopupCallback(ushort serialnum)
        {
            if (_messageCbList == null || serialnum == 0)
            {
                return null;
            }

            lock (_messageCbList)
            {
                if (_messageCbList.ContainsKey(serialnum))
                {
                    MessageCallbackItem item = _messageCbList[serialnum];
                    _messageCbList.Remove(serialnum);
                    item.OverTimer.Dispose();
                    return item.Callback;
                }
            }

            return null;
        }

        /// <summary>
        /// Timeout for a pending callback, on a timer thread. If the serial is still registered, no
        /// reply came within 5 seconds, so the entry is removed and its callback is called with
        /// Error and null under the lock. If a reply already took the entry, nothing happens.
        /// Exceptions, including ones from the callback, are only logged.
        /// </summary>
        void OnSendMessageTimer(Object obj)
        {
            try
            {
                lock (_messageCbList)
                {
                    ushort serial = Convert.ToUInt16(obj);
                    if (_messageCbList.ContainsKey(serial))
                    {
                        MessageCallbackItem item = _messageCbList[serial];
                        item.OverTimer.Dispose();
                        _messageCbList.Remove(serial);
                        if (item.Callback != null)
                        {
                            item.Callback(MsgFinishReason.Error, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ChannelClient", "OnSendMessageTimer", String.Format("OnSendMessageTimer : Exception: {0}", e.Message));
            }
        }
    }
}
