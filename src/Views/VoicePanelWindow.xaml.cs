/*
 * Shows the voice assistant's conversation panel, positions it next to a ball whose bounds come
 * from WindowPositionHelper, and closes it with an optional fade. ViewModelManager events drive
 * it: AddRootChildItem clears or keeps the previous exchange, then appends a left-aligned bubble
 * with the user's text and a right-aligned result item to StackContainer. Each appended result
 * item's Loaded handler measures the content, animates contentGrid's height, and then calls
 * SetWindowPostion. SetWindowPostion picks a side of the ball and, when the spot changes, fades
 * the content out, moves the window and fades it back in. Typed requests are filtered and sent to
 * the service, and the user's text becomes a bubble when the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Media;
using VoiceAssistantModel.ViewModel;
using System.Windows.Media.Animation;
using VoiceAssistantModel.Controls;
using VoiceAssistantModel.Common;
using VoiceAssistantModel.Views;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Interop;

namespace VoiceAssistantModel.Views
{
    public partial class VoicePanelWindow : Window
    {
        #region -win32-
        private const int SW_SHOWNOMAL = 1;
        /// <summary>
        /// Win32 import used by HandleRunningInstance; the BOOL result is marshalled to a .NET
        /// bool.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Winapi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// bring the window to the foreground
        /// </summary>
        /// <param name="winHandel"></param>        
        private static void HandleRunningInstance(IntPtr winHandel)
        {
            SetForegroundWindow(winHandel);
        }
        #endregion
        #region private field
        /// <summary>
        /// Gap between the ball and the panel in every vertical offset; at zero the panel's edge
        /// meets the ball's edge.
        /// </summary>
        private const int MarginToBall = 0;
        /// <summary>
        /// Holds the last clamped target height from ChangeViewportHeight, seeded with
        /// contentGrid's height when the window loads.
        /// </summary>
        private double _containerOldHeight = 0d;
        /// <summary>
        /// Target left computed by SetWindowPostion; it is applied only in FadeOutAnimation or
        /// Animation_Completed, so the window jumps while its content is hidden.
        /// </summary>
        private double _newLeft = 0d;
        /// <summary>
        /// Target top, written and applied the same way as _newLeft.
        /// </summary>
        private double _newTop = 0d;
        /// <summary>
        /// Fade-out storyboard looked up from resources when the window loads; it stays null if the
        /// resource is missing, and then closing skips the animation.
        /// </summary>
        private Storyboard _windowFadeoutAnimation;
        /// <summary>
        /// Side of the ball chosen by the last SetWindowPostion call. OnMainWindowMoving reads it
        /// to follow the ball, and SetWindowPostion reuses it when the panel fits neither above nor
        /// below.
        /// </summary>
        private PositionRelativeToBall position = PositionRelativeToBall.BottomLeft;
        private SettingWindow _settingWindow;
        /// <summary>
        /// Guide window opened by OnUserClickGuide; its Closed handler resets it to null so the
        /// next request creates a fresh one.
        /// </summary>
        private VoiceUserGuide _voiceUserGuidePanel;
        #endregion
        #region constructors
        public VoicePanelWindow()
        {
            // Named elements used below come from the XAML, so they exist only after this call.
            InitializeComponent();

            // AddRecognizeDialog casts this DataContext to MainWindowViewModel, so the shared main
            // view model is expected to be of that type.
            this.DataContext = ViewModelManager.Instance.MainViewModel;

            // Subscribing to the singleton manager keeps this window reachable; OnClosed removes
            // these same five handlers.
            ViewModelManager.Instance.CloseVoicePanlEvent += CloseVoicePanel;
            ViewModelManager.Instance.MainViewModel.OnRecognizeStringChanged += OnRecognizeStringChanged;
            ViewModelManager.Instance.AddRootChildItemEvent += AddRootChildItem;
            ViewModelManager.Instance.ClearLastDialogContextEvent += ClearLastDialog;
            ViewModelManager.Instance.OnVoiceInputEvent += OnvoiceInput;
        }
        #endregion
        #region events
        /// <summary>
        /// response for the notification of recognze string changed
        /// </summary>
        /// <param name="obj"></param>
        private void OnRecognizeStringChanged(string obj)
        {
            // Runs on whatever thread raises the event, so UI work below is marshalled.
            Logger.Instance.Info("MainWindow", "OnRecognizeStringChanged", "begin and obj is {0}", obj);
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Moves keyboard focus off the input box toward the preceding element, so the
                // recognized string is not shown while the user is still editing.
                inputText.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
            }));
            Logger.Instance.Info("MainWindow", "OnRecognizeStringChanged", "end");
        }

        /// <summary>
        /// response for the notification of adding a item
        /// </summary>
        /// <param name="viewmodel"></param>
        /// <param name="finish"></param>
        public void AddRootChildItem(ViewModelBase viewmodel,string finish)
        {
            // Called from ViewModelManager events, possibly off the UI thread; all UI work is
            // queued on the dispatcher.
            Logger.Instance.Info("MainWindow", "AddRootChildItem", "ItemType is {0}", viewmodel.ServiceType);
            // BeginInvoke only queues the delegate, so this catch covers the queuing; exceptions
            // inside the delegate are raised on the dispatcher, not here.
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    #region clear
                    // The flag checked here was set by the previous call, so a finished exchange
                    // is cleared before the new item is added.
                    if (ViewModelManager.Instance.IsLastDialogFinished)
                    {
                        ClearLastDialog();
                    }
                    // The flag is updated only for a non-empty finish value. Null or empty keeps
                    // the old value; "true" or "false" (any letter case) set it directly; any
                    // other text counts as finished. Example: "false" sets the flag to false, so
                    // the next item is appended to the same exchange.
                    if (!string.IsNullOrEmpty(finish))
                    {
                        bool lastDialogFinished = true;
                        if (bool.TryParse(finish, out lastDialogFinished))
                        {
                            ViewModelManager.Instance.IsLastDialogFinished = lastDialogFinished;

                        }
                        else
                        {
                            ViewModelManager.Instance.IsLastDialogFinished = true;
                        }
                    }
                    #endregion
                    #region addcontent
                    // Dialog results go through AddDialog, and the four listed domains go through
                    // AddDomainContent. Common, Video, Music and unknown types add nothing,
                    // although the clear above may already have run.
                    switch (viewmodel.ServiceType)
                    {
                        case ServiceType.Dialog:
                            // The as-cast yields null for a non-DialogViewModel, which becomes the
                            // item's DataContext.
                            AddDialog(viewmodel as DialogViewModel);
                            break;
                        case ServiceType.Weather:
                        case ServiceType.MusicKuwo:
                        case ServiceType.AppControl:
                        case ServiceType.Bluetooth:
                            AddDomainContent(viewmodel);
                            break;
                        case ServiceType.Common:
                            break;
                        case ServiceType.Video:
                            break;
                        case ServiceType.Music:
                            break;
                        case ServiceType.Help:
                            AddHelpContent(viewmodel);
                            break;
                        default:
                            break;
                    }
                    #endregion
                }));
               
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MainWindow.xaml", "AddRootChildItem", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("MainWindow.xaml", "AddRootChildItem", "End");
        }
        private void AddHelpContent(ViewModelBase viewmodel)
        {
            // Unlike the other add methods, this always starts from an empty container, so help
            // replaces any earlier exchange.
            Logger.Instance.Info("MainWindow.xaml", "AddHelpContent", "Begin");
            try
            {
                StackContainer.Children.Clear();
                AddRecognizeDialog();
                // Help item is right-aligned like other results; its Loaded handler drives
                // resizing and repositioning.
                RootChildItem childItem = new RootChildItem();
                childItem.DataContext = viewmodel;
                childItem.ContentAlign = AlignType.Right;
                StackContainer.Children.Add(childItem);
                childItem.Loaded += ChildItem_Loaded;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MainWindow.xaml", "AddHelpContent error", ex.Message);
            }
            Logger.Instance.Info("MainWindow.xaml", "AddHelpContent", "End");
        }
        /// <summary>
        /// set position of main window
        /// </summary>
        public void SetWindowPostion(bool ismoving = false)
        {
            Logger.Instance.Info("VoicePanelWindow", "SetWindowPostion", "Begin");
            try
            {
                // Ball bounds come from the shared position helper, not from this window.
                double left = WindowPositionHelper.Instance.BallPosition.Left;
                double top = WindowPositionHelper.Instance.BallPosition.Top;
                Size localSize = WindowPositionHelper.Instance.BallPosition.LocalSize;
                // Panel height for the fit test is contentGrid's measured height plus a 20 margin;
                // callers run this after measuring or after the height animation ends, so the
                // value is current.
                double voicepanelActualHeight = contentGrid.DesiredSize.Height + 20;
                bool isleft = true;
                //左边水平位置计算
                if (left + localSize.Width < Width - 20)//在最小距离之内
                {
                    // Ball sits near the left edge: the panel starts 10 left of the ball and
                    // extends right, clamped at the screen's left edge; isleft=false records that
                    // it lies to the right.
                    _newLeft = left - 10;
                    if (_newLeft < 0)
                    {
                        _newLeft = 0;
                    }
                    isleft = false;
                }
                else if ((left + localSize.Width) > SystemParameters.WorkArea.Width)//在最右边，距离超过了屏幕
                {
                    // Ball's right edge is past the work area, so the panel is pinned flush with
                    // the work area's right edge.
                    _newLeft = SystemParameters.WorkArea.Width - Width;
                }
                else
                {
                    // Normal case: the panel's right edge sits 10 beyond the ball's right edge, so
                    // it extends left. Example: ball left 1500, width 60, panel Width 400 gives
                    // 1500+60-400+10 = 1170.
                    _newLeft = left + localSize.Width - Width + 10;
                }
                //垂直定位
                if (top + MarginToBall + localSize.Height + voicepanelActualHeight > SystemParameters.WorkArea.Height)
                {
                    // Not enough room below. If there is room above, the panel goes above, with
                    // content in row 1 aligned to the bottom so it hugs the ball.
                    if (top > voicepanelActualHeight)
                    {
                        contentGrid.VerticalAlignment = VerticalAlignment.Bottom;
                        Grid.SetRow(contentGrid, 1);
                        _newTop = top - MarginToBall - Height;
                        if (isleft)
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
                        // Fits neither above nor below: the panel keeps the vertical side it had
                        // last time instead of flipping.
                        if (position == PositionRelativeToBall.BottomLeft || position == PositionRelativeToBall.BottomRight)
                        {
                            contentGrid.VerticalAlignment = VerticalAlignment.Top;
                            Grid.SetRow(contentGrid, 0);
                            _newTop = top + localSize.Height + MarginToBall;

                            if (isleft)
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
                            contentGrid.VerticalAlignment = VerticalAlignment.Bottom;
                            Grid.SetRow(contentGrid, 1);
                            _newTop = top - MarginToBall - Height;

                            if (isleft)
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
                else//可以显示完全
                {
                    // Fits below: content in row 0 aligned to the top, with the window top just
                    // under the ball.
                    contentGrid.VerticalAlignment = VerticalAlignment.Top;
                    Grid.SetRow(contentGrid, 0);
                    _newTop = top + localSize.Height + MarginToBall;
                    if (isleft)
                    {
                        position = PositionRelativeToBall.BottomLeft;
                    }
                    else
                    {
                        position = PositionRelativeToBall.BottomRight;
                    }
                }
                // Ignores moves of 2 units or less in either axis so small layout changes do not
                // trigger a fade and move.
                if (Top > _newTop + 2 || Top < _newTop - 2 || Left > _newLeft + 2 || Left < _newLeft - 2)
                {
                    // Does not move the window itself; the move happens inside the fade sequence
                    // using _newLeft and _newTop.
                    FadeOutAnimation();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoicePanelWindow", "SetWindowPostion", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("VoicePanelWindow", "SetWindowPostion", "End");
        }
        /// <summary>
        /// voicepanel post setting when moving
        /// </summary>
        /// <param name="ballX"></param>
        /// <param name="ballY"></param>
        /// <param name="ballSize"></param>
        public void OnMainWindowMoving(double ballX, double ballY, Size ballSize)
        {
            // Recomputes from the helper's current ball bounds and reapplies the same offsets as
            // SetWindowPostion for the stored side. It does not re-pick the side, clamp to the
            // screen or fade, so the panel tracks the ball directly while it moves.
            double left = WindowPositionHelper.Instance.BallPosition.Left;
            double top = WindowPositionHelper.Instance.BallPosition.Top;
            ballSize = WindowPositionHelper.Instance.BallPosition.LocalSize;
            if (position == PositionRelativeToBall.BottomLeft)
            {
                this.Left = left + ballSize.Width - this.Width + 10;
                this.Top = top + ballSize.Height + MarginToBall;
            }
            else if (position == PositionRelativeToBall.BottomRight)
            {
                this.Left = left - 10;
                this.Top = top + ballSize.Height + MarginToBall;
            }
            else if (position == PositionRelativeToBall.TopLeft)
            {
                this.Left = left + ballSize.Width - this.Width + 10;
                this.Top = top - MarginToBall - this.Height;
            }
            else if(position == PositionRelativeToBall.TopRight)
            {
                this.Left = left - 10;
                this.Top = top - MarginToBall - this.Height;
            }
        }
        /// <summary>
        /// whether the mouse is on the main window
        /// </summary>
        /// <returns></returns>
        public bool CanCloseWindow()
        {
            // True only when the mouse is off contentGrid and the input box lacks keyboard focus,
            // so the panel stays open while hovered or typed in.
            return !contentGrid.IsMouseOver && !inputText.IsKeyboardFocused;
        }
        /// <summary>
        /// Closed by animation or close immediately
        /// </summary>
        /// <param name="isNeedDelay"></param>
        public void BeginToCloseWindow(bool isNeedDelay)
        {
            try
            {
                // Closing also requires the manager's WaitingForCloseWindow flag; without it,
                // mouse-leave and focus-loss calls do nothing.
                if (ViewModelManager.Instance.WaitingForCloseWindow && CanCloseWindow())
                {
                    FadeoutWindowAnimation(isNeedDelay);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoicePanelwindow", "TryCloseWindow", ex.Message);
            }
        }
        /// <summary>
        /// Stop the animation of fadeout 
        /// </summary>
        public void StopFadeoutAnimation()
        {
            // Stops the storyboard begun as controllable on RootGrid, which is how a delayed
            // fade-out is halted before Sb_Completed closes the window.
            if (_windowFadeoutAnimation != null)
            {
                _windowFadeoutAnimation.Stop(RootGrid);
            }
        }
        #endregion

        #region other methods        
        /// <summary>
        /// close miain window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseVoicePanel(object sender, EventArgs e)
        {
            Logger.Instance.Info("MainWindow", "CloseVoicePanel", "CloseVoicePanel begin");
            // Marshalled synchronously to the application's UI thread because the close event may
            // be raised elsewhere.
            Application.Current.Dispatcher.Invoke(new Action(() => 
            {
                // Uses the delayed path, so it still honours the hover, focus and
                // WaitingForCloseWindow checks.
                BeginToCloseWindow(true);
            }));
            Logger.Instance.Info("MainWindow", "CloseVoicePanel", "CloseVoicePanel end");
        }
        /// <summary>
        /// Revert to the default value
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            Logger.Instance.Info("MainWindow", "OnClosed", "OnClosed begin");
            // Unhooks every handler added in the constructor; otherwise the singleton would keep
            // the closed window alive and keep calling into it.
            ViewModelManager.Instance.MainViewModel.OnRecognizeStringChanged -= OnRecognizeStringChanged;
            ViewModelManager.Instance.AddRootChildItemEvent -= AddRootChildItem;
            ViewModelManager.Instance.ClearLastDialogContextEvent -= ClearLastDialog;
            ViewModelManager.Instance.OnVoiceInputEvent -= OnvoiceInput;
            ViewModelManager.Instance.CloseVoicePanlEvent -= CloseVoicePanel;
            // Resets the manager's shared state after this window's handlers are removed.
            ViewModelManager.Instance.ResetVMMProperties();
            base.OnClosed(e);
            Logger.Instance.Info("MainWindow", "OnClosed", "OnClosed End");
        }
        /// <summary>
        /// fadein animation
        /// </summary>
        private void FadeInAnimation()
        {
            Logger.Instance.Info("VoicePanelWindow", "FadeInAnimation", "FadeInAnimation begin and _containerOldHeight is {0}", _containerOldHeight);
            try
            {
                // Runs only when content is fully transparent, so repeated calls on a visible
                // panel do nothing.
                if (contentGrid.Opacity == 0)
                {
                    DoubleAnimation inAnimation = new DoubleAnimation();
                    inAnimation.From = 0;
                    inAnimation.To = 1;
                    inAnimation.FillBehavior = FillBehavior.HoldEnd;
                    inAnimation.Duration = TimeSpan.FromMilliseconds(300);
                    // Waits 300 ms, then fades in over 300 ms; HoldEnd keeps opacity at 1 after
                    // the animation ends.
                    inAnimation.BeginTime = TimeSpan.FromMilliseconds(300);
                    contentGrid.BeginAnimation(UIElement.OpacityProperty, inAnimation);
                    
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoicePanelWindow", "FadeInAnimation", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("VoicePanelWindow", "FadeInAnimation", "FadeInAnimation end");
        }
        /// <summary>
        /// fadeoutanimal
        /// </summary>
        private void FadeOutAnimation()
        {
            Logger.Instance.Info("VoicePanelWindow", "FadeOutAnimation", "FadeOutAnimation begin and _containerOldHeight is {0}", _containerOldHeight);
            // Content already hidden: the window moves at once and fades in without a fade-out
            // first.
            if (contentGrid.Opacity == 0)//显示效果为隐藏
            {
                Top = _newTop;
                Left = _newLeft;
                FadeInAnimation();
            }
            else//显示效果为显示
            {
                // Fades out over 250 ms. The default fill holds opacity at 0 afterward, which lets
                // FadeInAnimation's zero check pass in Animation_Completed.
                DoubleAnimation outAnimation = new DoubleAnimation();
                outAnimation.From = 1;
                outAnimation.To = 0;
                outAnimation.Duration = TimeSpan.FromMilliseconds(250);

                outAnimation.Completed += new EventHandler(Animation_Completed);
                contentGrid.BeginAnimation(UIElement.OpacityProperty, outAnimation);
            }
            
            Logger.Instance.Info("VoicePanelWindow", "FadeOutAnimation", "FadeOutAnimation end");
        }
        /// <summary>
        /// response for the completion of animation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Animation_Completed(object sender, EventArgs e)
        {
            // The move happens while content is invisible, before the fade-in is queued.
            Left = _newLeft;
            Top = _newTop;
            // Queued rather than called directly so the fade-in starts after the completed
            // animation's callback has returned.
            this.Dispatcher.BeginInvoke(new Action(() => {
                FadeInAnimation();
            }));
        }
        /// <summary>
        /// change view height of voicepanel
        /// </summary>
        /// <param name="targetHeight"></param>
        private void ChangeViewportHeight(double targetHeight)
        {
            Logger.Instance.Info("VoicePanelWindow.xaml.cs", "ChangeViewportHeight", "Begin and targetHeight is {0}", targetHeight);
            try
            {
                // Clamps the target into contentGrid's [MinHeight, MaxHeight]; for example, with
                // MaxHeight 500 a target of 620 becomes 500.
                if (targetHeight > contentGrid.MaxHeight)
                {
                    targetHeight = contentGrid.MaxHeight;
                }
                if (targetHeight < contentGrid.MinHeight)
                {
                    targetHeight = contentGrid.MinHeight;
                }
                _containerOldHeight = targetHeight;
                // Start value is the current rendered height, clamped the same way, so the
                // animation never starts outside the allowed range.
                double from = contentGrid.ActualHeight;
                if (from < contentGrid.MinHeight)
                {
                    from = contentGrid.MinHeight;
                }
                if (from > contentGrid.MaxHeight)
                {
                    from = contentGrid.MaxHeight;
                }
                // No height change: the panel is only repositioned, with no animation or Completed
                // callback.
                if (from == targetHeight)
                {
                    SetWindowPostion();
                    return;
                }
                Logger.Instance.Info("VoicePanelWindow.xaml.cs", "ChangeViewportHeight", "target height is {0}, from is {1}", targetHeight, from);
                Storyboard storyboard = new Storyboard();
                DoubleAnimation heightAnimation = new DoubleAnimation();
                // 300 ms height animation on contentGrid; its Completed handler repositions the
                // window once the final height is reached.
                heightAnimation.Duration = TimeSpan.FromMilliseconds(300);
                heightAnimation.From = from;
                heightAnimation.To = targetHeight;
                heightAnimation.Completed += HeightAnimation_Completed;
                Storyboard.SetTarget(heightAnimation, contentGrid);
                Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(HeightProperty));
                storyboard.Children.Add(heightAnimation);

                storyboard.Begin();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("VoicePanelWindow.xaml.cs", "ChangeViewportHeight", "Failed for {0}", e.Message);
            }
            Logger.Instance.Info("VoicePanelWindow.xaml.cs", "ChangeViewportHeight", "End");
        }
        /// <summary>
        /// response for the completion of height animation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HeightAnimation_Completed(object sender, EventArgs e)
        {
            // Repositions once the animated height has settled, so the fit test uses the final
            // content size.
            SetWindowPostion();
            Logger.Instance.Info("VoicePanelWindow.xaml.cs", "HeightAnimation_Completed", "contentGrid height is {0}", contentGrid.ActualHeight);
        }
        /// <summary>
        /// 新增对话窗
        /// </summary>
        /// <param name="dvm"></param>
        private void AddDialog(DialogViewModel dvm)
        {
            Logger.Instance.Info("voicePanelWindow", "AddDialog", "Begin");
            try
            {
                // The user's recognized text bubble (if any) is added before the response so it
                // appears above it.
                AddRecognizeDialog();
                
                RootChildItem childItem = new RootChildItem();
                childItem.DataContext = dvm;
                childItem.ContentAlign = AlignType.Right;
                // The Loaded handler, not this method, triggers the resize, because sizes are
                // valid only after the item enters the visual tree.
                StackContainer.Children.Add(childItem);
                childItem.Loaded += ChildItem_Loaded;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("voicePanelWindow", "AddDialog", ex.Message);
            }
            Logger.Instance.Info("voicePanelWindow", "AddDialog", "End");
        }
        /// <summary>
        /// measure the size of voice panel after loaded childitem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChildItem_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("voicePanelWindow", "ChildItem_Loaded", "Begin");
            //measure
            (sender as RootChildItem).Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            StackContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            cornerBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // cornerBorder's desired height becomes the new target height, clamped inside
            // ChangeViewportHeight.
            ChangeViewportHeight(cornerBorder.DesiredSize.Height);
            // Scrolls so the newest item is visible.
            scrollContent.ScrollToBottom();
            Logger.Instance.Info("voicePanelWindow", "ChildItem_Loaded", "End");
        }
        /// <summary>
        /// add the customed src childitems
        /// </summary>
        /// <param name="viewmodel"></param>
        private void AddDomainContent(ViewModelBase viewmodel)
        {
            Logger.Instance.Info("voicePanelWindow", "AddDomainContent", "Begin");
            try
            {
                // Same order as AddDialog: user bubble first, then the domain result,
                // right-aligned.
                AddRecognizeDialog();
                
                RootChildItem childItem = new RootChildItem();
                childItem.DataContext = viewmodel;
                childItem.ContentAlign = AlignType.Right;
                StackContainer.Children.Add(childItem);
                childItem.Loaded += ChildItem_Loaded;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("voicePanelWindow", "AddDomainContent", ex.Message);
            }
            Logger.Instance.Info("voicePanelWindow", "AddDomainContent", "end");
        }
        /// <summary>
        /// add recongizestring
        /// </summary>
        private void AddRecognizeDialog()
        {
            Logger.Instance.Info("voicePanelWindow", "AddRecognizeDialog", "Begin");
            try
            {
                // Text comes from the view model's recognized string, or from the input box when
                // the last request was typed.
                string recognizestr = (this.DataContext as MainWindowViewModel).RecognizeString;
                if (ViewModelManager.Instance.IsUserInputText)
                {
                    recognizestr = inputText.Text;
                }
                // The typed-input flag is reset on every call, even when nothing is added, so it
                // applies to one reply only.
                ViewModelManager.Instance.IsUserInputText = false;
                // Null or empty text adds no bubble; the response is then shown alone.
                if (string.IsNullOrEmpty(recognizestr))
                {
                    return;
                }

                DialogViewModel dvm = new DialogViewModel();
                dvm.DialogType = DialogType.Recognize;
                dvm.RecognizeString = recognizestr;

                RootChildItem childItem = new RootChildItem();
                childItem.DataContext = dvm;
                childItem.ContentAlign = AlignType.Left;
                // Left-aligned to distinguish the user's text from right-aligned results.
                StackContainer.Children.Add(childItem);
                // Both text sources are cleared so the same text is not turned into a bubble again
                // by the next result.
                inputText.Text = "";
                (this.DataContext as MainWindowViewModel).RecognizeString = "";
                // Restores the input placeholder and hides the send button, which
                // inputText_TextChanged shows only while text exists.
                holdplace.Visibility = Visibility.Visible;
                RecognizeRequest.Visibility = Visibility.Hidden;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("voicePanelWindow", "AddRecognizeDialog", ex.Message);
            }
            Logger.Instance.Info("voicePanelWindow", "AddRecognizeDialog", "end");
        }
        /// <summary>
        /// clear Last Dialog context
        /// </summary>
        private void ClearLastDialog()
        {
            // Raised from the channel's thread as well as from the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke runs the delegate directly when already on the UI thread and
                // waits for it otherwise, so callers on either thread see the container cleared on
                // return.
                StackContainer.Children.Clear();
            }));
        }
        /// <summary>
        /// 文本框输入事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RequestBtnClicked(object sender, RoutedEventArgs e)
        {
            // Click handler for the send button next to the input box.
            string str = inputText.Text;
            if (string.IsNullOrEmpty(str) || str.IsNullOrWhiteSpace())
            {
                // Blank input never reaches the service; a local response item with a fixed
                // message is shown through AddDialog instead.
                DialogViewModel dvm = new DialogViewModel();
                dvm.DialogType = DialogType.Response;
                dvm.ResponseString = "输入内容不能为空";
                AddDialog(dvm);
            }
            else
            {
                // The text is rewritten in place before the message is built.
                EscapeCharacter(ref str);
                // If the text starts with either of two fixed prefixes, every occurrence of the
                // fixed substring is removed before sending.
                if (str.StartsWith("你好联想") || str.StartsWith("你好，联想"))
                {
                    str = str.Replace("联想","");
                }
                // The request message is built by MessageAssembler and sent with no second
                // argument.
                string sendmessage = MessageAssembler.RecognizeRequest(str);
                ViewModelManager.Instance.SendMessageToService(sendmessage, null);
                // Set after sending. AddRootChildItem queues its work with BeginInvoke, so when
                // the reply is handled on this UI thread the flag is already set and
                // AddRecognizeDialog uses the typed text as the user bubble.
                ViewModelManager.Instance.IsUserInputText = true;
            }
        }
        /// <summary>
        ///  转义字符
        /// </summary>
        /// <param name="text"></param>
        private void EscapeCharacter(ref string text)
        {
            // Backslashes are doubled before quotes are escaped.
            if (text.Contains("\\"))
            {
                text = text.Replace("\\", @"\\");
            }
            if (text.Contains("\""))
            {
                text = text.Replace("\"", @"\""");
            }

            // Walks from the end so removing a character does not shift the indexes still to be
            // visited.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                // ASCII letters, digits and spaces are kept. Any other character is kept only if
                // its code lies in 19968–40891. Example: "Hi, 2!" becomes "Hi 2".
                if (!IsNumAndEnCh(text[i]) && text[i] != ' ')
                {
                    if (text[i] < 19968 || text[i] > 40891)
                    {
                        text = text.Remove(i, 1);
                    }
                }
            }
        }
        /// <summary>
        /// 数字或英文
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private bool IsNumAndEnCh(char input)
        {
            // A new Regex is built for each character; it matches one ASCII letter or digit, so
            // 'a' and '7' return true and '!' returns false.
            Regex reg = new Regex("[A-Za-z0-9]");
            return reg.IsMatch(input.ToString());
        }
        /// <summary>
        /// 提前调用显示以获取大小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EvritraVoice_Loaded(object sender, RoutedEventArgs e)
        {
            // On first load the panel shows either the manager's pending result, treated as a
            // finished exchange, or help content.
            if (ViewModelManager.Instance.IsThereDialogToShow)
            {
                AddRootChildItem(ViewModelManager.Instance.CurrentViewModel,"true");
            }
            else
            {
                AddHelpContent(new HelpViewModel());
            }

            // Resource lookup returns null when absent; FadeoutWindowAnimation then closes without
            // animating.
            _windowFadeoutAnimation = TryFindResource("WindowFadeoutStory") as Storyboard;
            // Records the height after layout as the starting value.
            _containerOldHeight = contentGrid.ActualHeight;
        }

        /// <summary>
        /// inputtext_textchanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void inputText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Non-blank text hides the placeholder; the send button appears only while the box has
            // focus. Blank text hides the button but leaves the placeholder's visibility
            // unchanged.
            if (inputText.Text.Length > 0 && !inputText.Text.IsNullOrWhiteSpace())
            {
                holdplace.Visibility = Visibility.Hidden;
                if (inputText.IsFocused)
                {
                    RecognizeRequest.Visibility = Visibility.Visible;
                }
            }
            else
            {
                RecognizeRequest.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// close when the mouse is not on voicepanel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contentGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the panel starts a delayed close, which runs only if the manager is waiting
            // to close and the input box lacks keyboard focus.
            BeginToCloseWindow(true);
        }
        /// <summary>
        /// the mouse is on the voicepanel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contentGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering the panel cancels a delayed fade-out that has already started.
            if (_windowFadeoutAnimation != null)
            {
                _windowFadeoutAnimation.Stop(RootGrid);
            }
        }
        /// <summary>
        /// 语音助手设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSettingBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("VoicePanelWindow", "OnSettingBtnClick", "Begin");
            // contentGrid's offset inside the window is added to Top, so the helper receives the
            // top of the visible content rather than the window frame.
            Vector voicePanelCornerBorderVector = VisualTreeHelper.GetOffset(contentGrid);
            WindowPositionHelper.Instance.SetVoicePanelPosition(this.Left, this.Top + voicePanelCornerBorderVector.Y, new Size(Width, Height), false);
            // Null-checked because the delegate has no target when nothing is subscribed.
            if (null != ViewModelManager.Instance.ShowVoicePanelEvent)
                ViewModelManager.Instance.ShowVoicePanelEvent(ViewType.SettingView, OwnerType.VoicePanel);
            Logger.Instance.Info("VoicePanelWindow", "OnSettingBtnClick", "End");
        }
        /// <summary>
        /// 语音用户指导面板
        /// </summary>
        private void OnUserClickGuide()
        {
            // A new guide is created only when none is held and none is already showing; otherwise
            // the held instance is shown again.
            if (_voiceUserGuidePanel == null)
            {
                if (!VoiceUserGuide.isShowing)
                {
                    _voiceUserGuidePanel = new VoiceUserGuide();
                    // Clearing the field on close lets the next call create a new guide.
                    _voiceUserGuidePanel.Closed += _voiceUserGuidePanel_Closed;
                    _voiceUserGuidePanel.SetUserGuidePosition();
                    _voiceUserGuidePanel.Show();
                }
            }
            else
            {
                _voiceUserGuidePanel.Show();
            }

        }
        private void _voiceUserGuidePanel_Closed(object sender, EventArgs e)
        {
            _voiceUserGuidePanel = null;
        }


        /// <summary>
        /// close event of setting window 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnVoiceSettingWindowClosed(object sender, EventArgs e)
        {
            // Releases the reference so a new setting window can be created later.
            _settingWindow = null;
        }
        /// <summary>
        ///  change the prompt text of intpuTest controls
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void inputText_GotFocus(object sender, RoutedEventArgs e)
        {
            // Hides the placeholder on logical focus; the keyboard-focus handler below does the
            // same for keyboard focus.
            holdplace.Visibility = Visibility.Hidden;
        }
        private void inputText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            holdplace.Visibility = Visibility.Hidden;
        }
        private void inputText_LostFocus(object sender, RoutedEventArgs e)
        {
            // With empty text, the placeholder returns and the send button hides, and then a
            // delayed close is attempted now that the box no longer blocks it.
            if (inputText.Text.Length == 0)
            {
                holdplace.Visibility = Visibility.Visible;
                RecognizeRequest.Visibility = Visibility.Hidden;
            }
            BeginToCloseWindow(true);
        }
        private void inputText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Same as inputText_LostFocus, for keyboard focus changes.
            if (inputText.Text.Length == 0)
            {
                holdplace.Visibility = Visibility.Visible;
                RecognizeRequest.Visibility = Visibility.Hidden;
            }
            BeginToCloseWindow(true);
        }
        /// <summary>
        /// fadeout
        /// </summary>
        private void FadeoutWindowAnimation(bool isNeedDelay)
        {
            try
            {
                Logger.Instance.Info("VoicePanelWindow", "FadeoutWindowAnimation", "Beign");
                // With no storyboard, the window closes at once regardless of the delay flag.
                if (_windowFadeoutAnimation == null)
                {
                    Close();
                    return;
                }
                if (isNeedDelay)
                {
                    // Starts the fade after 1 s and begins it as controllable on RootGrid so
                    // StopFadeoutAnimation and contentGrid_MouseEnter can stop it; Sb_Completed
                    // closes the window when it ends.
                    _windowFadeoutAnimation.BeginTime = TimeSpan.FromSeconds(1d);
                    _windowFadeoutAnimation.Completed += Sb_Completed;
                    _windowFadeoutAnimation.Begin(RootGrid, true);
                }
                else
                {
                    // The no-delay path closes immediately without playing the storyboard.
                    _windowFadeoutAnimation.BeginTime = TimeSpan.FromSeconds(0d);
                    Close();
                }
                Logger.Instance.Info("VoicePanelWindow", "FadeoutWindowAnimation", "End");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VoicePanelWindow", "FadeoutWindowAnimation", "Failed for {0}", ex.Message);
            }
        }
        private void Sb_Completed(object sender, EventArgs e)
        {
            (TryFindResource("WindowFadeoutStory") as Storyboard).Completed -= Sb_Completed;
            // Removes the handler from the storyboard found under the same resource key, then
            // closes.
            Close();
        }
        /// <summary>
        /// clock voice to inputtext
        /// </summary>
        private void OnvoiceInput()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Focuses the conversation list on the UI thread, which takes keyboard focus away
                // from the input box.
                StackContainer.Focus();
            }));
        }
        /// <summary>
        /// close the voice panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCloseBtnClick(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("VoicePanelWindow", "OnCloseBtnClick", "Beign");
            // Notifies the manager first, then closes at once; this path skips the
            // WaitingForCloseWindow and hover checks.
            ViewModelManager.Instance.OnClosePanelRequest();
            FadeoutWindowAnimation(false);
            Logger.Instance.Info("VoicePanelWindow", "OnCloseBtnClick", "End");
        }
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // On each activation, asks Windows to bring this window's native handle to the
            // foreground.
            HandleRunningInstance(new WindowInteropHelper(this).Handle);
        }
        #endregion
    }
}
