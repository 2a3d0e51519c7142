// Stand-in for the product's voice service, which cannot be had: the service's end of the
// channel. It listens on 127.0.0.1, frames messages as ChannelClient does (8-byte header: flag
// 55, type, serial, content length, little-endian, then UTF-8 JSON), answers a client's register
// request, and hands every other package to MessageReceived.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel;

namespace VoiceService
{
    /// <summary>
    /// The service's end of the channel: one client at a time, the newest one.
    /// </summary>
    public class ServiceChannel
    {
        private const byte PackFlag = 55;

        private const int HeaderSize = 8;

        private readonly TcpListener _listener;

        private readonly object _writeLock = new object();

        private TcpClient _client;

        private ushort _lastSerialnum;

        /// <summary>
        /// A package from the client other than its register request: type, serial, content.
        /// </summary>
        public event Action<PackageType, ushort, string> MessageReceived;

        /// <summary>
        /// The answer to a client's register request: a success unless set otherwise.
        /// </summary>
        public string RegisterReply { get; set; } = MessageAssembler.RegisterResponse(true, 0);

        public ServiceChannel(int port)
        {
            this._listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)this._listener.LocalEndpoint).Port;
            }
        }

        public void Start()
        {
            this._listener.Start();
            Thread acceptThread = new Thread(this.AcceptClients);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Stop()
        {
            this._listener.Stop();
            this.CloseClient();
        }

        /// <summary>
        /// Drops the client's connection, as the service does when it goes away.
        /// </summary>
        public void CloseClient()
        {
            TcpClient client = this._client;
            this._client = null;
            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Sends a request; wantAnswer gives it a serial from the service's own counter, else 0.
        /// </summary>
        public ushort SendRequest(string message, bool wantAnswer = false)
        {
            ushort serialnum = 0;
            if (wantAnswer)
            {
                lock (this._writeLock)
                {
                    this._lastSerialnum = (ushort)(this._lastSerialnum % 0xfffe + 1);
                    serialnum = this._lastSerialnum;
                }
            }
            this.Send(PackageType.Request, serialnum, message);
            return serialnum;
        }

        public void SendResponse(string message, ushort serialnum)
        {
            this.Send(PackageType.Response, serialnum, message);
        }

        private void Send(PackageType type, ushort serialnum, string message)
        {
            byte[] content = Encoding.UTF8.GetBytes(message);
            byte[] package = new byte[HeaderSize + content.Length];
            package[0] = PackFlag;
            package[1] = (byte)type;
            BitConverter.GetBytes(serialnum).CopyTo(package, 2);
            BitConverter.GetBytes(content.Length).CopyTo(package, 4);
            content.CopyTo(package, HeaderSize);
            lock (this._writeLock)
            {
                TcpClient client = this._client;
                if (client == null)
                {
                    throw new InvalidOperationException("no client is connected");
                }
                client.GetStream().Write(package, 0, package.Length);
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this._listener.AcceptTcpClient();
                    this._client = client;
                    Thread readThread = new Thread(() => this.ReadPackages(client));
                    readThread.IsBackground = true;
                    readThread.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void ReadPackages(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                byte[] header = new byte[HeaderSize];
                while (ReadFully(stream, header))
                {
                    byte[] content = new byte[BitConverter.ToInt32(header, 4)];
                    if (header[0] != PackFlag || !ReadFully(stream, content))
                    {
                        break;
                    }
                    PackageType type = (PackageType)header[1];
                    ushort serialnum = BitConverter.ToUInt16(header, 2);
                    string message = Encoding.UTF8.GetString(content);
                    JObject json = JObject.Parse(message);
                    if ((string)json["msg"] == "connect" && (string)json["command"] == "register")
                    {
                        this.SendResponse(this.RegisterReply, serialnum);
                    }
                    else if (this.MessageReceived != null)
                    {
                        this.MessageReceived(type, serialnum, message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection ended: {0}", ex.Message);
            }
            client.Close();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count <= 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
