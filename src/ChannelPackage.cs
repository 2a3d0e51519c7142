/*
 * Builds and parses framed packages: a marshalled ChannelPackageHeader holding flag, type, serial
 * number and content length, followed by the content bytes. Encrypted types pass the content
 * through EncryptHelper before framing and after extraction, so contentLength always counts the
 * bytes on the wire. ChannelClient uses PackageBuffer for every send, and GetHeader with the
 * header-based UnpackageBuffer in its read loop.
 */
using System;
using System.Runtime.InteropServices;

namespace VoiceAssistantModel
{
    class ChannelPackage
    {
        /// <summary>
        /// Flag written into every outgoing header. The read loop accepts only this value, while
        /// the header-based UnpackageBuffer also accepts PACK_FLAG2.
        /// </summary>
        public const byte PACK_FLAG             = 55;
        public const byte PACK_FLAG2            = 54;

        public static int HeaderSize = Marshal.SizeOf(typeof(ChannelPackageHeader));
        
        /// <summary>
        /// Frames content after the header. For encrypted types the content is encrypted first, so
        /// contentLength is the encrypted size. For other types length is not used and the whole
        /// content array is framed.
        /// </summary>
        public static byte[] PackageBuffer(byte type, ushort serialnum, byte[] content, int length)
        {
            if (type == (byte)PackageType.RequestEncrypt || type == (byte)PackageType.ResponseEncrypt)
            {
                content = EncryptHelper.Instance.Encrypt(content, length);
            }

            byte[] buffer = new byte[HeaderSize + content.Length];

            ChannelPackageHeader hdr;
            hdr.flag = PACK_FLAG;
            hdr.type = type;
            hdr.serialnum = serialnum;
            hdr.contentLength = content.Length;

            // The header is marshalled through unmanaged memory to get its bytes in the struct's
            // layout, and the block is freed right after the copy.
            IntPtr ptr = Marshal.AllocHGlobal(HeaderSize);
            Marshal.StructureToPtr(hdr, ptr, false);
            Marshal.Copy(ptr, buffer, 0, HeaderSize);
            Marshal.FreeHGlobal(ptr);

            Buffer.BlockCopy(content, 0, buffer, HeaderSize, content.Length);

            return buffer;
        }
        /// <summary>
        /// 解包
        /// </summary>
        /// <param name="hdr">包头</param>
        /// <param name="buffer">包含包头</param>
        public static byte[] UnpackageBuffer(ChannelPackageHeader hdr, byte[] buffer)
        {
            // Returns null when the flag is neither value, when buffer is shorter than header plus
            // content, or when decryption fails.
            if (hdr.flag != PACK_FLAG && hdr.flag != PACK_FLAG2)
            {
                return null;
            }

            if (buffer.Length < (HeaderSize + hdr.contentLength))
            {
                return null;
            }

            byte[] content = new byte[hdr.contentLength];
            Buffer.BlockCopy(buffer, HeaderSize, content, 0, hdr.contentLength);

            if (hdr.type == (byte)PackageType.RequestEncrypt || hdr.type == (byte)PackageType.ResponseEncrypt)
            {
                content = EncryptHelper.Instance.Decrypt(content);
            }

            return content;
        }

        /// <summary>
        /// 包含包头
        /// </summary>
        public static byte[] UnpackageBuffer(byte[] buffer, ref int lenght, ref ushort serialnum)
        {
            // Parses its own header from buffer and accepts only PACK_FLAG. On success, lenght
            // receives the on-wire content length, taken before any decryption. The ref values
            // stay untouched when null is returned.
            ChannelPackageHeader hdr = GetHeader(buffer);
            if (hdr.flag != PACK_FLAG)
            {
                return null;
            }

            if (buffer.Length < (HeaderSize + hdr.contentLength))
            {
                return null;
            }

            byte[] content = new byte[hdr.contentLength];
            Buffer.BlockCopy(buffer, HeaderSize, content, 0, hdr.contentLength);

            if (hdr.type == (byte)PackageType.RequestEncrypt || hdr.type == (byte)PackageType.ResponseEncrypt)
            {
                content = EncryptHelper.Instance.Decrypt(content);
            }

            lenght = hdr.contentLength;
            serialnum = hdr.serialnum;
            return content;
        }

        /// <summary>
        /// Copies the first HeaderSize bytes through unmanaged memory into the struct. A shorter
        /// buffer yields a header with every field zero, whose flag and length the read loop
        /// rejects.
        /// </summary>
        public static ChannelPackageHeader GetHeader(byte[] hdrBuf)
        {
            ChannelPackageHeader hdr = new ChannelPackageHeader();

            if (hdrBuf.Length >= ChannelPackage.HeaderSize)
            {
                IntPtr buffer = Marshal.AllocHGlobal(ChannelPackage.HeaderSize);
                Marshal.Copy(hdrBuf, 0, buffer, ChannelPackage.HeaderSize);
                hdr = (ChannelPackageHeader)Marshal.PtrToStructure(buffer, typeof(ChannelPackageHeader));
                Marshal.FreeHGlobal(buffer);
            }

            return hdr;
        }
    }
}
