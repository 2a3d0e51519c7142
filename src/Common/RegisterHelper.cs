using System;
using Microsoft.Win32;

namespace VoiceAssistantModel.Common
{
    /// <summary>
    /// The user guide's values in the current user's registry, under the key that
    /// VoiceUserGuide reads.
    /// </summary>
    public static class RegisterHelper
    {
        private const string VoiceServiceKey = @"SOFTWARE\Evritra\VoiceService";

        private const string PCManagerVoiceServiceKey = @"SOFTWARE\Evritra\PCManager\VoiceService";

        /// <summary>
        /// The first key when it exists, else the second; when neither does, null, or the first
        /// one created when create is true.
        /// </summary>
        private static RegistryKey OpenUserGuideKey(bool create)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(VoiceServiceKey, true);
            if (key == null)
            {
                key = Registry.CurrentUser.OpenSubKey(PCManagerVoiceServiceKey, true);
            }
            if (key == null && create)
            {
                key = Registry.CurrentUser.CreateSubKey(VoiceServiceKey);
            }
            return key;
        }

        public static void SetUserGuideRegistry(string key, string value)
        {
            Logger.Instance.Info("RegisterHelper", "SetUserGuideRegistry", "Begin and key is {0}, value is {1}", key, value);
            try
            {
                using (RegistryKey software = OpenUserGuideKey(true))
                {
                    software.SetValue(key, value);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RegisterHelper", "SetUserGuideRegistry", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("RegisterHelper", "SetUserGuideRegistry", "End");
        }

        /// <summary>
        /// The stored value, or the empty string when there is none.
        /// </summary>
        public static string GetUserGuideRegistry(string key)
        {
            Logger.Instance.Info("RegisterHelper", "GetUserGuideRegistry", "Begin and key is {0}", key);
            string registryValue = string.Empty;
            try
            {
                using (RegistryKey software = OpenUserGuideKey(false))
                {
                    object value = software == null ? null : software.GetValue(key);
                    if (value != null)
                    {
                        registryValue = value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RegisterHelper", "GetUserGuideRegistry", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("RegisterHelper", "GetUserGuideRegistry", "End");
            return registryValue;
        }
    }
}
