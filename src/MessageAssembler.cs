/*
 * Builds the JSON text messages sent over the channel by string formatting, and maps client types
 * to and from their wire names. Values are inserted verbatim between quotes, except in AddDialog,
 * whose text goes through JsonConvert.ToString. RegisterRequest gives the text that
 * ChannelClient.RegisterClient sends, and RegisterResponse gives the reply shape that
 * RegisterClient checks.
 */
using Newtonsoft.Json;

namespace VoiceAssistantModel
{
    public class StatusContent
    {
        public string Command { get; set; }
        public string Trigger { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// -1 means unset; EngineStatus writes intensity only when it is 0 or more.
        /// </summary>
        public int Intensity { get; set; } = -1;
        public string Text { get; set; }
    }

    public class MessageAssembler
    {
        /// <summary>
        /// Doubled braces in the format are literal braces. Type a and name b give {
        /// "msg":"connect","command":"register","action":"request","content":{
        /// "type":"a","name":"b" } }.
        /// </summary>
        public static string RegisterRequest(string type, string name)
        {
            return "{ \"msg\":\"connect\",\"command\":\"register\",\"action\":\"request\",\"content\":" +
                string.Format("{{ \"type\":\"{0}\",\"name\":\"{1}\" }} }}", type, name);
        }

        /// <summary>
        /// Result is success or failed, and errcode is written as a bare number.
        /// </summary>
        public static string RegisterResponse(bool isSuccess, int errcode)
        {
            string content = "{ \"msg\":\"connect\",\"command\":\"register\",\"action\":\"response\",\"content\":";
            if (isSuccess)
            {
                content += string.Format("{{ \"result\":\"success\",\"errcode\":{0} }} }}", errcode);
            }
            else
            {
                content += string.Format("{{ \"result\":\"failed\",\"errcode\":{0} }} }}", errcode);
            }

            return content;
        }

        /// <summary>
        /// Each optional field is written with a trailing comma, and text always comes last, so the
        /// content object is well formed whichever fields are present. string.Format writes a null
        /// text as an empty string. Command x with intensity 3 gives {
        /// "msg":"engine_status","command":"x", "content": {"intensity":3,"text":"" } }.
        /// </summary>
        public static string EngineStatus(string command, string result = null, string trigger = null, int intensity = -1, string text = null)
        {
            string content = string.Format("{{ \"msg\":\"engine_status\",\"command\":\"{0}\", \"content\": {{", command);
            if(result != null)
            {
                content += string.Format("\"result\":\"{0}\",", result);
            }
            if (trigger != null)
            {
                content += string.Format("\"trigger\":\"{0}\",", trigger);
            }
            if (intensity >= 0)
            {
                content += string.Format("\"intensity\":{0},", intensity);
            }
            content += string.Format("\"text\":\"{0}\" }} }}", text);

            return content;
        }

        /// <summary>
        /// Gives the same output as the other overload, using the properties of content. A null
        /// argument gives an empty string rather than a message.
        /// </summary>
        public static string EngineStatus(StatusContent content)
        {
            if (content == null)
            {
                return "";
            }

            string command = content.Command;
            string result = content.Result;
            string trigger = content.Trigger;
            int intensity = content.Intensity;
            string text = content.Text;

            string message = string.Format("{{ \"msg\":\"engine_status\",\"command\":\"{0}\", \"content\": {{", command);
            if (result != null)
            {
                message += string.Format("\"result\":\"{0}\",", result);
            }
            if (trigger != null)
            {
                message += string.Format("\"trigger\":\"{0}\",", trigger);
            }
            if (intensity >= 0)
            {
                message += string.Format("\"intensity\":{0},", intensity);
            }
            message += string.Format("\"text\":\"{0}\" }} }}", text);

            return message;
        }

        public static string AddDialog(string text, bool isASR = false)
        {
            string content = "{ \"msg\":\"operation\",\"service\":\"dialog\",\"command\":\"add_dialog\", \"content\": {";
            string type = isASR ? "asr" : "common";
            content += string.Format("\"type\":\"{0}\",", type);
            // JsonConvert.ToString quotes and escapes the text, so the format puts no quotes
            // around it.
            content += string.Format("\"text\":{0} }} }}", JsonConvert.ToString(text));

            return content;
        }

