using VoiceAssistantModel.ViewModel;


namespace VoiceAssistantModel
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting or reordering
    /// changes any stored or compared numeric value.
    /// </summary>
    public enum ViewType
    {
        VoicePanelView,
        SettingView,
        UserGuideView,
        NewTriggerWordsTip
    }

    public enum SettingItems
    {
        TriggerWord,    
        Speaker,        
        Speed,          
        WakeOnVoice,
        MultiTalk,
    }
   
    /// <summary>
    /// None is explicitly zero, the default value, so an unset service reads as no service.
    /// </summary>
    public enum ServiceType
    {
        /// <summary>
        /// 无服务
        /// </summary>
        None = 0,

        Dialog,

        Common,

        Help,

        Weather,

        Video,

        Music,

        /// <summary>
        /// Inserted mid-list, shifting every later member's value by one.
        /// </summary>
        MusicKuwo,

        Wiki,

        News,

        Chat,

        Native,

        Alarm,

        AppControl,

        /// <summary>
        /// 系统控制，比如关机，睡眠
        /// </summary>
        SysControl,

        /// <summary>
        /// 查询成语服务
        /// </summary>
        Idiom,

        PowerPoint,

        Feedback,

        Bluetooth,
    }

    /// <summary>
    /// The window that a newly opened window is placed next to.
    /// </summary>
    public enum OwnerType
    {
        Ball,
        VoicePanel
    }

    /// <summary>
    /// Which side of the ball a window sits on.
    /// </summary>
    public enum PositionRelativeToBall
    {
        BottomLeft,
        BottomRight,
        TopLeft,
        TopRight
    }

    /// <summary>
    /// Kinds of client that MessageAssembler names on the channel.
    /// </summary>
    public enum ClientType
    {
        Unknown,
        VoicePanel,
        VoicePanelLite,
        SmartEvritra,
        Cookbook,
        Music
    }

    namespace Common
    {
        public enum AppType
        {
            Desktop,

            Uap,

            Browser,

            Recent,

            Other

        }
    }
}
