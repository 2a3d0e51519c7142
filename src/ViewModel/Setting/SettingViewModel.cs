/*
 * Keeps the voice-assistant settings shown in the view in step with a separate service by
 * exchanging JSON text messages. Incoming channel messages whose msg is "setting" are routed by
 * command to a query-result or set-result handler. Those handlers update the bound properties on
 * the WPF dispatcher. SendQueryRequest and SendSetRequest build the outgoing JSON by string
 * interpolation and pass it to ViewModelManager. A query result replaces the speaker and trigger
 * lists and the current selections, then raises AddSelectionChangedEvent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace VoiceAssistantModel.ViewModel.Setting
{
    public class SettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Callback run as the final step of a successful query result, after the lists and current
        /// selections have been replaced; it is skipped when null.
        /// </summary>
        public System.Action AddSelectionChangedEvent;

        /// <summary>
        /// Initial text only; it is rebuilt from the trigger's name every time CurrentTrigger is
        /// assigned.
        /// </summary>
        private string _displayTips = "使用\"你好星语\"唤醒我";

        /// <summary>
        /// 显示唤醒词
        /// </summary>
        public string DisplayTips
        {
            get
            {
                return _displayTips;
            }
            set
            {
                _displayTips = value;
                OnPropertyChanged("DisplayTips");
            }
        }

        /// <summary>
        /// Both toggles raise a change only when the value really differs. The result handlers set
        /// them to true when the service omits the key.
        /// </summary>
        private Nullable<bool> _isWakeUpByVoiceOn = false;
        /// <summary>
        /// 语音唤醒开启状态
        /// </summary>
        public Nullable<bool> IsWakeUpByVoiceOn
        {
            get
            {
                return _isWakeUpByVoiceOn;
            }
            set
            {
                if (value != _isWakeUpByVoiceOn)
                {
                    _isWakeUpByVoiceOn = value;
                    OnPropertyChanged("IsWakeUpByVoiceOn");
                }
            }
        }

        private Nullable<bool> _isMultiTalkOn = false;
        /// <summary>
        /// 多轮对话开启状态
        /// </summary>
        public Nullable<bool> IsMultiTalkOn
        {
            get
            {
                return _isMultiTalkOn;
            }
            set
            {
                if (value != _isMultiTalkOn)
                {
                    _isMultiTalkOn = value;
                    OnPropertyChanged("IsMultiTalkOn");
                }
            }
        }

        /// <summary>
        /// The list is never edited in place. Each query result assigns a new list, which is what
        /// raises the change notification the view needs.
        /// </summary>
        private List<Speaker> _speakers = new List<Speaker>();
        /// <summary>
        /// 音效列表
        /// </summary>
        public List<Speaker> Speakers
        {
            get
            {
                return _speakers;
            }
            set
            {
                _speakers = value;
                OnPropertyChanged("Speakers");
            }
        }

        /// <summary>
        /// Derived after each query result: true only when more than one trigger word remains after
        /// filtering.
        /// </summary>
        private bool _isMultiTrigers = false;
        /// <summary>
        /// 是否包含多个唤醒词
        /// </summary>
        public bool IsMultiTrigers
        {
            get
            {
                return _isMultiTrigers;
            }
            set
            {
                _isMultiTrigers = value;
                OnPropertyChanged("IsMultiTrigers");
            }
        }

        private List<Trigger> _triggerWords = new List<Trigger>();
        /// <summary>
        /// 唤醒词列表
        /// </summary>
        public List<Trigger> TriggerWords
        {
            get
            {
                return _triggerWords;
            }
            set
            {
                _triggerWords = value;
                OnPropertyChanged("TriggerWords");
            }
        }

        private Speaker _currentSpeaker = new Speaker();
        /// <summary>
        /// 当前音效
        /// </summary>
        public Speaker CurrentSpeaker
        {
            get
            {
                return _currentSpeaker;
            }
            set
            {
                // Null and the value already held are ignored, so a failed match never clears the
                // selection and re-selecting the same item does not log or notify.
                if (value != null && value != _currentSpeaker)
                {
                    _currentSpeaker = value;
                    Logger.Instance.Info("SettingViewModel", "CurrentSpeaker", "CurrentSpeaker is {0}", value.name);
                    OnPropertyChanged("CurrentSpeaker");
                }
            }
        }

        private Trigger _currentTrigger = new Trigger();
        /// <summary>
        /// 当前触发词
        /// </summary>
        public Trigger CurrentTrigger
        {
            get
            {
                return _currentTrigger;
            }
            set
            {
                // There is no null check here: value.name is read, so assigning null throws.
                // Setting a trigger also rewrites DisplayTips with its name.
                _currentTrigger = value;
                DisplayTips = $"使用\"{value.name}\"唤醒我";
                OnPropertyChanged("CurrentTrigger");
            }
        }

        /// <summary>
        /// Set to true by a failed set result together with ErrorMessage, then cleared again by a
        /// one-shot 500 ms timer.
        /// </summary>
        private bool _isHasError = false;
        /// <summary>
        /// 设置成功或失败
        /// </summary>
        public bool IsHasError
        {
            set
            {
                _isHasError = value;
                OnPropertyChanged("IsHasError");
            }
            get
            {
                return _isHasError;
            }
        }

        private string _erorrMessage = "";
        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage
        {
            set
            {
                _erorrMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
            get
            {
                return _erorrMessage;
            }
        }

        /// <summary>
        /// The subscription is made only if the channel is already Registered when the view model
        /// is built. An instance created earlier never receives setting messages.
        /// </summary>
        public SettingViewModel()
        {
            // 监听消息
            if (ChannelClient.Instance.State == ChannelState.Registered)
            {
                ChannelClient.Instance.ChannelMessageEvent += Instance_ChannelMessageEvent;
            }
        }

        /// <summary>
        /// 消息处理
        /// </summary>
        /// <param name="message"></param>
        /// <param name="serialnum"></param>
        public void Instance_ChannelMessageEvent(string message, ushort serialnum)
        {
            // A message like {"msg":"setting","command":"query_result","content":{...}} reaches
            // ProcessCommand with content as JSON text. A missing msg or command key throws on
            // ToString and is only logged. Missing content, result or target become empty strings.
            Logger.Instance.Info("SettingViewModel", "Instance_ChannelMessageEvent", "Begin and message is {0}, Serialnum is {1}", message, serialnum);
            try
            {
                JObject jsonObject = JObject.Parse(message);
                string msg = jsonObject["msg"].ToString();
                string command = jsonObject["command"].ToString();
                string content = jsonObject["content"] == null ? "" : jsonObject["content"]?.ToString();
                string result = jsonObject["result"] == null ? "" : jsonObject["result"]?.ToString();
                string target = jsonObject["target"] == null ? "" : jsonObject["target"]?.ToString();
                if (msg == "setting")
                {
                    ProcessCommand(content, command, result, target);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingViewModel", "Instance_ChannelMessageEvent", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingViewModel", "Instance_ChannelMessageEvent", "End");
        }

        /// <summary>
        /// 消息处理
        /// </summary>
        /// <param name="content"></param>
        /// <param name="sCommand">命令类别</param>
        private void ProcessCommand(string content, string sCommand, string setResult, string target)
        {
            // Only the commands "query_result" and "set_result" are handled; any other command is
            // ignored.
            Logger.Instance.Info("SettingViewModel", "ProcessCommand", "Begin and content is {0}", content);
            try
            {
                switch (sCommand)
                {
                    // 查询结果
                    case "query_result":
                        OnQueryResult(content);
                        break;
                    // 设置结果, set_result
                    case "set_result":
                        OnSetResult(content, setResult, target);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingViewModel", "ProcessCommand", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingViewModel", "ProcessCommand", "End");
        }

        /// <summary>
        /// 设置结果
        /// </summary>
        /// <param name="content"></param>
        private void OnSetResult(string content, string setResult, string target)
        {
            // BeginInvoke queues the work asynchronously, so the "End" log can appear before the
            // result is applied. Exceptions inside the lambda are caught there, not by the caller.
            Logger.Instance.Info("SettingViewModel", "OnSetResult", "Begin ");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    JObject jsonObject = JObject.Parse(content);
                    JToken currentSpeaker = jsonObject["currentspeaker"];

                    // Convert.ToBoolean accepts "true" or "false" in any case. Any other text
                    // throws FormatException, and the catch then skips every later step.
                    IsWakeUpByVoiceOn = jsonObject["wakeonvoice"] == null ? true : Convert.ToBoolean(jsonObject["wakeonvoice"]?.ToString());
                    IsMultiTalkOn = jsonObject["multiroundvoice"] == null ? true : Convert.ToBoolean(jsonObject["multiroundvoice"]?.ToString());
                    if (jsonObject["wakeuponlockscreen"] != null)
                    {
                        var bOn = Convert.ToBoolean(jsonObject["wakeuponlockscreen"]?.ToString());
                    }

                    // An empty result (key absent) does not equal "success", so it takes the
                    // failure path.
                    if (setResult.ToLower() != "success")
                    {
                        // On failure, the selection moves back to the speaker id the service
                        // reports. This lookup throws when content has no currentspeaker, and the
                        // catch then skips the error display.
                        foreach (var speaker in Speakers)
                        {
                            if (speaker.id == (currentSpeaker["id"] == null ? "" : currentSpeaker["id"].ToString()))
                            {
                                CurrentSpeaker = speaker;
                                break;
                            }
                        }
                        ErrorMessage = "设置失败";
                        IsHasError = true;
                        // The timer is created on the UI thread inside the dispatcher callback. It
                        // fires once after 500 ms, clears the error, and stops itself.
                        DispatcherTimer timer = new DispatcherTimer();
                        timer.Interval = TimeSpan.FromMilliseconds(500);
                        timer.Tick += (object o, EventArgs args) =>
                        {
                            IsHasError = false;
                            ErrorMessage = "";
                            timer.Stop();
                        }
                        ;
                        timer.Start();
                    }
                    else if (target == "speaker")
                    {
                        // Runs only when the set succeeded and its target was the speaker.
                        ViewModelManager.Instance.SendSpeech("正在播放选中音效");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("SettingViewModel", "OnSetResult", "Failed for {0}", ex.Message);
                }
            }));
            Logger.Instance.Info("SettingViewModel", "OnSetResult", "End");
        }

        /// <summary>
        /// 查询结果
        /// </summary>
        /// <param name="content"></param>
        private void OnQueryResult(string content)
        {
            Logger.Instance.Info("SettingViewModel", "OnQueryResult", "Begin ");

            // Invoke is synchronous, so the channel thread waits until the UI thread has applied
            // the whole result.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    JObject jsonObject = JObject.Parse(content);
                    JToken currentSpeaker = jsonObject["currentspeaker"];
                    JToken currentTrigger = jsonObject["currenttrigger"];
                    JToken speakers = jsonObject["speakers"];
                    JToken triggers = jsonObject["triggers"];

                    // The speakers key is required: without it, ToList throws and nothing below is
                    // applied, including the toggles and the callback.
                    List<JToken> jTokens = speakers.ToList();
                    List<Speaker> speakersTemp = new List<Speaker>();
                    foreach (JToken speakerJ in jTokens)
                    {
                        Speaker speaker = new Speaker();
                        speaker.id = speakerJ["id"] == null ? "" : speakerJ["id"].ToString();
                        speaker.name = speakerJ["name"] == null ? "" : speakerJ["name"].ToString();
                        speaker.param = speakerJ["param"] == null ? "" : speakerJ["param"].ToString();
                        speakersTemp.Add(speaker);
                        // 最多3个音效
                        if (speakersTemp.Count == 3)
                        {
                            break;
                        }
                    }
                    Speakers = speakersTemp;

                    // If no speaker id matches the reported one, CurrentSpeaker keeps its old
                    // value because the setter is never reached.
                    foreach (var speaker in Speakers)
                    {
                        if (speaker.id == (currentSpeaker["id"] == null ? "" : currentSpeaker["id"].ToString()))
                        {
                            CurrentSpeaker = speaker;
                            break;
                        }
                    }

                    // The triggers key is optional. When it is absent, the previous TriggerWords
                    // stay and are matched again against currenttrigger below.
                    if (triggers != null)
                    {
                        List<JToken> jTokensT = triggers.ToList();
                        List<Trigger> triggersTemp = new List<Trigger>();
                        foreach (JToken triggerJ in jTokensT)
                        {
                            Trigger trigger = new Trigger();
                            trigger.id = triggerJ["id"] == null ? "" : triggerJ["id"].ToString();
                            trigger.name = triggerJ["name"] == null ? "" : triggerJ["name"].ToString();
                            trigger.param = triggerJ["param"] == null ? "" : triggerJ["param"].ToString();

                            // A trigger with id "1" is dropped unless IsXiaoXin is true, so it can
                            // never become CurrentTrigger on other devices.
                            if (ViewModelManager.Instance.IsXiaoXin == false && trigger.id == "1")
                            {
                                continue;
                            }

                            triggersTemp.Add(trigger);
                        }

                        TriggerWords = triggersTemp;
                    }
                    // currenttrigger is only read inside the loop, so a missing key throws only
                    // when TriggerWords is not empty.
                    foreach (var trigger in TriggerWords)
                    {
                        if (trigger.id == (currentTrigger["id"] == null ? "" : currentTrigger["id"].ToString()))
                        {
                            CurrentTrigger = trigger;
                            break;
                        }
                    }

                    // For example, three triggers with id "1" filtered out leaves two, so
                    // IsMultiTrigers becomes true.
                    if (TriggerWords.Count > 1)
                    {
                        IsMultiTrigers = true;
                    }
                    else
                    {
                        IsMultiTrigers = false;
                    }

                    IsWakeUpByVoiceOn = jsonObject["wakeonvoice"] == null ? true : Convert.ToBoolean(jsonObject["wakeonvoice"]?.ToString());
                    IsMultiTalkOn = jsonObject["multiroundvoice"] == null ? true : Convert.ToBoolean(jsonObject["multiroundvoice"]?.ToString());
                    if (jsonObject["wakeuponlockscreen"] != null)
                    {
                        var bOn = Convert.ToBoolean(jsonObject["wakeuponlockscreen"]?.ToString());
                    }

                    // Called last, so the subscriber sees the new lists and selections. It is not
                    // called when any earlier step threw.
                    if (AddSelectionChangedEvent != null)
                    {
                        AddSelectionChangedEvent();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("SettingViewModel", "OnQueryResult", "Failed for {0}", ex.Message);
                }
            }));

            Logger.Instance.Info("SettingViewModel", "OnQueryResult", "End");
        }

        /// <summary>
        /// 发起查询请求
        /// </summary>
        public void SendQueryRequest()
        {
            Logger.Instance.Info("SettingViewModel", "SendQueryRequest", "Begin ");
            try
            {
                // 查询请求, {"msg":"setting","command":"query"}
                string queryRequest = $"{{\"msg\":\"setting\",\"command\":\"query\"}}";
                // The reply arrives later as a "query_result" message through
                // Instance_ChannelMessageEvent.
                ViewModelManager.Instance.SendMessageToService(queryRequest);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingViewModel", "SendQueryRequest", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingViewModel", "SendQueryRequest", "End");
        }

        /// <summary>
        /// 发起设置请求
        /// </summary>
        /// <param name="settingItem"></param>
        /// <param name="setValue"></param>
        public void SendSetRequest(SettingItems settingItem, object setValue)
        {
            // setValue must match the item: a Trigger for TriggerWord, a Speaker for Speaker, and
            // a bool for the two toggles. A wrong type throws, from the null reference after "as"
            // or from the bool cast. The exception is logged and nothing is sent.
            Logger.Instance.Info("SettingViewModel", "SendSetRequest", "Begin ");
            string setRequest = string.Empty;
            try
            {
                switch (settingItem)
                {
                    case SettingItems.TriggerWord:
                        Trigger trigger = setValue as Trigger;
                        Logger.Instance.Info("SettingViewModel", "SendSetRequest", "trigger is {0}, and current speaker is {1}", trigger.name, CurrentTrigger.name);
                        // 设置触发词,{"msg":"setting","command":"set","target":"triggerword", "content": {"triggerword":{"name":"你好星语","id":"2","param":"模型关键词"}}}
                        setRequest = $"{{\"msg\":\"setting\",\"command\":\"set\",\"target\":\"triggerword\", \"content\": {{\"triggerword\":{{\"name\":\"{trigger.name}\",\"id\":\"{trigger.id}\",\"param\":\"{trigger.param}\"}}}}}}";
                        break;
                    case SettingItems.Speaker:
                        Speaker speaker = setValue as Speaker;
                        Logger.Instance.Info("SettingViewModel", "SendSetRequest", "speaker is {0}, and current speaker is {1}", speaker.name, CurrentSpeaker.name);
                        // 设置发音人,{"msg":"setting","command":"set","target":"speaker", "content": {"speaker":{"name":"小雅", "id":"010"}}}
                        setRequest = $"{{\"msg\":\"setting\",\"command\":\"set\",\"target\":\"speaker\", \"content\": {{\"speaker\":{{\"name\":\"{speaker.name}\",\"id\":\"{speaker.id}\"}}}}}}";
                        break;
                    case SettingItems.WakeOnVoice:
                        // 设置语音唤醒开启状态,{"msg":"setting","command":"set","target":"wakeonvoice", "content": {"wakeonvoice":"false"}}
                        setRequest = $"{{\"msg\":\"setting\",\"command\":\"set\",\"target\":\"wakeonvoice\", \"content\": {{\"wakeonvoice\":\"{(bool)setValue}\"}}}}";
                        break;
                    case SettingItems.MultiTalk:
                        // 设置多轮对话开启状态,{"msg":"setting","command":"set","target":"multiroundvoice", "content": {"multiroundvoice":"false"}}
                        setRequest = $"{{\"msg\":\"setting\",\"command\":\"set\",\"target\":\"multiroundvoice\", \"content\": {{\"multiroundvoice\":\"{(bool)setValue}\"}}}}";
                        break;
                }
                // A SettingItems value not handled above leaves setRequest empty, and the empty
                // string is still sent.
                ViewModelManager.Instance.SendMessageToService(setRequest);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingViewModel", "SendSetRequest", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingViewModel", "SendSetRequest", "End");
        }
    }
}
