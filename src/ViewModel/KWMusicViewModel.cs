/*
 * Answers a music-player command with an install prompt: ParseMessage picks the prompt text from
 * the JSON "type" value, sets ResponseString and the bindable TailString, and reports the joined
 * text to ViewModelManager with status 0.
 */
using System;
using Newtonsoft.Json.Linq;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// 酷我音乐播放器的ViewModelBase
    /// </summary>
    public class KWMusicViewModel : ViewModelBase
    {
        /// <summary>
        /// 点击并跳转下载酷我应用图片的文字
        /// </summary>
        private string _tailString;

        /// <summary>
        /// 构造函数
        /// </summary>
        public KWMusicViewModel()
        {
            this.ServiceType = ServiceType.MusicKuwo;
        }

        /// <summary>
        /// 尾部文字
        /// </summary>
        public string TailString
        {
            get
            {
                return this._tailString;
            }

            set
            {
                this._tailString = value;
                OnPropertyChanged(nameof(this.TailString));
            }
        }

        #region public methods

        public override bool ParseMessage(string content)
        {
            Logger.Instance.Info("KWMusicViewModel", "ParseMessage", "Begin");
            bool isHandle = true;

            try
            {

                JObject jObject = JObject.Parse(content);
                // A missing "type" key is treated as "appnotinstalled"; any type not matched below
                // leaves both strings at their previous values.
                var type = jObject["type"] == null ? "appnotinstalled" : jObject["type"].ToString();
                switch (type)
                {
                    case "appnotinstalled":
                        this.ResponseString = "应用未安装，请点击";
                        this.TailString = "安装应用";
                        break;
                    case "appuncompatible":
                        this.ResponseString = "您的音乐播放器不支持语音命令，请点击";
                        this.TailString = "安装应用";
                        break;
                }

                // For "appnotinstalled" this gives "应用未安装，请点击这里安装应用".
                var text = $"{this.ResponseString}这里{this.TailString}";

                ViewModelManager.Instance.ResponseOfOperation(ServiceType.MusicKuwo, 0, this.SerialNum, "酷我音乐", text);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("KWMusicViewModel", "ParseMessage", "failed for {0}", ex.Message);
            }

            Logger.Instance.Info("KWMusicViewModel", "ParseMessage", "End");
            // Returns true on every path, including after a logged exception.
            return isHandle;
        }
        #endregion
    }
}
