/*
 * Changes Windows Core Audio volume and mute state, either for each application session on the
 * default multimedia playback device or for a whole default playback or capture endpoint. Every
 * path creates a new MMDeviceEnumerator, takes the default endpoint, and from it activates either
 * the session manager or the endpoint volume interface. The bulk methods walk every session and
 * apply one setting to it. The per-name methods share GetVolumeObject, which hands back one
 * matching session's volume control for the caller to use and then release. No state is kept
 * between calls, and each method acquires and releases its own COM objects.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using VoiceAssistantModel;

namespace VoiceAssistantModel
{
    public class CoreAudioWrapper
    {
        /// <summary>
        /// Lowers other applications to 5 percent through ChangeAppMasterVolume, which becomes a
        /// session scale of 0.05.
        /// </summary>
        public static bool LowerAppsAudio()
        {
            return ChangeAppMasterVolume(5);
        }

        /// <summary>
        /// Sets every affected session to 100 percent, scale 1.0, rather than restoring whatever
        /// per-application levels were in force before LowerAppsAudio.
        /// </summary>
        public static bool ResumeAppsAudio()
        {
            return ChangeAppMasterVolume(100);
        }
        /// <summary>
        /// vol is a percentage and is not clamped, so 5 becomes 0.05 and 100 becomes 1.0. Returns
        /// true once every session has been visited. Returns false when a COM object in the chain
        /// is missing, or when a call throws, in which case the exception message is logged.
        /// </summary>
        public static bool ChangeAppMasterVolume(int vol)
        {
            float volf = vol / 100f;

            try
            {
                IMMDeviceEnumerator mmDeviceEnumerator = new MMDeviceEnumerator() as IMMDeviceEnumerator;

                if (mmDeviceEnumerator == null)
                {
                    return false;
                }

                IMMDevice defaultAudioRenderDevice = null;

                // 获取默认播放设备
                mmDeviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out defaultAudioRenderDevice);
                if (defaultAudioRenderDevice == null)
                {
                    return false;
                }

                // The session manager is requested from the device by the IID taken from the
                // interop type's GUID attribute.
                Guid iidIAudioSessionManager2 = typeof(IAudioSessionManager2).GUID;
                Object o;
                defaultAudioRenderDevice.Activate(ref iidIAudioSessionManager2, 0, IntPtr.Zero, out o);

                IAudioSessionManager2 aeSM2 = (IAudioSessionManager2)o;
                if (aeSM2 == null)
                {
                    return false;
                }

                IAudioSessionEnumerator aeSessionEnum;

                // 从AudioSessionManager2中获取当前播放设备中所有应用的AudioSessionControl对象
                aeSM2.GetSessionEnumerator(out aeSessionEnum);

                if (aeSessionEnum == null)
                {
                    return false;
                }

                // With no sessions the loop is skipped and the method still returns true.
                int sessNum = 0;
                aeSessionEnum.GetCount(out sessNum);

                for (int i = 0; i < sessNum; ++i)
                {
                    IAudioSessionControl aeSessCon = null;

                    aeSessionEnum.GetSession(i, out aeSessCon);

                    if (aeSessCon == null)
                    {
                        continue;
                    }

                    // The identifier and display name are available only through
                    // IAudioSessionControl2. A session that does not expose it is left unchanged
                    // but is still released below.
                    IAudioSessionControl2 aeSessCon2 = aeSessCon as IAudioSessionControl2;

                    if (aeSessCon2 != null)
                    {
                        string sessionIdentifier;
                        aeSessCon2.GetSessionIdentifier(out sessionIdentifier);

                        string sessionName;
                        aeSessCon2.GetDisplayName(out sessionName);

                        ISimpleAudioVolume sav = aeSessCon as ISimpleAudioVolume;
                        // Core Audio's IsSystemSoundsSession returns S_OK, which is zero, only for
                        // the system sounds session. A nonzero result therefore selects ordinary
                        // application sessions and leaves system sounds untouched.
                        if (sav != null && aeSessCon2.IsSystemSoundsSession() != 0)
                        {
                            // Sessions whose identifier contains either marker string are forced
                            // to full volume, so they stay at full level while the others are set
                            // to volf. string.Contains makes this match case-sensitive.
                            if (sessionIdentifier.Contains("VoiceAssistantService") || sessionIdentifier.Contains("UTest"))
                            {
                                Guid streamGuid = Guid.Empty;
                                sav.SetMasterVolume(1.0f, ref streamGuid);
                                Marshal.ReleaseComObject(sav);
                            }
                            else
                            {
                                Guid streamGuid = Guid.Empty;
                                sav.SetMasterVolume(volf, ref streamGuid);
                                Marshal.ReleaseComObject(sav);
                            }
                        }

                        Marshal.ReleaseComObject(aeSessCon2);
                    }

                    if (aeSessCon != null)
                    {
                        Marshal.ReleaseComObject(aeSessCon);
                    }

                }

                // The shared objects are released in reverse order of acquisition once the walk
                // finishes.
                Marshal.ReleaseComObject(aeSessionEnum);
                Marshal.ReleaseComObject(aeSM2);
                Marshal.ReleaseComObject(defaultAudioRenderDevice);
                Marshal.ReleaseComObject(mmDeviceEnumerator);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("CoreAudioWrapper", "ChangeAppMasterVolume", "Exception {0}", ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Uses the same session walk as ChangeAppMasterVolume but applies no identifier exception,
        /// so sessions carrying the marker strings are muted too. Returns false when a COM object
        /// is missing or an exception is caught and logged.
        /// </summary>
        public static bool MuteAllVolume(bool isMute)
        {
            try
            {
                IMMDeviceEnumerator mmDeviceEnumerator = new MMDeviceEnumerator() as IMMDeviceEnumerator;

                if (mmDeviceEnumerator == null)
                {
                    return false;
                }

                IMMDevice defaultAudioRenderDevice = null;

                // 获取默认播放设备
                mmDeviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out defaultAudioRenderDevice);
                if (defaultAudioRenderDevice == null)
                {
                    return false;
                }

                Guid iidIAudioSessionManager2 = typeof(IAudioSessionManager2).GUID;
                Object o;
                defaultAudioRenderDevice.Activate(ref iidIAudioSessionManager2, 0, IntPtr.Zero, out o);

                IAudioSessionManager2 aeSM2 = (IAudioSessionManager2)o;
                if (aeSM2 == null)
                {
                    return false;
                }

                IAudioSessionEnumerator aeSessionEnum;

                // 从AudioSessionManager2中获取当前播放设备中所有应用的AudioSessionControl对象
                aeSM2.GetSessionEnumerator(out aeSessionEnum);

                if (aeSessionEnum == null)
                {
                    return false;
                }

                int sessNum = 0;
                aeSessionEnum.GetCount(out sessNum);

                for (int i = 0; i < sessNum; ++i)
                {
                    IAudioSessionControl aeSessCon = null;

                    aeSessionEnum.GetSession(i, out aeSessCon);

                    if (aeSessCon == null)
                    {
                        continue;
                    }

                    IAudioSessionControl2 aeSessCon2 = aeSessCon as IAudioSessionControl2;

                    if (aeSessCon2 != null)
                    {
                        string sessionIdentifier;
                        aeSessCon2.GetSessionIdentifier(out sessionIdentifier);

                        string sessionName;
                        aeSessCon2.GetDisplayName(out sessionName);

                        ISimpleAudioVolume sav = aeSessCon as ISimpleAudioVolume;
                        // Uses the same nonzero test as ChangeAppMasterVolume: only sessions other
                        // than the system sounds session are muted or unmuted.
                        if (sav != null && aeSessCon2.IsSystemSoundsSession() != 0)
                        {
                            Guid streamGuid = Guid.Empty;
                            sav.SetMute(isMute, ref streamGuid);
                        }

                        Marshal.ReleaseComObject(aeSessCon2);
                    }

                    if (aeSessCon != null)
                    {
                        Marshal.ReleaseComObject(aeSessCon);
                    }

                }

                Marshal.ReleaseComObject(aeSessionEnum);
                Marshal.ReleaseComObject(aeSM2);
                Marshal.ReleaseComObject(defaultAudioRenderDevice);
                Marshal.ReleaseComObject(mmDeviceEnumerator);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("CoreAudioWrapper", "MuteAllVolume", "Exception {0}", ex.Message);
            }
            return false;
        }

        // Returns the volume of the application in percent
        public static float? GetApplicationVolume(String name)
        {
            // A null result from GetVolumeObject means no display name matched, and that null is
            // passed on. The 0.0 to 1.0 scalar is turned into percent, so 0.25 returns 25.
            ISimpleAudioVolume volume = GetVolumeObject(name);
            if (volume == null)
                return null;

            float level;
            volume.GetMasterVolume(out level);
            Marshal.ReleaseComObject(volume);

            return level * 100;
        }

        // Set the volume of the application. Level is in percent
        public static void SetApplicationVolume(String name, float level)
        {
            // When no session matches, this does nothing. The percentage is divided by 100 without
            // clamping before it reaches SetMasterVolume, so 50 becomes 0.5.
            ISimpleAudioVolume volume = GetVolumeObject(name);
            if (volume == null)
                return;

            Guid guid = Guid.Empty;
            volume.SetMasterVolume(level / 100, ref guid);
            Marshal.ReleaseComObject(volume);
        }

        // Returns the mute state of the application
        public static bool? GetApplicationMute(String name)
        {
            // null means no session with that display name was found, which lets callers tell that
            // case apart from an unmuted session.
            ISimpleAudioVolume volume = GetVolumeObject(name);
            if (volume == null)
                return null;

            bool mute;
            volume.GetMute(out mute);
            Marshal.ReleaseComObject(volume);
            return mute;
        }

        /// <summary>
        /// Mutes or unmutes the first session whose display name matches name, ignoring case, and
        /// does nothing when none matches. The object is released here because GetVolumeObject
        /// hands ownership to the caller.
        /// </summary>
        public static void SetApplicationMute(String name, bool mute)
        {
            ISimpleAudioVolume volume = GetVolumeObject(name);
            if (volume == null)
                return;

            Guid guid = Guid.Empty;
            volume.SetMute(mute, ref guid);
            Marshal.ReleaseComObject(volume);
        }

        // Returns the volume of device in percent
        public static int GetVolume()
        {
            // Returns -1 when no endpoint volume object is available.
            IAudioEndpointVolume endPointVolume = GetEndpointVolumeObject();
            if (endPointVolume == null)
                return -1;

            float level = -1f;
            endPointVolume.GetMasterVolumeLevelScalar(ref level);
            Marshal.ReleaseComObject(endPointVolume);
            // Adding 0.001 before truncating keeps a float just under a whole percent from
            // dropping a step. For example 0.4999 becomes 0.5009, times 100 gives 50.09, and the
            // cast gives 50; without the offset the result would be 49.
            return (int)((level + 0.001) * 100);
        }

        // Set the volume of device. Level is in percent
        public static void SetVolume(int level)
        {
            IAudioEndpointVolume endPointVolume = GetEndpointVolumeObject();
            if (endPointVolume == null)
                return;

            // Out-of-range levels are clamped first: 150 becomes 100, which is scalar 1.0, and -5
            // becomes 0.
            if (level > 100)
                level = 100;
            else if (level < 0)
                level = 0;

            endPointVolume.SetMasterVolumeLevelScalar(level / 100.0f, Guid.Empty);
            Marshal.ReleaseComObject(endPointVolume);
        }

        /// <summary>
        /// Reads the default capture endpoint the same way GetVolume reads the playback one. It
        /// returns -1 without a volume object; otherwise it returns the scalar plus 0.001, times
        /// 100, truncated.
        /// </summary>
        public static int GetMicVolume()
        {
            IAudioEndpointVolume endPointVolume = GetMicEndpointVolumeObject();
            if (endPointVolume == null)
                return -1;

            float level = -1f;
            endPointVolume.GetMasterVolumeLevelScalar(ref level);
            Marshal.ReleaseComObject(endPointVolume);
            return (int)((level + 0.001) * 100);
        }

        // Set the volume of device. Level is in percent
        public static void SetMicVolume(int level)
        {
            // Applies the same clamping and scaling as SetVolume, but to the default capture
            // endpoint.
            IAudioEndpointVolume endPointVolume = GetMicEndpointVolumeObject();
            if (endPointVolume == null)
                return;

            if (level > 100)
                level = 100;
            else if (level < 0)
                level = 0;

            endPointVolume.SetMasterVolumeLevelScalar(level / 100.0f, Guid.Empty);
            Marshal.ReleaseComObject(endPointVolume);
        }

        /// <summary>
        /// A missing endpoint is reported as not muted, so false does not separate an unmuted
        /// device from a failed lookup. The native flag is an int, and any nonzero value counts as
        /// muted.
        /// </summary>
        public static bool GetMute()
        {
            IAudioEndpointVolume endPointVolume = GetEndpointVolumeObject();
            if (endPointVolume == null)
                return false;

            int mute = 0;
            endPointVolume.GetMute(ref mute);
            Marshal.ReleaseComObject(endPointVolume);
            if (mute == 0)
                return false;

            return true;
        }

        public static void SetMute(bool bMute)
        {
            IAudioEndpointVolume endPointVolume = GetEndpointVolumeObject();
            if (endPointVolume != null)
            {
                // The bool is mapped to the integer flag 1 or 0 that the endpoint interface takes.
                if (bMute)
                {
                    Guid guid = Guid.Empty;
                    endPointVolume.SetMute(1, ref guid);
                }
                else
                {
                    Guid guid = Guid.Empty;
                    endPointVolume.SetMute(0, ref guid);
                }

                // Each endpoint method releases the volume object after use.
                Marshal.ReleaseComObject(endPointVolume);
            }
        }

        // Enumerate all audio sessions and return it as a audio pointer
        private static ISimpleAudioVolume GetVolumeObject(String name)
        {
            // get the speakers (1st render + multimedia) device
            IMMDeviceEnumerator deviceEnumerator = (IMMDeviceEnumerator)(new MMDeviceEnumerator());
            // This lookup has no null checks or try block, and none of its public callers catch
            // exceptions, so any exception from these COM calls reaches the caller of the public
            // method.
            IMMDevice speakers;
            deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out speakers);

            // activate the session manager. we need the enumerator
            Guid IID_IAudioSessionManager2 = typeof(IAudioSessionManager2).GUID;
            object o;
            speakers.Activate(ref IID_IAudioSessionManager2, 0, IntPtr.Zero, out o);
            IAudioSessionManager2 mgr = (IAudioSessionManager2)o;

            // enumerate sessions for on this device
            IAudioSessionEnumerator sessionEnumerator;
            mgr.GetSessionEnumerator(out sessionEnumerator);
            int count;
            sessionEnumerator.GetCount(out count);

            ISimpleAudioVolume volumeControl = null;
            for (int i = 0; i < count; i++)
            {
                IAudioSessionControl ctl;
                sessionEnumerator.GetSession(i, out ctl);
                string dn;
                ctl.GetDisplayName(out dn);
                // The first session whose display name equals name, ignoring case, wins. Its
                // control is not released because it is returned, and the caller must release it.
                // The result is null if that session does not expose ISimpleAudioVolume.
                if (string.Compare(name, dn, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    volumeControl = ctl as ISimpleAudioVolume;
                    break;
                }

                // Session controls that do not match are released as the walk goes on.
                Marshal.ReleaseComObject(ctl);
            }

            Marshal.ReleaseComObject(sessionEnumerator);
            Marshal.ReleaseComObject(mgr);
            Marshal.ReleaseComObject(speakers);
            Marshal.ReleaseComObject(deviceEnumerator);
            return volumeControl;
        }

        private static IAudioEndpointVolume GetEndpointVolumeObject()
        {
            // get the speakers (1st render + multimedia) device
            IMMDeviceEnumerator deviceEnumerator = (IMMDeviceEnumerator)(new MMDeviceEnumerator());
            IMMDevice speakers;
            deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out speakers);

            Guid IID_IAudioEndpointVolume = typeof(IAudioEndpointVolume).GUID;
            object o;
            speakers.Activate(ref IID_IAudioEndpointVolume, 1, IntPtr.Zero, out o);
            IAudioEndpointVolume epv = (IAudioEndpointVolume)o;

            // The device and enumerator are released here, but the returned endpoint volume object
            // belongs to the caller. Each public method releases it after its single call.
            Marshal.ReleaseComObject(speakers);
            Marshal.ReleaseComObject(deviceEnumerator);
            return epv;
        }

        private static IAudioEndpointVolume GetMicEndpointVolumeObject()
        {
            // get the default capture (multimedia) device
            IMMDeviceEnumerator deviceEnumerator = (IMMDeviceEnumerator)(new MMDeviceEnumerator());
            // Works like GetEndpointVolumeObject, but for the default capture device with the
            // multimedia role.
            IMMDevice microphone;
            deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eMultimedia, out microphone);

            Guid IID_IAudioEndpointVolume = typeof(IAudioEndpointVolume).GUID;
            object o;
            microphone.Activate(ref IID_IAudioEndpointVolume, 1, IntPtr.Zero, out o);
            IAudioEndpointVolume epv = (IAudioEndpointVolume)o;

            Marshal.ReleaseComObject(microphone);
            Marshal.ReleaseComObject(deviceEnumerator);
            return epv;
        }
    }
}
