using System.Windows.Controls;

namespace VoiceAssistantModel.Views
{
    /// <summary>
    /// WeatherItemView.xaml 的交互逻辑
    /// </summary>
    public partial class WeatherItemView : UserControl
    {
        /// <summary>
        /// The markup shows one forecast day, and this class adds no logic of its own.
        /// </summary>
        public WeatherItemView()
        {
            this.InitializeComponent();
        }
    }
}