        /// <summary>
        /// content is inserted without quotes, so the caller passes JSON text such as an object or
        /// a quoted string. service and content are omitted when null, and the closing brace is
        /// added last.
        /// </summary>
        public static string Operation(string command, string service = null, string content = null)
        {
            string msg = string.Format("{{ \"msg\":\"operation\",\"command\":\"{0}\"", command);
            if (service != null)
            {
                msg += string.Format(",\"service\":\"{0}\"", service);
            }
            if (content != null)
            {
                msg += string.Format(",\"content\":{0}", content);
            }
            msg += "}";

            return msg;
        }

        public static string RecognizeRequest(string text)
        {
            return "{ \"msg\":\"client_request\",\"command\":\"recognize_request\", \"content\": {" +
                string.Format("\"text\":\"{0}\" }} }}", text);
        }

        internal static string QueryHotKey()
        {
            // Fixed message with an empty content object.
            return "{ \"msg\":\"hotkey\",\"command\":\"query\", \"content\": {}}";
        }

        public static string Wakeup(string command)
        {
            // The command alone makes up the request; there is no content object.
            return string.Format("{{ \"msg\":\"client_request\",\"command\":\"{0}\"}}", command);
        }

        public static string SpeechRequest(string command, string text)
        {
            return string.Format("{{ \"msg\":\"client_request\",\"command\":\"{0}\", \"content\": {{\"text\": \"{1}\"}}}}", command, text);
        }

        public static string EvritraIdResponse(string userid, string st)
        {
            return string.Format("{{ \"msg\":\"lenovoid\",\"command\":\"query_result\", \"content\": {{\"id\": \"{0}\", \"st\": \"{1}\"}}}}", userid, st);
        }

        public static string VoiceExperienceRequest(bool isAvailable)
        {
            string available = isAvailable ? "true" : "false";
            // The flag is sent as the quoted string "true" or "false", not as a JSON boolean;
            // VoiceEnable_SetRequest does the same.
            return string.Format("{{ \"msg\":\"voice_experience\",\"command\":\"set\", \"content\": {{\"isavailable\": \"{0}\"}}}}", available);
        }

        public static string VoiceEnable_SetRequest(bool enable)
        {
            string str_enable = enable ? "true" : "false";
            return string.Format("{{ \"msg\":\"voice_enable\",\"command\":\"set\", \"content\": {{\"enable\": \"{0}\" }}}}", str_enable);
        }

        public static string UpdateLocationRequest()
        {
            return "{ \"msg\":\"client_request\",\"command\":\"updatelocation\", \"content\": { }}";
        }

        /// <summary>
        /// Exact, case-sensitive match on the wire name; any other value, null included, gives
        /// Unknown.
        /// </summary>
        public static ClientType ClientNameToType(string name)
        {
            switch (name)
            {
                case "voicepanel":
                    return ClientType.VoicePanel;
                case "voicepanellite":
                    return ClientType.VoicePanelLite;
                case "smartlenovo":
                    return ClientType.SmartEvritra;
                case "cookbook":
                    return ClientType.Cookbook;
                case "music":
                    return ClientType.Music;
            }
            return ClientType.Unknown;
        }

        /// <summary>
        /// Inverse of ClientNameToType, so the five known names round-trip; any other enum value
        /// gives unknown.
        /// </summary>
        public static string ClientTypeToName(ClientType type)
        {
            switch (type)
            {
                case ClientType.VoicePanel:
                    return "voicepanel";
                case ClientType.VoicePanelLite:
                    return "voicepanellite";
                case ClientType.SmartEvritra:
                    return "smartlenovo";
                case ClientType.Cookbook:
                    return "cookbook";
                case ClientType.Music:
                    return "music";
            }

            return "unknown";
        }

        /// <summary>
        /// Service types other than the three listed keep the default app. Status 0 gives success,
        /// 1 gives fail, and any other value gives notsupport, so status 2 is reported as
        /// notsupport.
        /// </summary>
        internal static string ResponseStatus(ServiceType type, int status, string keyword, string response)
        {
            string service = "app";
            switch (type)
            {
                case ServiceType.AppControl:
                    service = "app";
                    break;
                case ServiceType.MusicKuwo:
                    service = "musickuwo";
                    break;
                case ServiceType.Bluetooth:
                    service = "bluetooth";
                    break;
            }

            string stat = "notsupport";
            if (status == 0)
            {
                stat = "success";
            }
            else if (status == 1)
            {
                stat = "fail";
            }

            return string.Format("{{ \"msg\":\"client_response\",\"service\":\"{0}\",\"command\":\"operation_result\",\"content\":{{\"result\":\"{1}\", \"text\":\"{2}\", \"response\":\"{3}\" }} }}",
                service, stat, keyword, response);
        }
    }
}
