using System;
using System.Windows;
using VoiceAssistantModel.Common;
using VoiceAssistantModel.ViewModel;
using VoiceAssistantModel.Views;

namespace VoiceAssistantModel
{
    /// <summary>
    /// The start: opens the views that the view model manager asks for, and runs while the
    /// channel to the voice service stands.
    /// </summary>
    public partial class App : Application
    {
        private VoicePanelWindow _voicePanelWindow;

        private SettingWindow _settingWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.Instance.Info("App", "OnStartup", "Begin");
            base.OnStartup(e);
            ViewModelManager.Instance.ShowVoicePanelEvent = this.ShowView;
            // Creating the sign-in manager initialises the sign-in library.
            EvritraIDManager evritraIDManager = EvritraIDManager.Instance;

            ChannelClient.Instance.ChannelNotifyEvent += this.OnChannelNotify;
            if (!ChannelClient.Instance.StartChannel("floatingpoint", "floatingpoint"))
            {
                Logger.Instance.Error("App", "OnStartup", "Failed for {0}", "the voice service cannot be reached");
                this.Shutdown();
                return;
            }

            if (ViewModelManager.Instance.IsXiaoXin && RegisterHelper.GetUserGuideRegistry("ShowXiaoXinPrompt") != "1")
            {
                this.ShowView(ViewType.NewTriggerWordsTip, OwnerType.Ball);
            }
            Logger.Instance.Info("App", "OnStartup", "End");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Instance.Info("App", "OnExit", "Begin");
            ChannelClient.Instance.ChannelNotifyEvent -= this.OnChannelNotify;
            ChannelClient.Instance.StopChannel(true);
            base.OnExit(e);
            Logger.Instance.Info("App", "OnExit", "End");
        }

        /// <summary>
        /// The service went away: the program ends with it.
        /// </summary>
        private void OnChannelNotify(ChannelState state, string content)
        {
            Logger.Instance.Info("App", "OnChannelNotify", "Begin and state is {0}", state);
            if (state == ChannelState.Disconnect)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Shutdown();
                }));
            }
            Logger.Instance.Info("App", "OnChannelNotify", "End");
        }

        /// <summary>
        /// Opens the view on the UI thread; the panel and the settings window one at a time.
        /// </summary>
        private void ShowView(ViewType viewType, OwnerType ownerType)
        {
            Logger.Instance.Info("App", "ShowView", "Begin and viewType is {0}, ownerType is {1}", viewType, ownerType);
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    switch (viewType)
                    {
                        case ViewType.VoicePanelView:
                            if (this._voicePanelWindow == null)
                            {
                                this._voicePanelWindow = new VoicePanelWindow();
                                this._voicePanelWindow.Closed += (sender, args) => this._voicePanelWindow = null;
                                this._voicePanelWindow.Show();
                            }
                            break;
                        case ViewType.SettingView:
                            if (this._settingWindow == null)
                            {
                                this._settingWindow = new SettingWindow();
                                this._settingWindow.Closed += (sender, args) => this._settingWindow = null;
                                this._settingWindow.SetWindowPostion(ownerType);
                                this._settingWindow.Show();
                            }
                            break;
                        case ViewType.UserGuideView:
                            if (!VoiceUserGuide.isShowing)
                            {
                                VoiceUserGuide voiceUserGuide = new VoiceUserGuide();
                                voiceUserGuide.SetUserGuidePosition();
                                voiceUserGuide.Show();
                            }
                            break;
                        case ViewType.NewTriggerWordsTip:
                            new VoiceUserGuide(true).Show();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("App", "ShowView", "Failed for {0}", ex.Message);
                }
            }));
            Logger.Instance.Info("App", "ShowView", "End");
        }
    }
}
