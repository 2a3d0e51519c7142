// Stand-in for the product's voice service, which cannot be had. It does no listening,
// recognition or speech: it keeps the settings and the voice_enable state, answers the program's
// requests with the messages the real service sends, prints every message it receives, and sends
// each line typed on its standard input to the program as a request, so that a tester can push
// a weather, musickuwo, bluetooth, help or lenovoid message.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel;

namespace VoiceService
{
    public class Program
    {
        private static readonly object _stateLock = new object();

        private static readonly JObject _settings = JObject.Parse(
            "{\"speakers\":[{\"name\":\"小雅\",\"id\":\"010\",\"param\":\"xiaoya\"},{\"name\":\"小峰\",\"id\":\"011\",\"param\":\"xiaofeng\"}]," +
            "\"triggers\":[{\"name\":\"你好小新\",\"id\":\"1\",\"param\":\"xiaoxin\"},{\"name\":\"你好星语\",\"id\":\"2\",\"param\":\"xingyu\"},{\"name\":\"星语星语\",\"id\":\"3\",\"param\":\"xingyu2\"}]," +
            "\"currentspeaker\":{\"name\":\"小雅\",\"id\":\"010\",\"param\":\"xiaoya\"}," +
            "\"currenttrigger\":{\"name\":\"你好星语\",\"id\":\"2\",\"param\":\"xingyu\"}," +
            "\"wakeonvoice\":\"true\",\"multiroundvoice\":\"true\"}");

        private static bool _voiceEnabled;

        private static ServiceChannel _channel;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : ChannelClient.VOICE_CHANNEL_PORT;
            _channel = new ServiceChannel(port);
            _channel.MessageReceived += OnMessage;
            _channel.Start();
            Console.WriteLine("voice service stand-in listening on 127.0.0.1:{0}; each line typed is sent as a request", _channel.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    ushort serialnum = _channel.SendRequest(line, true);
                    Console.WriteLine(">> request {0}: {1}", serialnum, line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("not sent: {0}", ex.Message);
                }
            }
            _channel.Stop();
        }

        private static void OnMessage(PackageType type, ushort serialnum, string message)
        {
            Console.WriteLine("<< {0} {1}: {2}", type, serialnum, message);
            JObject json = JObject.Parse(message);
            string msg = (string)json["msg"];
            string command = (string)json["command"];
            string answer = null;
            lock (_stateLock)
            {
                if (msg == "client_request" && command == "wakeup")
                {
                    answer = MessageAssembler.EngineStatus("wakeup");
                }
                else if (msg == "client_request" && command == "stop")
                {
                    answer = MessageAssembler.EngineStatus("sleep");
                }
                else if (msg == "client_request" && command == "recognize_request")
                {
                    answer = MessageAssembler.AddDialog((string)json["content"]["text"]);
                }
                else if (msg == "setting" && command == "query")
                {
                    answer = new JObject(new JProperty("msg", "setting"), new JProperty("command", "query_result"), new JProperty("content", _settings)).ToString(Newtonsoft.Json.Formatting.None);
                }
                else if (msg == "setting" && command == "set")
                {
                    string target = (string)json["target"];
                    string result = ApplySetting(target, json["content"]) ? "success" : "failed";
                    answer = new JObject(new JProperty("msg", "setting"), new JProperty("command", "set_result"), new JProperty("result", result),
                        new JProperty("target", target), new JProperty("content", _settings)).ToString(Newtonsoft.Json.Formatting.None);
                }
                else if (msg == "voice_enable" && command == "set")
                {
                    _voiceEnabled = (string)json["content"]["enable"] == "true";
                    answer = MessageAssembler.VoiceEnable_SetRequest(_voiceEnabled);
                }
            }
            if (answer != null)
            {
                _channel.SendRequest(answer);
                Console.WriteLine(">> {0}", answer);
            }
        }

        /// <summary>
        /// Changes one setting; false when the target or the chosen item is unknown.
        /// </summary>
        private static bool ApplySetting(string target, JToken content)
        {
            switch (target)
            {
                case "speaker":
                    return Choose("speakers", "currentspeaker", content["speaker"]);
                case "triggerword":
                    return Choose("triggers", "currenttrigger", content["triggerword"]);
                case "wakeonvoice":
                case "multiroundvoice":
                    _settings[target] = ((string)content[target]).ToLowerInvariant();
                    return true;
            }
            return false;
        }

        private static bool Choose(string listName, string currentName, JToken chosen)
        {
            JToken item = _settings[listName].FirstOrDefault(t => (string)t["id"] == (string)chosen["id"]);
            if (item == null)
            {
                return false;
            }
            _settings[currentName] = item.DeepClone();
            return true;
        }
    }
}
