using System.ComponentModel;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// Base of the view models: property change notification, the service a view model answers
    /// and the reply text that the panel shows.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        private ServiceType _serviceType;

        private string _responseString;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 服务类型
        /// </summary>
        public ServiceType ServiceType
        {
            get
            {
                return this._serviceType;
            }
            set
            {
                this._serviceType = value;
                this.OnPropertyChanged("ServiceType");
            }
        }

        /// <summary>
        /// 回复文字
        /// </summary>
        public string ResponseString
        {
            get
            {
                return this._responseString;
            }
            set
            {
                this._responseString = value;
                this.OnPropertyChanged("ResponseString");
            }
        }

        /// <summary>
        /// Serial number of the service's request that this view model answers; 0 when none.
        /// </summary>
        public ushort SerialNum { get; set; }

        /// <summary>
        /// Fills the view model from a message's content; true when it is to be shown.
        /// </summary>
        public virtual bool ParseMessage(string content)
        {
            return false;
        }

        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
