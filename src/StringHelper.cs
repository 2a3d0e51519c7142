/*
 * Percent-encodes only the bytes of the UTF-8 form that are 0x80 or higher, in uppercase hex;
 * ASCII characters, including spaces and reserved ones, pass through unchanged. For example, "é"
 * becomes "%C3%A9".
 */
using System.Text;

namespace VoiceAssistantModel
{
    public class StringHelper
    {
        public static string UrlEncodeUTF8(string url)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(url);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] >= 0x80)
                {
                    sb.Append("%" + bytes[i].ToString("X").PadLeft(2, '0'));
                }
                else
                {
                    sb.Append((char)bytes[i]);
                }
            }
            return sb.ToString();
        }
    }
}
