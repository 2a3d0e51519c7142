/*
 * Turns the JSON content of a dialog service's add_dialog operation into a recognized line or a
 * reply. ViewModelManager.OnOperation creates the object, sets SerialNum and calls ParseMessage. A
 * Recognize result only updates the panel's RecognizeString, while a Response is shown as a
 * bubble. Every property setter raises PropertyChanged for bindings.
 */
using System;
using Newtonsoft.Json.Linq;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// One line of the conversation: what the user said, or the assistant's reply.
    /// </summary>
    public class DialogViewModel : ViewModelBase
    {
        private DialogType _dialogType;

        private string _recognizeString;

        public DialogViewModel()
        {
            // Set in the constructor so the panel can tell dialog models apart from other view
            // models by their service.
            this.ServiceType = ServiceType.Dialog;
        }

        /// <summary>
        /// 对话类型
        /// </summary>
        public DialogType DialogType
        {
            get
            {
                return this._dialogType;
            }
            set
            {
                this._dialogType = value;
                // The string must match the property name exactly, or bindings on it never update.
                this.OnPropertyChanged("DialogType");
            }
        }

        /// <summary>
        /// 识别文字
        /// </summary>
        public string RecognizeString
        {
            get
            {
                return this._recognizeString;
            }
            set
            {
                this._recognizeString = value;
                this.OnPropertyChanged("RecognizeString");
            }
        }

        /// <summary>
        /// Reads an add_dialog content: type "asr" is a recognized line, any other type a reply.
        /// Returns false when the content has no text.
        /// </summary>
        public override bool ParseMessage(string content)
        {
            Logger.Instance.Info("DialogViewModel", "ParseMessage", "Begin");
            try
            {
                JObject jObject = JObject.Parse(content);
                if (jObject["text"] == null)
                {
                    Logger.Instance.Error("DialogViewModel", "ParseMessage", "Parse Failed! text==null");
                    return false;
                }

                // For a string token this gives its raw text, such as hi from {"text":"hi"}; any
                // other token gives its JSON form.
                string text = jObject["text"].ToString();
                // A missing type, or any value other than asr, is taken as a reply.
                if (jObject["type"] != null && jObject["type"].ToString() == "asr")
                {
                    this.DialogType = DialogType.Recognize;
                    this.RecognizeString = text;
                }
                else
                {
                    this.DialogType = DialogType.Response;
                    this.ResponseString = text;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DialogViewModel", "ParseMessage", "Failed for {0}", ex.Message);
                // An empty content, which OnOperation passes when the message had none, makes
                // JObject.Parse throw and ends here.
                return false;
            }

            Logger.Instance.Info("DialogViewModel", "ParseMessage", "End");
            return true;
        }
    }
}
