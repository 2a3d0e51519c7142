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
    /// Receives the integer result code of a reported tracking event.
    /// </summary>
    public delegate void TRACKEVENT_CALLBACK(int errorCode);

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
