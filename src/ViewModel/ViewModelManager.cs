using System;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel.ViewModel.Setting;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// Receives the service's messages, turns them into view models for the panel, and sends the
    /// program's requests to the service. It touches no window: the windows subscribe to its
    /// events and marshal to their own dispatcher.
    /// </summary>
    public class ViewModelManager
    {
        private static object _sLock = new object();
        private static ViewModelManager _sInstance;

        /// <summary>
        /// Opens the view it names, placed by the owner; set by the start.
        /// </summary>
        public Action<ViewType, OwnerType> ShowVoicePanelEvent;

        public event EventHandler CloseVoicePanlEvent;

        /// <summary>
        /// Raised with a view model to show and the message's finish flag, null when absent.
        /// </summary>
        public event Action<ViewModelBase, string> AddRootChildItemEvent;

        public event Action ClearLastDialogContextEvent;

        public event Action OnVoiceInputEvent;

        private ViewModelManager()
        {
            Logger.Instance.Info("ViewModelManager", "ViewModelManager", "Begin");
            this.MainViewModel = new MainWindowViewModel();
            string systemFamily = NativeHelper.Get64BitRegistryKey("HKEY_LOCAL_MACHINE", @"HARDWARE\DESCRIPTION\System\BIOS", "SystemFamily");
            this.IsXiaoXin = !string.IsNullOrEmpty(systemFamily) && systemFamily.Contains("XiaoXin");
            ChannelClient.Instance.ChannelMessageEvent += this.OnChannelMessage;
            Logger.Instance.Info("ViewModelManager", "ViewModelManager", "End");
        }

        public static ViewModelManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ViewModelManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public MainWindowViewModel MainViewModel { get; private set; }

        /// <summary>
        /// The view model that a panel opened for it shows on Loaded.
        /// </summary>
        public ViewModelBase CurrentViewModel { get; set; }

        public bool IsThereDialogToShow { get; set; }

        public bool IsLastDialogFinished { get; set; }

        public bool IsUserInputText { get; set; }

        /// <summary>
        /// True once the service went to sleep; the panel then closes when the user leaves it.
        /// </summary>
        public bool WaitingForCloseWindow { get; set; }

        public bool IsVoiceEnabled { get; set; }

        /// <summary>
        /// True on a machine whose BIOS system family names XiaoXin; read once.
        /// </summary>
        public bool IsXiaoXin { get; private set; }

        /// <summary>
        /// The wake word the service last reported.
        /// </summary>
        public Trigger CurrentTrigger { get; set; }

        public bool SendMessageToService(string message, MessageCallback callback = null)
        {
            return ChannelClient.Instance.SendMessage(message, callback);
        }

        /// <summary>
        /// Answers the service's request serialNum with the result of a domain operation.
        /// </summary>
        public bool ResponseOfOperation(ServiceType type, int status, ushort serialNum, string keyword, string response)
        {
            return ChannelClient.Instance.ResponseMessage(MessageAssembler.ResponseStatus(type, status, keyword, response), serialNum);
        }

        public void SendSpeech(string text)
        {
            this.SendMessageToService(MessageAssembler.SpeechRequest("speech", text));
        }

        /// <summary>
        /// Asks the service to start listening, or to stop.
        /// </summary>
        public void WakeUpByCick(bool isWakeUp)
        {
            this.SendMessageToService(MessageAssembler.Wakeup(isWakeUp ? "wakeup" : "stop"));
        }

        public void OnClosePanelRequest()
        {
            this.WakeUpByCick(false);
        }

        public void SendEvritraIDInfoToService(string userId, string st)
        {
            this.SendMessageToService(MessageAssembler.EvritraIdResponse(userId, st));
        }

        /// <summary>
        /// Back to the values a new panel starts from; called when the panel closes.
        /// </summary>
        public void ResetVMMProperties()
        {
            this.CurrentViewModel = null;
            this.IsThereDialogToShow = false;
            this.IsLastDialogFinished = false;
            this.IsUserInputText = false;
            this.WaitingForCloseWindow = false;
            this.MainViewModel.RecognizeString = "";
        }

        /// <summary>
        /// Dispatches a request from the service by its msg; runs on the channel's thread.
        /// </summary>
        private void OnChannelMessage(string message, ushort serialnum)
        {
            Logger.Instance.Info("ViewModelManager", "OnChannelMessage", "Begin and message is {0}, Serialnum is {1}", message, serialnum);
            try
            {
                JObject jsonObject = JObject.Parse(message);
                string msg = jsonObject["msg"] == null ? "" : jsonObject["msg"].ToString();
                string command = jsonObject["command"] == null ? "" : jsonObject["command"].ToString();
                JToken content = jsonObject["content"];
                string finish = jsonObject["finish"] == null ? null : jsonObject["finish"].ToString();
                switch (msg)
                {
                    case "engine_status":
                        this.OnEngineStatus(command);
                        break;
                    case "operation":
                        string service = jsonObject["service"] == null ? "" : jsonObject["service"].ToString();
                        this.OnOperation(service, command, content == null ? "" : content.ToString(), finish, serialnum);
                        break;
                    case "setting":
                        if (content != null && content["currenttrigger"] != null)
                        {
                            this.CurrentTrigger = content["currenttrigger"].ToObject<Trigger>();
                        }
                        break;
                    case "voice_enable":
                        this.IsVoiceEnabled = content["enable"].ToString() == "true";
                        break;
                    case "lenovoid":
                        if (command == "query")
                        {
                            EvritraIDManager.Instance.QueryEvritraIDInfo(content.ToString());
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ViewModelManager", "OnChannelMessage", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("ViewModelManager", "OnChannelMessage", "End");
        }

        /// <summary>
        /// wakeup opens the panel, or clears a finished conversation in the open one, and hands
        /// it the voice input; sleep lets the panel close.
        /// </summary>
        private void OnEngineStatus(string command)
        {
            if (command == "wakeup")
            {
                this.WaitingForCloseWindow = false;
                if (this.AddRootChildItemEvent == null)
                {
                    if (this.ShowVoicePanelEvent != null)
                    {
                        this.ShowVoicePanelEvent(ViewType.VoicePanelView, OwnerType.Ball);
                    }
                }
                else if (this.IsLastDialogFinished && this.ClearLastDialogContextEvent != null)
                {
                    this.ClearLastDialogContextEvent();
                }
                if (this.OnVoiceInputEvent != null)
                {
                    this.OnVoiceInputEvent();
                }
            }
            else if (command == "sleep")
            {
                this.WaitingForCloseWindow = true;
                if (this.CloseVoicePanlEvent != null)
                {
                    this.CloseVoicePanlEvent(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Builds the view model of a domain operation and shows it when it parses: in the open
        /// panel, or in a panel opened for it.
        /// </summary>
        private void OnOperation(string service, string command, string content, string finish, ushort serialnum)
        {
            ViewModelBase viewModel = null;
            switch (service)
            {
                case "dialog":
                    if (command == "add_dialog")
                    {
                        viewModel = new DialogViewModel();
                    }
                    break;
                case "weather":
                    viewModel = new WeatherViewModel();
                    break;
                case "musickuwo":
                    viewModel = new KWMusicViewModel();
                    break;
                case "bluetooth":
                    viewModel = new BluetoothViewModel();
                    break;
                case "help":
                    viewModel = new HelpViewModel();
                    break;
            }
            if (viewModel == null)
            {
                return;
            }

            viewModel.SerialNum = serialnum;
            if (!viewModel.ParseMessage(content))
            {
                return;
            }

            // A recognized line goes to the panel's own view model, which echoes it before the
            // reply.
            DialogViewModel dialog = viewModel as DialogViewModel;
            if (dialog != null && dialog.DialogType == DialogType.Recognize)
            {
                this.MainViewModel.RecognizeString = dialog.RecognizeString;
                return;
            }

            if (this.AddRootChildItemEvent != null)
            {
                this.AddRootChildItemEvent(viewModel, finish);
            }
            else
            {
                this.CurrentViewModel = viewModel;
                this.IsThereDialogToShow = true;
                if (this.ShowVoicePanelEvent != null)
                {
                    this.ShowVoicePanelEvent(ViewType.VoicePanelView, OwnerType.Ball);
                }
            }
        }
    }
}
