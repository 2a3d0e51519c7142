using System.Windows;

namespace VoiceAssistantModel.Common
{
    /// <summary>
    /// Where a window that others are placed next to stands.
    /// </summary>
    public class WindowPosition
    {
        public double Left { get; set; }

        public double Top { get; set; }

        public Size LocalSize { get; set; }
    }

    /// <summary>
    /// Keeps the positions of the ball and of the voice panel for the windows placed next to them.
    /// </summary>
    public class WindowPositionHelper
    {
        private static object _sLock = new object();
        private static WindowPositionHelper _sInstance;

        private WindowPositionHelper()
        {
            this.BallPosition = new WindowPosition();
            this.VoicePanelPosition = new WindowPosition();
        }

        public static WindowPositionHelper Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new WindowPositionHelper();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Nothing in this program moves a ball, so this keeps its initial value.
        /// </summary>
        public WindowPosition BallPosition { get; private set; }

        public WindowPosition VoicePanelPosition { get; private set; }

        /// <summary>
        /// Stores the panel's position; the flag is taken as the callers pass it and not used.
        /// </summary>
        public void SetVoicePanelPosition(double left, double top, Size size, bool isMoving)
        {
            Logger.Instance.Info("WindowPositionHelper", "SetVoicePanelPosition", "Begin and left is {0}, top is {1}", left, top);
            this.VoicePanelPosition.Left = left;
            this.VoicePanelPosition.Top = top;
            this.VoicePanelPosition.LocalSize = size;
            Logger.Instance.Info("WindowPositionHelper", "SetVoicePanelPosition", "End");
        }
    }
}
