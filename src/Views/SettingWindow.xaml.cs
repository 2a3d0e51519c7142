/*
 * Settings window that binds a SettingViewModel, sends its changes, and places itself beside the
 * floating ball or the voice panel. The constructor subscribes to the view model's
 * AddSelectionChangedEvent, asks it for the current settings with SendQueryRequest, and then sets
 * it as the DataContext; the list SelectionChanged handlers are attached only when that event
 * fires. Toggle and list handlers send the new value through SendSetRequest and log a tracking
 * event. Positioning either reads owner geometry from WindowPositionHelper, or uses pixel values
 * stored by SetBallPosition and converted with MonitorDPIManager. Both close paths detach the view
 * model from ChannelClient before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VoiceAssistantModel;
using VoiceAssistantModel.Common;
using VoiceAssistantModel.ViewModel;
using VoiceAssistantModel.ViewModel.Setting;

namespace VoiceAssistantModel.Views
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        public Action ShowGuideEvent { get; set; }
        /// <summary>
        /// Created as a field initializer, so it exists before InitializeComponent runs.
        /// </summary>
        private SettingViewModel _viewModel = new SettingViewModel();

        /// <summary>
        /// Owner geometry, filled by SetWindowPostion or SetBallPosition and read by
        /// SetWindowPositionFromPixels.
        /// </summary>
        private double _ownerTop;
        private double _ownerLeft;
        private Size _ownerSize;

        /// <summary>
        /// Distance in device-independent units between the owner and this window.
        /// </summary>
        private double _gap = 10;

        public SettingWindow()
        {
            InitializeComponent();
            // Subscribing before SendQueryRequest ensures a handler is in place whenever the view
            // model raises the event.
            _viewModel.AddSelectionChangedEvent += AddSelectionChanged;
            _viewModel.SendQueryRequest();
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Each time the event fires, another handler pair is added. If it fires twice, every
        /// selection sends two set requests and two tracking events.
        /// </summary>
        private void AddSelectionChanged()
        {
            SpeakersList.SelectionChanged += VoiceSelected;
            TriggerWordsList.SelectionChanged += TriggerSelected;
        }

        #region Event handler
        private void EvritraVoice_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("SettingWindow", "EvritraVoice_Loaded", "Begin");
            EvvirioWapper.Instance.Track("Voice",
                "VoiceSettings", new Tuple<string, string>("OpenSetting", "1")
                );
            Logger.Instance.Info("SettingWindow", "EvritraVoice_Loaded", "End");
        }

        private void WakeUpByVoiceClicked(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("SettingWindow", "WakeUpByVoiceClicked", "Begin and selected choice is {0}", sender);
            try
            {
                var control = sender as ToggleButton;
                if (control != null)
                {
                    // IsChecked is a nullable bool, so an indeterminate toggle is passed on as
                    // null.
                    _viewModel.SendSetRequest(SettingItems.WakeOnVoice, control.IsChecked);
                }

                // The tracking call sits inside the try, so any exception here is logged by the
                // catch below instead of escaping the click handler.
                EvvirioWapper.Instance.Track("Voice",
                    "VoiceSettings", new Tuple<string, string>("EnableWakeupByVoice", control.IsChecked.ToString())
                    );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingWindow", "WakeUpByVoiceClicked", "Failed for {0}", ex.Message);

            }
            Logger.Instance.Info("SettingWindow", "WakeUpByVoiceClicked", "End");
        }

        private void MultiTalkClicked(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("SettingWindow", "MultiTalkClicked", "Begin and selected choice is {0}", sender);

            try
            {
                var control = sender as ToggleButton;
                if (control != null)
                {
                    _viewModel.SendSetRequest(SettingItems.MultiTalk, control.IsChecked);
                }

                EvvirioWapper.Instance.Track("Voice",
                    "VoiceSettings", new Tuple<string, string>("MultiTalk", control.IsChecked.ToString())
                    );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingWindow", "MultiTalkClicked", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingWindow", "MultiTalkClicked", "End");
        }

        private void VoiceSelected(object sender, SelectionChangedEventArgs e)
        {
            Logger.Instance.Info("SettingWindow", "VoiceSelected", "Begin and selected choice is {0}", sender);
            try
            {
                // SelectedItem is passed as an object, and the cast below expects a Speaker. An
                // exception from either call is logged and the handler continues to its End log.
                _viewModel.SendSetRequest(SettingItems.Speaker, this.SpeakersList.SelectedItem);


                EvvirioWapper.Instance.Track("Voice",
                    "VoiceSettings", new Tuple<string, string>("SpeakerMode", ((Speaker)this.SpeakersList.SelectedItem).id)
                    );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingWindow", "VoiceSelected", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingWindow", "VoiceSelected", "End");
        }

        private void TriggerSelected(object sender, SelectionChangedEventArgs e)
        {
            Logger.Instance.Info("SettingWindow", "TriggerSelected", "Begin");
            try
            {
                // The cast below expects Trigger items in TriggerWordsList; failures are caught
                // and logged as in VoiceSelected.
                _viewModel.SendSetRequest(SettingItems.TriggerWord, this.TriggerWordsList.SelectedItem);


                EvvirioWapper.Instance.Track("Voice",
                    "VoiceSettings", new Tuple<string, string>("TriggerWord", ((VoiceAssistantModel.ViewModel.Setting.Trigger)this.TriggerWordsList.SelectedItem).id)
                    );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingWindow", "TriggerSelected", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("SettingWindow", "TriggerSelected", "End");
        }

        private void CloseSettingWindow(object sender, RoutedEventArgs e)
        {
            // ChannelClient is a singleton whose event holds a reference to the view model's
            // handler. Removing the handler stops the closed window's view model from receiving
            // channel messages.
            ChannelClient.Instance.ChannelMessageEvent -= _viewModel.Instance_ChannelMessageEvent;
            this.Close();
        }

        private void MovingBarMouseMove(object sender, MouseEventArgs e)
        {
            // WPF's DragMove throws unless the left mouse button is down, so it is called only
            // while the button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        #endregion
        /// <summary>
        /// Ball: the window is centred horizontally on the ball and kept inside the work area
        /// width, then placed below or above the ball. Voice panel: the window goes to the panel's
        /// right, or to its left if there is no room. Any other owner type centres the window on
        /// screen and returns before the End log.
        /// </summary>
        public void SetWindowPostion(OwnerType ownerType)
        {
            Logger.Instance.Info("SettingWindow", "SetWindowPostion", "Begin");
            if (ownerType == OwnerType.Ball)
            {
                _ownerTop = VoiceAssistantModel.Common.WindowPositionHelper.Instance.BallPosition.Top;
                _ownerLeft = VoiceAssistantModel.Common.WindowPositionHelper.Instance.BallPosition.Left;
                _ownerSize = VoiceAssistantModel.Common.WindowPositionHelper.Instance.BallPosition.LocalSize;

                // Example: with a work area 1920 wide, a window 400 wide and a ball at left 1800
                // with width 60, 1800 + 30 + 200 = 2030 exceeds 1920, so Left becomes 1520.
                if (_ownerLeft + _ownerSize.Width / 2 + this.Width / 2 > SystemParameters.WorkArea.Width)//left position is out of screen
                {
                    this.Left = SystemParameters.WorkArea.Width - this.Width;
                }
                else if (_ownerLeft + _ownerSize.Width / 2 < this.Width / 2)
                {
                    this.Left = 0;
                }
                else
                {
                    this.Left = _ownerLeft + _ownerSize.Width / 2 + 20 - this.Width / 2;
                }

                // Goes below the ball with a _gap margin, or above it when there is not enough room
                // below.
                if (_ownerTop + _ownerSize.Height + this.Height + _gap > SystemParameters.WorkArea.Height)
                {
                    // Example: with the ball at top 900, height 60, a window 300 high, a gap of 10
                    // and a work area 1040 high, 1270 exceeds 1040, so Top becomes 900 - 300 - 10
                    // = 590.
                    this.Top = _ownerTop - this.Height - _gap;
                }
                else
                {
                    this.Top = _ownerTop + _ownerSize.Height + _gap;
                }

            }
            else if (ownerType == OwnerType.VoicePanel)
            {
                _ownerTop = VoiceAssistantModel.Common.WindowPositionHelper.Instance.VoicePanelPosition.Top;
                _ownerLeft = VoiceAssistantModel.Common.WindowPositionHelper.Instance.VoicePanelPosition.Left;
                _ownerSize = VoiceAssistantModel.Common.WindowPositionHelper.Instance.VoicePanelPosition.LocalSize;

                try
                {
                    double tmpLeft = _ownerLeft + _ownerSize.Width + _gap;
                    if (tmpLeft + this.Width > SystemParameters.WorkArea.Width)
                    {
                        this.Left = _ownerLeft - this.Width - 10;
                    }
                    else
                    {
                        this.Left = tmpLeft;
                    }

                    // Keeps the window level with the panel's top, but pulls it up so its bottom
                    // stays inside the work area.
                    if (_ownerTop + this.Height > SystemParameters.WorkArea.Height)
                    {
                        this.Top = SystemParameters.WorkArea.Height - this.Height;
                    }
                    else
                    {
                        this.Top = _ownerTop;
                    }

                    // Flipping to the left or upward can produce negative values, so both are
                    // clamped to keep the top-left corner on screen.
                    if (this.Left < 0)
                    {
                        this.Left = 0;
                    }
                    if (this.Top < 0)
                    {
                        this.Top = 0;
                    }
                }
                catch(Exception ex)
                {
                    Logger.Instance.Error("SettingWindow", "SetWindowPostion", "Failed for {0}", ex.Message);
                }
            }
            else
            {
                // WindowStartupLocation takes effect only when the window is first shown, so this
                // has no effect on a window that is already visible.
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                return;
            }
            Logger.Instance.Info("SettingWindow", "SetWindowPostion", "End");
        }

        /// <summary>
        /// Converts the stored owner left and top from pixels with GetDPIValue; the owner size is
        /// not converted and is only reduced by 35 in each dimension. Example at 144 DPI: left 1500
        /// becomes 1000, a 100 by 100 owner becomes 65 by 65, and a window 300 wide gives tmpLeft =
        /// 1000 + 32.5 - 150 = 882.5.
        /// </summary>
        public void SetWindowPositionFromPixels()
        {
            Logger.Instance.Info("SettingWindow", "SetWindowPositionFromPixels", "Begin");
            try
            {
                double ownerLeft = MonitorDPIManager.GetDPIValue(_ownerLeft);
                double ownerTop = MonitorDPIManager.GetDPIValue(_ownerTop);
                var ownerSize = new Size(_ownerSize.Width - 35, _ownerSize.Height - 35);
                double tmpLeft = ownerLeft + ownerSize.Width / 2 - this.Width / 2;
                double tmpTop = ownerTop + ownerSize.Height + 5;

                if (tmpLeft + this.Width > SystemParameters.WorkArea.Width)
                {
                    this.Left = SystemParameters.WorkArea.Width - this.Width;
                }
                else
                {
                    this.Left = tmpLeft - 5;//adjust ,for second monitor
                }

                if (tmpTop + this.Height > SystemParameters.WorkArea.Height)
                {
                    // If the window would run past the bottom of the work area, it is placed
                    // directly above the owner with no gap.
                    this.Top = ownerTop - this.Height;
                }
                else
                {
                    this.Top = tmpTop;
                }


                // Moving the window to the right edge or above the owner can produce negative
                // coordinates, so both are clamped to 0.
                if (this.Left < 0)
                {
                    this.Left = 0;
                }
                if (this.Top < 0)
                {
                    this.Top = 0;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SettingWindow", "SetWindowPositionFromPixels", "Failed for {0}", ex.Message);
            }

            Logger.Instance.Info("SettingWindow", "SetWindowPositionFromPixels", "End");
        }

        /// <summary>
        /// Only stores values; call this before SetWindowPositionFromPixels, which reads them.
        /// </summary>
        public void SetBallPosition(double ownerLeft, double ownerTop, Size ownerSize)
        {
            _ownerTop = ownerTop;
            _ownerLeft = ownerLeft;
            _ownerSize = ownerSize;
        }

        /// <summary>
        /// Asks the view model manager to show the user guide anchored to the ball, if any handler
        /// is registered. It then detaches the view model and closes, the same as
        /// CloseSettingWindow.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (VoiceAssistantModel.ViewModel.ViewModelManager.Instance.ShowVoicePanelEvent != null)
            {
                VoiceAssistantModel.ViewModel.ViewModelManager.Instance.ShowVoicePanelEvent(ViewType.UserGuideView, OwnerType.Ball);
            }
            ChannelClient.Instance.ChannelMessageEvent -= _viewModel.Instance_ChannelMessageEvent;
            this.Close();
        }

    }
}
