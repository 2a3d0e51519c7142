using System;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// View model of the voice panel: the line the service last recognized.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private string _recognizeString = "";

        /// <summary>
        /// Raised with the new text each time RecognizeString is set.
        /// </summary>
        public event Action<string> OnRecognizeStringChanged;

        /// <summary>
        /// 识别结果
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
                if (this.OnRecognizeStringChanged != null)
                {
                    this.OnRecognizeStringChanged(value);
                }
            }
        }
    }
}
