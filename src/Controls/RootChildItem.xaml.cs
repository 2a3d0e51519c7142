using System.Windows;
using System.Windows.Controls;

namespace VoiceAssistantModel.Controls
{
    /// <summary>
    /// One bubble of the conversation; it shows its DataContext by the view model's type.
    /// </summary>
    public partial class RootChildItem : UserControl
    {
        private AlignType _contentAlign = AlignType.Left;

        public RootChildItem()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 气泡靠左或靠右
        /// </summary>
        public AlignType ContentAlign
        {
            get
            {
                return this._contentAlign;
            }
            set
            {
                this._contentAlign = value;
                this.bubble.HorizontalAlignment = value == AlignType.Left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            }
        }
    }
}
