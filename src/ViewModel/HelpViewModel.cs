using System;
using Newtonsoft.Json.Linq;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// Help text; the panel shows the default one when it opens with nothing else to show.
    /// </summary>
    public class HelpViewModel : ViewModelBase
    {
        public HelpViewModel()
        {
            this.ServiceType = ServiceType.Help;
            this.ResponseString = "您可以问我：今天天气怎么样？";
        }

        /// <summary>
        /// Takes the help text from the content; returns false when it has none.
        /// </summary>
        public override bool ParseMessage(string content)
        {
            Logger.Instance.Info("HelpViewModel", "ParseMessage", "Begin");
            try
            {
                JObject jObject = JObject.Parse(content);
                if (jObject["text"] == null)
                {
                    Logger.Instance.Error("HelpViewModel", "ParseMessage", "Parse Failed! text==null");
                    return false;
                }

                this.ResponseString = jObject["text"].ToString();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("HelpViewModel", "ParseMessage", "Failed for {0}", ex.Message);
                return false;
            }

            Logger.Instance.Info("HelpViewModel", "ParseMessage", "End");
            return true;
        }
    }
}
