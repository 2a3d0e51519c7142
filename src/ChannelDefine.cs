using System.Runtime.InteropServices;
using System.Threading;

namespace VoiceAssistantModel
{
    /// <summary>
    /// State of the channel to the voice service.
    /// </summary>
    public enum ChannelState
    {
        Disconnect,
        Connected,
        Registered,
        Exit
    }

    /// <summary>
    /// A request package from the service; serialnum is 0 when no answer is wanted.
    /// </summary>
    public delegate void ChannelMessageEventHandle(string message, ushort serialnum);

    /// <summary>
    /// The channel's state changed; content is the register response when there is one.
    /// </summary>
    public delegate void ChannelStateEventHandle(ChannelState state, string content);

    /// <summary>
    /// How a sent message that wanted an answer ended.
    /// </summary>
    public enum MsgFinishReason
    {
        Complete,
        Error
    }

    /// <summary>
    /// Receives the answer to a sent message, or Error with a null response when none came.
    /// </summary>
    public delegate void MessageCallback(MsgFinishReason reason, string response);

    /// <summary>
    /// A waiting callback and the timer that ends it when no answer comes.
    /// </summary>
    public class MessageCallbackItem
    {
        public MessageCallback Callback { get; set; }

        public Timer OverTimer { get; set; }
    }

    /// <summary>
    /// The header's type byte: 0 and 1 plain, 2 and 3 encrypted.
    /// </summary>
    public enum PackageType
    {
        Request = 0,
        Response = 1,
        RequestEncrypt = 2,
        ResponseEncrypt = 3
    }

    /// <summary>
    /// The 8-byte package header: flag, type, serial number and content length, little-endian.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChannelPackageHeader
    {
        public byte flag;
        public byte type;
        public ushort serialnum;
        public int contentLength;
    }
}
