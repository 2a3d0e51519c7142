/*
 * Shows a paged voice-assistant guide whose pages sit side by side in one strip, moved by changing
 * the voiceGuideSwitchPage transform's X by 330 per page, mostly through a shared storyboard.
 * Loaded picks the start: a welcome-only mode jumps the strip and hides navigation; otherwise page
 * 1 is shown, or page 2 if voice is already enabled. Navigation clicks call ShowVoiceGuidePage
 * with the page being left before changing CurrentPageNumber, and StoryboardInprogress blocks
 * clicks while a slide runs. A checkbox flag is read from the current user's registry and written
 * through RegisterHelper, and most closing buttons send it to the service.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using VoiceAssistantModel.Common;
using VoiceAssistantModel.ViewModel;

namespace VoiceAssistantModel.Views
{
    /// <summary>
    /// Interaction logic for VoiceUserGuide.xaml
    /// </summary>
    public partial class VoiceUserGuide : Window
    {
        /// <summary>
        /// None is used only when page 1 is first shown with voice disabled, which hides both
        /// navigation buttons.
        /// </summary>
        enum NavigateDirection
        {
            None,
            NextPage,
            PreviousPage
        }

        /// <summary>
        /// Static, so it is shared by every guide window; it is set only by a guide opened in
        /// normal mode and cleared only when such a window closes.
        /// </summary>
        public static bool isShowing = false; 
        Storyboard WindowUserGuideSlideAnimation;

        /// <summary>
        /// The page currently shown; page 1 is left only through the voice-enable path, either the
        /// button or Loaded when voice is already on.
        /// </summary>
        int CurrentPageNumber;
        /// <summary>
        /// True from the start of a slide until the storyboard's Completed event; navigation clicks
        /// are ignored meanwhile.
        /// </summary>
        bool StoryboardInprogress = false;
        /// <summary>
        /// Stays false while InitialUserGuide sets the checkbox, so the Checked or Unchecked
        /// handler raised by that assignment neither writes the registry nor sends tracking.
        /// </summary>
        bool InitalizeFlag = false;
        /// <summary>
        /// Set by the second constructor after InitialUserGuide has run, and read in Loaded, which
        /// runs later.
        /// </summary>
        private bool ShowXiaoXinPage = false;

        public VoiceUserGuide()
        {
            InitialUserGuide();
        }

        /// <summary>
        /// 构造函数，显示小新欢迎界面
        /// </summary>
        /// <param name="showXiaoXin">是否只显示欢迎页面</param>
        public VoiceUserGuide(bool showXiaoXin)
        {
            InitialUserGuide();
            this.ShowXiaoXinPage = showXiaoXin;
        }

        /// <summary>
        /// Unsubscribes the slide handler; if Loaded never ran, the storyboard field is null and
        /// the resulting exception is caught and logged.
        /// </summary>
        ~VoiceUserGuide()
        {
            try
            {
                WindowUserGuideSlideAnimation.Completed -= StoryboardCompleted;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "~VoiceUserGuide()", "Failed for {0}", ex.Message);
            }
        }

        private void InitialUserGuide()
        {
            InitializeComponent();

            CurrentPageNumber = 1;
            // The checkbox starts from the registry flag, which defaults to checked when no value
            // is stored.
            cbVoiceGuidePageTwo.IsChecked = GetUserGuideExPlanFlag();
            InitalizeFlag = true;
            StoryboardInprogress = false;
        }

        private void VoiceUserGuide_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the resource is missing or is not a Storyboard, the next line throws and the
                // catch skips the rest of the setup.
                WindowUserGuideSlideAnimation = TryFindResource("voiceGuideSlideStory") as Storyboard;
                WindowUserGuideSlideAnimation.Completed += StoryboardCompleted;

                if (this.ShowXiaoXinPage)
                {
                    this.btnVoiceGuidePrevious.Visibility = Visibility.Hidden;
                    this.btnVoiceGuideNext.Visibility = Visibility.Hidden;

                    // Moves the strip by 1980 at once, six of the 330-unit page steps, with no
                    // animation, and records the ShowXiaoXinPrompt flag; this mode does not set
                    // isShowing.
                    voiceGuideSwitchPage.X -= 1980;
                    this.SetShowXiaoXinPromptFlag(true);
                }
                else
                {
                    if (!ViewModelManager.Instance.IsVoiceEnabled)
                    {
                        this.ShowVoiceGuidePage(this.CurrentPageNumber, NavigateDirection.None);
                    }
                    else
                    {
                        // Voice is already on, so the strip jumps past page 1 without animation;
                        // ShowVoiceGuidePage then only sets the buttons, because case 1 has no
                        // slide.
                        voiceGuideSwitchPage.X -= 330;
                        this.ShowVoiceGuidePage(this.CurrentPageNumber, NavigateDirection.NextPage);

                        if (this.CurrentPageNumber == 1)
                        {
                            this.CurrentPageNumber = this.CurrentPageNumber + 1;
                        }
                    }

                    // When a trigger with a name exists, the text of tbVoiceGuidePageThree is
                    // rebuilt to quote that name.
                    if (ViewModelManager.Instance.CurrentTrigger != null && !string.IsNullOrEmpty(ViewModelManager.Instance.CurrentTrigger.name))
                    {
                        this.tbVoiceGuidePageThree.Text = "语音呼唤\"" + ViewModelManager.Instance.CurrentTrigger.name + "\"\r\n或点击桌面小球的麦克风图标\r\n和我对话吧！";
                    }

                    isShowing = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "VoiceUserGuide_Loaded", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// 显示小助手使用指导
        /// </summary>
        /// <param name="pageNumber">页码</param>
        /// <param name="direction">导航方向</param>
        private void ShowVoiceGuidePage(int pageNumber, NavigateDirection direction)
        {
            try
            {
                // pageNumber is the page being left; each case sets the buttons for the page being
                // entered and slides by 330 forward or -330 back. Example: Next on page 5 slides
                // forward and hides Next, since page 6 is the last; Previous on page 3 hides
                // Previous, since page 2 is the first page reachable by navigation.
                switch (pageNumber)
                {
                    case 1:
                        if (direction == NavigateDirection.None)
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Hidden;
                            btnVoiceGuideNext.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Hidden;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;
                        }

                        break;

                    case 2:
                        btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                        btnVoiceGuideNext.Visibility = Visibility.Visible;

                        if (NavigateDirection.NextPage == direction)
                        {
                            ShowSlideAnimation(330);
                        }

                        break;

                    case 3:
                        if (NavigateDirection.NextPage == direction)
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;

                            ShowSlideAnimation(330);
                        }
                        else
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Hidden;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;

                            ShowSlideAnimation(-330);
                        }

                        break;

                    case 4:
                        if (NavigateDirection.NextPage == direction)
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;

                            ShowSlideAnimation(330);
                        }
                        else
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;

                            ShowSlideAnimation(-330);
                        }

                        break;

                    case 5:
                        if (NavigateDirection.NextPage == direction)
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                            btnVoiceGuideNext.Visibility = Visibility.Hidden;

                            ShowSlideAnimation(330);
                        }
                        else
                        {
                            btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                            btnVoiceGuideNext.Visibility = Visibility.Visible;

                            ShowSlideAnimation(-330);
                        }

                        break;

                    case 6:
                        btnVoiceGuidePrevious.Visibility = Visibility.Visible;
                        btnVoiceGuideNext.Visibility = Visibility.Visible;

                        ShowSlideAnimation(-330);

                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "ShowVoiceGuidePage", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Animates X from its current value to X minus space, so 330 moves to the next page and
        /// -330 to the previous one; nothing happens if the storyboard was never loaded. Example: X
        /// = -330 and space 330 animate X from -330 to -660.
        /// </summary>
        private void ShowSlideAnimation(double space)
        {
            try
            {
                if (WindowUserGuideSlideAnimation != null)
                {
                    // Set before Begin so that clicks arriving during the slide are ignored until
                    // StoryboardCompleted clears it.
                    StoryboardInprogress = true;

                    (WindowUserGuideSlideAnimation.Children[0] as DoubleAnimation).From = this.voiceGuideSwitchPage.X;
                    (WindowUserGuideSlideAnimation.Children[0] as DoubleAnimation).To = this.voiceGuideSwitchPage.X - space;

                    // A zero begin time makes the slide start immediately each time Begin is
                    // called.
                    WindowUserGuideSlideAnimation.BeginTime = TimeSpan.FromSeconds(0);
                    WindowUserGuideSlideAnimation.Begin();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "ShowSlideAnimation", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Places the window beside the floating ball: horizontally by where the ball sits relative
        /// to the window width and the work area, vertically below the ball unless the guide would
        /// run past the work area bottom while there is room above. howFarAwayFromBall is the gap
        /// between ball and window, here 0.
        /// </summary>
        public void SetUserGuidePosition()
        {
            try
            {
                PositionRelativeToBall position = PositionRelativeToBall.BottomLeft;
                double left = 0, top = 0;
                int howFarAwayFromBall = 0;

                //球位置
                double BallLeft = WindowPositionHelper.Instance.BallPosition.Left;
                double BallTop = WindowPositionHelper.Instance.BallPosition.Top;
                Size BallSize = WindowPositionHelper.Instance.BallPosition.LocalSize;

                //语音引导高度
                double guidHeight = this.voiceUserGuideRootGrid.DesiredSize.Height + 20;

                // isLeftPosition becomes false when the ball is near the left edge. Example with
                // Width 400: ball Left 100 and width 60 give 160 < 380, so left = 50 and the
                // window starts 50 left of the ball; ball Left 1000 in a 1920-wide work area gives
                // left = 1060 - 200 - 45 = 815.
                bool isLeftPosition = true;
                if ((BallLeft + BallSize.Width) < (this.Width - 20))
                {
                    left = BallLeft - 50;
                    if (left < 0)
                    {
                        left = 0;
                    }
                    isLeftPosition = false;
                }
                else if ((BallLeft + BallSize.Width) > SystemParameters.WorkArea.Width)
                {
                    // The ball extends past the work area's right edge, so the window is aligned
                    // flush with that edge.
                    left = SystemParameters.WorkArea.Width - this.Width;
                }
                else
                {
                    left = BallLeft + BallSize.Width - this.Width / 2 - 45;
                }

                //y坐标
                if ((BallTop + howFarAwayFromBall + BallSize.Height + guidHeight) > SystemParameters.WorkArea.Height)
                {
                    // Not enough room below: the window goes above the ball if the space above
                    // exceeds the guide height, and below it otherwise.
                    if (BallTop > guidHeight)
                    {
                        top = BallTop - howFarAwayFromBall - this.Height;
                        if (isLeftPosition)
                        {
                            position = PositionRelativeToBall.TopLeft;
                        }
                        else
                        {
                            position = PositionRelativeToBall.TopRight;
                        }
                    }
                    else
                    {
                        if (position == PositionRelativeToBall.BottomLeft || position == PositionRelativeToBall.BottomRight)
                        {
                            top = BallTop + BallSize.Height + howFarAwayFromBall;
                            if (isLeftPosition)
                            {
                                position = PositionRelativeToBall.BottomLeft;
                            }
                            else
                            {
                                position = PositionRelativeToBall.BottomRight;
                            }
                        }
                        else
                        {
                            top = BallTop - howFarAwayFromBall - this.Height;
                            if (isLeftPosition)
                            {
                                position = PositionRelativeToBall.TopLeft;
                            }
                            else
                            {
                                position = PositionRelativeToBall.TopRight;
                            }
                        }
                    }
                }
                else
                {
                    top = BallTop + BallSize.Height + howFarAwayFromBall;
                    if (isLeftPosition)
                    {
                        position = PositionRelativeToBall.BottomLeft;
                    }
                    else
                    {
                        position = PositionRelativeToBall.BottomRight;
                    }
                }

                this.Left = left;
                // The final clamp keeps the window inside the work area horizontally, with a
                // 10-unit margin on whichever side overflowed.
                if (this.Left + this.Width > SystemParameters.WorkArea.Width)
                {
                    this.Left = SystemParameters.WorkArea.Width - this.Width - 10;
                }
                if (this.Left < 0)
                {
                    this.Left = 10;
                }

                this.Top = top;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SetUserGuidePosition", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the experience-plan flag: "1" means true and any other stored value false; when
        /// nothing is stored it returns true and writes "1" so later reads find it.
        /// </summary>
        private bool GetUserGuideExPlanFlag()
        {
            bool flag = true;

            try
            {
                // 获取注册表标识
                string registryValue = this.GetUserGuideRegistry("UserGuideExPlan");
                if (!string.IsNullOrEmpty(registryValue))
                {
                    flag = registryValue == "1" ? true : false;
                }
                else
                {
                    SetUserGuideExPlanFlag(flag);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SetUserGuideExPlanFlag", "Failed for {0}", ex.Message);
            }

            return flag;
        }

        private void SetUserGuideExPlanFlag(bool flag)
        {
            try
            {
                RegisterHelper.SetUserGuideRegistry("UserGuideExPlan", flag ? "1" : "0");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SetUserGuideExPlanFlag", "Failed for {0}", ex.Message);
            }
        }

        private void SetShowXiaoXinPromptFlag(bool flag)
        {
            try
            {
                RegisterHelper.SetUserGuideRegistry("ShowXiaoXinPrompt", flag ? "1" : "0");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SetShowXiaoXinPromptFlag", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Looks for key under the first subkey of the current user's hive, falling back to the
        /// second; returns an empty string if neither key opens, the value is absent, or reading
        /// throws.
        /// </summary>
        private string GetUserGuideRegistry(string key)
        {
            string registryValue = string.Empty;
            try
            {
                string subkey = @"SOFTWARE\Evritra\VoiceService";
                RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;

                RegistryKey software = currentUser.OpenSubKey(subkey, true);

                if (software == null)
                {
                    subkey = @"SOFTWARE\Evritra\PCManager\VoiceService";
                    software = currentUser.OpenSubKey(subkey, true);
                }

                // Checking the value names first avoids calling ToString on the null that GetValue
                // returns for an absent value.
                if (software != null && software.ValueCount > 0 && new List<string>(software.GetValueNames()).Contains(key))
                {
                    registryValue = software.GetValue(key).ToString();
                }
                software?.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "GetUserGuideRegistry", "Failed for {0}", ex.Message);
            }
            return registryValue;
        }

        /// <summary>
        /// Sends the checkbox state; every closing button except the voice-settings link calls this
        /// first.
        /// </summary>
        private void SendUserGuideExToService()
        {
            try
            {
                string jsonMsg = MessageAssembler.VoiceExperienceRequest(cbVoiceGuidePageTwo.IsChecked.Value);

                ViewModelManager.Instance.SendMessageToService(jsonMsg);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SendUserGuideExToService", "Failed for {0}", ex.Message);
            }
        }

        private void SendEnableVoiceMsgToService()
        {
            try
            {
                string str = MessageAssembler.VoiceEnable_SetRequest(true);
                ViewModelManager.Instance.SendMessageToService(str);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "SendEnableVoiceMsgToService", "Failed for {0}", ex.Message);
            }
        }

        #region UI event

        /// <summary>
        /// Clears the in-progress flag so navigation clicks are accepted again.
        /// </summary>
        private void StoryboardCompleted(object sender, EventArgs e)
        {
            try
            {
                this.StoryboardInprogress = false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "StoryboardCompleted", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Enables voice, then jumps the strip one page without animation, because case 1 of
        /// ShowVoiceGuidePage only sets buttons; CurrentPageNumber then moves from 1 to 2.
        /// </summary>
        private void OnVoiceEnableBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SendEnableVoiceMsgToService();

                //滚到下一页
                voiceGuideSwitchPage.X -= 330;
                this.ShowVoiceGuidePage(this.CurrentPageNumber, NavigateDirection.NextPage);

                if (this.CurrentPageNumber == 1)
                {
                    this.CurrentPageNumber = this.CurrentPageNumber + 1;
                }
                EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("EnableVoice", "1"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "OnVoiceEnableBtnClick", "Failed for {0}", ex.Message);
            }
        }

        /// <summary>
        /// Declines voice: sends the checkbox state and closes without sending the enable request.
        /// </summary>
        private void OnVoiceDisableBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.SendUserGuideExToService();

                EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("DisableVoice", "1"));
                this.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "OnVoiceDisableBtnClick", "Failed for {0}", ex.Message);
            }
        }
        
        private void OnUserGuideCloseBtnClick(object sender, RoutedEventArgs e)
        {
            this.SendUserGuideExToService();

            // Tracking records the page number the window was closed on.
            EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("ClosePage", this.CurrentPageNumber.ToString()));
             this.Close();
        }

        private void OnUserGuideDetailBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://voice-assistant.example/");
                EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("ShowDetail", "1"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "OnUserGuideDetailBtnClick", "Failed for {0}", ex.Message);
            }
            finally
            {
                // In finally, so the state is sent and the window closes even if opening the page
                // throws.
                this.SendUserGuideExToService();
                this.Close();
            }
        }

        private void OnUserGuideStartBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SendUserGuideExToService();
                // Waits 100 ms on the UI thread between sending the checkbox state and the click
                // wake-up request.
                Thread.Sleep(100);

                ViewModelManager.Instance.WakeUpByCick(true);
                EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("ClickStart", "1"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "OnUserGuideStartBtnClick", "Failed for {0}", ex.Message);
            }
            finally
            {
                // Closes even if either service call throws.
                this.Close();
            }
        }

        private void OnUserGuidePreviousBtnClick(object sender, RoutedEventArgs e)
        {
            // Ignoring clicks during a slide keeps CurrentPageNumber matched to the strip, since
            // each slide starts from the current X.
            if (StoryboardInprogress)
            {
                return;
            }

            // The page number changes after the call because ShowVoiceGuidePage switches on the
            // page being left.
            this.ShowVoiceGuidePage(this.CurrentPageNumber, NavigateDirection.PreviousPage);
            this.CurrentPageNumber--;
        }

        private void OnUserGuideNextBtnClick(object sender, RoutedEventArgs e)
        {
            if (StoryboardInprogress)
            {
                return;
            }

            this.ShowVoiceGuidePage(this.CurrentPageNumber, NavigateDirection.NextPage);
            this.CurrentPageNumber++;
        }

        #endregion


        /// <summary>
        /// Persists and tracks user changes only; the InitalizeFlag guard skips the event raised
        /// while the constructor sets the checkbox.
        /// </summary>
        private void cbVoiceGuidePageTwo_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.InitalizeFlag)
            {
                return;
            }

            SetUserGuideExPlanFlag(true);
            EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("ExPlan", "Checked"));
        }

        private void cbVoiceGuidePageTwo_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!this.InitalizeFlag)
            {
                return;
            }

            SetUserGuideExPlanFlag(false);
            EvvirioWapper.Instance.Track("Voice", "ShowUserguide", new Tuple<string, string>("ExPlan", "Unchecked"));
        }

        private void VoiceSettingsHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window closes only when a handler is attached to show the settings view;
                // otherwise it stays open.
                if ((ViewModelManager.Instance.ShowVoicePanelEvent != null))
                {
                    ViewModelManager.Instance.ShowVoicePanelEvent(ViewType.SettingView, OwnerType.Ball);

                    this.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoiceUserGuide", "Hyperlink_Click", "Failed for {0}", ex.Message);
            }
        }

        #region window override function
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only normal-mode windows reset isShowing, matching Loaded, which sets it only in
            // that mode.
            if (!ShowXiaoXinPage)
            {
                isShowing = false;
            }
        }
        #endregion
    }
}
