/*
 * Wraps a native event-tracking library through P/Invoke, initializing it once and sending events
 * with key/value parameters. On first access, the singleton builds a config from the assembly
 * version and marshals it into unmanaged memory for initialize2. It then reads a per-user registry
 * switch that decides whether the instance Track methods send anything. Each Track call converts
 * its parameters to BSTR pairs, packs them into one unmanaged array, calls the native function and
 * frees everything afterwards. The static TrackEventWithCallback packs the same way but ignores
 * the switch and takes its label and value from the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Reflection;
using Microsoft.Win32;

namespace VoiceAssistantModel
{
    /// <summary>
    /// Sequential layout makes StructureToPtr write the fields in declaration order. Strings become
    /// pointers to UTF-16 copies, and CustomProxy becomes a four-byte Win32 BOOL. Fields left
    /// unset, such as Channel and ProxyServer, go out as null pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EVVIRIO_CONFIG
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AppToken;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AppVersionName;
        public uint AppVersionCode;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string CacheDir;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Channel;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ProxyServer;
        [MarshalAs(UnmanagedType.Bool)]
        public bool CustomProxy;
        [MarshalAs(UnmanagedType.I4)]
        public int LogLevel;
        public uint CacheMaxSize;
    }

    /// <summary>
    /// Holds one parameter as two raw pointers. The Track methods fill them with BSTRs and free
    /// them after the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParamPair
    {
        public IntPtr Key;
        public IntPtr Value;
    }


    /// <summary>
    /// Passed to native code as a function pointer. The caller must keep a reference to the
    /// delegate for as long as the native side may call it, because the marshaler keeps it alive
    /// only for the duration of the P/Invoke call.
    /// </summary>
    public delegate void TRACKEVENT_CALLBACK(int retCode, string info);

    public class EvvirioWapper
    {
        //初始化
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "initialize")]
        public static extern int Initialize(IntPtr hWnd, string sAppToken, string sAppVersionName = "", uint sAppVersionCode = 1, string sCacheDir = "", string sChannel = "PRELOAD", string sProxyServer = "", bool bCustomProxy = false, int iLogLevel = 2, uint CacheMaxSize = 0);

        //初始化
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "initialize2")]
        private static extern int initialize2(IntPtr hWnd, IntPtr config);

        //无回调发送数据 track事件
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackEvent2")]
        private static extern int TrackEvent2(string sCategory, string sAction, string sLabel, int iValue, int iPairCount, IntPtr pPairs);

        //有数据回调发送数据 track事件
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackEventWithCallback")]
        private static extern int trackEventWithCallback(
            string sCategory,
            string sAction,
            string sLabel,
            int iValue,
            int iPairCount,
            IntPtr pPairs,
            TRACKEVENT_CALLBACK listener);

        //判断SDK是否初始化
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "isTrackerInitialized")]
        public static extern bool IsTrackerInitialized();

        //禁用sdk的track
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "disableTrack")]
        public static extern int DisableTrack();

        //启用sdk的track
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "enableTrack")]
        public static extern int EnableTrack();

        //启动时间
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackWindowOntop")]
        public static extern int TrackWindowOntop(string sWinName);

        //结束时间
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackWindowBackstage")]
        public static extern int TrackWindowBackstage(string sWinName);

        //用户行为监控
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackUserAction")]
        public static extern int TrackUserAction(string sUserAction, string sPageName);

        //发送应用启动统计
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackAppStart")]
        public static extern int TrackAppStart();

        //发送应用退出统计
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "trackAppStop")]
        public static extern int TrackAppStop();

        //停止SDK工作
        // return 0  success
        // sync true 阻塞式  false 非阻塞式
        [DllImport("../evvirio.dll", CharSet = CharSet.Unicode, EntryPoint = "finish")]
        public static extern int Finish(bool sync = true);

        /// <summary>
        /// Created on first access to Instance. The static reference keeps it reachable for the
        /// life of the process.
        /// </summary>
        private static EvvirioWapper _sInstance;
        private static Object _slock = new Object();

        /// <summary>
        /// Double-checked lock: the outer test skips locking once the instance exists. The inner
        /// test stops two threads that both saw null from running the constructor, and with it the
        /// native initialization, twice.
        /// </summary>
        public static EvvirioWapper Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_slock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new EvvirioWapper();
                        }
                    }
                }

                return _sInstance;
            }
        }

        /// <summary>
        /// 上传开关
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// 版本号
        /// </summary>
        private int _label = 0;

        /// <summary>
        /// Runs once through Instance. It derives the label from the assembly version, initializes
        /// the native library with a config block, and then reads the upload switch.
        /// </summary>
        private EvvirioWapper()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Packs the version into one integer for the event value. For example, version 2.3.45
            // gives 2*1000000 + 3*1000 + 45 = 2003045. The packing stays unambiguous only while
            // minor and build are below 1000.
            _label = version.Major * 1000000 + version.Minor * 1000 + version.Build;
            EVVIRIO_CONFIG config = new EVVIRIO_CONFIG()
            {
                AppToken = @"YOUR_APP_TOKEN",
                AppVersionName = String.Format("{0}.{1}", version.Major, version.Minor),
                AppVersionCode = (uint)version.Build,
                CacheDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\LVA\\evvirio\\speedball\\",
                CustomProxy = false,
                LogLevel = 2,
                CacheMaxSize = 0,
            };
            // The struct is copied into freshly allocated memory, which holds no old contents to
            // free, hence fDeleteOld is false.
            IntPtr ptrConf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EVVIRIO_CONFIG)));
            Marshal.StructureToPtr(config, ptrConf, false);

            EvvirioWapper.initialize2(IntPtr.Zero, ptrConf);
            // DestroyStructure frees the string copies the marshaler made for the LPWStr fields by
            // reading the pointers stored in the block, so it must run before the block itself is
            // freed.
            Marshal.DestroyStructure(ptrConf, typeof(EVVIRIO_CONFIG));
            Marshal.FreeHGlobal(ptrConf);

            RefreshBigDataStatus();
        }

        /// <summary>
        /// Stops the native SDK in blocking mode. Because a static field holds the singleton, the
        /// finalizer cannot run while the instance is still reachable, which at the earliest means
        /// shutdown.
        /// </summary>
        ~EvvirioWapper()
        {
            EvvirioWapper.Finish(true);
        }


        /// <summary>
        /// 以Tuple<string, string>的形式传参，PM接口，id为version
        /// </summary>
        /// <param name="sCategory"></param>
        /// <param name="sAction"></param>
        /// <param name="listParams"></param>
        /// <returns></returns>
        public int Track(string sCategory,string sAction, List<Tuple<string, string>> listParams)
        {
            // Returns 0 without calling native code when uploads are off. Finish documents the
            // same value as success, so callers cannot tell a skipped event from a sent one.
            if (!IsEnable)
            {
                return 0;
            }
            // listParams must not be null. A null Item1 or Item2 becomes a zero pointer, because
            // StringToBSTR returns IntPtr.Zero for null.
            int count = listParams.Count;
            ParamPair[] pair = new ParamPair[count];
            for (int i = 0; i < count; i++)
            {
                // BSTRs allocated here are freed after the call, with the pair array.
                pair[i].Key = Marshal.StringToBSTR(listParams[i].Item1);
                pair[i].Value = Marshal.StringToBSTR(listParams[i].Item2);
            }

            // One contiguous block holds all the pairs, and element i starts at i times the struct
            // size. For example, with 16-byte pairs in a 64-bit process the third pair starts at
            // offset 32.
            IntPtr pPair = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ParamPair)) * (count));
            for (int i = 0; i < count; i++)
            {
                IntPtr p = new IntPtr(pPair.ToInt64() + Marshal.SizeOf(typeof(ParamPair)) * i);
                Marshal.StructureToPtr(pair[i], p, true);
            }

            // The label is the text "version" and the value is the packed assembly version.
            var ret = EvvirioWapper.TrackEvent2(sCategory, sAction, "version", _label, count, pPair);
            Marshal.FreeHGlobal(pPair);
            for (int i = 0; i < count; i++)
            {
                Marshal.FreeBSTR(pair[i].Key);
                Marshal.FreeBSTR(pair[i].Value);
            }
            return ret;
        }
        /// <summary>
        /// 输入Tuple<string, string>，接口去掉pm可能导致的后台转码异常，其中设置了id 为 version
        /// </summary>
        /// <param name="sCategory"></param>
        /// <param name="sAction"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public int Track(string sCategory,string sAction, Tuple<string, string> param)
        {
            if (!IsEnable)
            {
                return 0;
            }
            // param itself must not be null. Unlike the list overload, null items are sent as the
            // literal text "null" rather than as a zero pointer.
            ParamPair pair = new ParamPair();
            if (param.Item1 == null)
            {
                pair.Key = Marshal.StringToBSTR(@"null");
            }
            else
            {
                pair.Key = Marshal.StringToBSTR(param.Item1);
            }
            if (param.Item2 == null)
            {
                pair.Value = Marshal.StringToBSTR(@"null");
            }
            else
            {
                pair.Value = Marshal.StringToBSTR(param.Item2);
            }

            // There is only one pair, so the block is exactly one struct and the count passed is
            // 1.
            IntPtr pPair = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ParamPair)));
            Marshal.StructureToPtr(pair, pPair, true);

            var ret = EvvirioWapper.TrackEvent2(sCategory, sAction, "version", _label, 1, pPair);
            Marshal.FreeHGlobal(pPair);
            Marshal.FreeBSTR(pair.Key);
            Marshal.FreeBSTR(pair.Value);
            return ret;
        }

        /// <summary>
        /// Static and independent of IsEnable, so events are sent even when uploads are switched
        /// off. Calling it does not create the singleton, so nothing here initializes the native
        /// library. Label and value come from the caller.
        /// </summary>
        public static int TrackEventWithCallback(
            string sCategory,
            string sAction,
            string sLabel,
            int iValue,
            List<Tuple<string, string>> listParams,
            TRACKEVENT_CALLBACK listener)
        {
            // Packing follows the list overload of Track: a null list throws, and null strings
            // become zero pointers.
            int count = listParams.Count;
            ParamPair[] pair = new ParamPair[count];
            for (int i = 0; i < count; i++)
            {
                pair[i].Key = Marshal.StringToBSTR(listParams[i].Item1);
                pair[i].Value = Marshal.StringToBSTR(listParams[i].Item2);
            }

            IntPtr pPair = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ParamPair)) * (count));
            for (int i = 0; i < count; i++)
            {
                IntPtr p = new IntPtr(pPair.ToInt64() + Marshal.SizeOf(typeof(ParamPair)) * i);
                Marshal.StructureToPtr(pair[i], p, true);
            }

            var ret = EvvirioWapper.trackEventWithCallback(
                sCategory,
                sAction,
                sLabel,
                iValue,
                count,
                pPair,
                listener);
            // The pair block and its strings are freed as soon as the call returns, so the native
            // side must not read them from the callback.
            Marshal.FreeHGlobal(pPair);
            for (int i = 0; i < count; i++)
            {
                Marshal.FreeBSTR(pair[i].Key);
                Marshal.FreeBSTR(pair[i].Value);
            }
            return ret;
        }

        /// <summary>
        /// Rereads the per-user opt-in and sets IsEnable. Uploads are on by default and turn off
        /// only when a participation value exists and its text is empty or "0"; a DWORD 0 prints as
        /// "0". A missing key or value leaves uploads on.
        /// </summary>
        public void RefreshBigDataStatus()
        {
            try
            {
                String participate = String.Empty;
                // The key is opened with write access. If opening throws, the catch logs it and
                // IsEnable keeps its previous value, which is false on the first call from the
                // constructor.
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\PcManager\Configs", true);
                IsEnable = true;
                if (key != null)
                {
                    var names = new List<string>(key.GetValueNames());
                    if (names.Contains("participation"))
                    {
                        participate = key.GetValue("participation").ToString();
                        if (string.IsNullOrEmpty(participate) || participate == "0")
                        {
                            IsEnable = false;
                        }
                    }
                    key.Close();
                }

                Logger.Instance.Info(GetType().Name, "RefreshBigDataStatus", String.Format("get participation key return {0}, IsEnable {1}", participate, IsEnable));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(GetType().Name, "RefreshBigDataStatus", "Failed for {0}", ex.Message);
            }
        }
    }



    /// <summary>
    /// C#模拟C++的二元组
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    /// <typeparam name="T2"></typeparam>
    public class Tuple<T1, T2>
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly can build pairs, and both
        /// items are read-only afterwards. Inside this namespace the name resolves to this class
        /// rather than System.Tuple, so the Track methods take this type.
        /// </summary>
        internal Tuple(T1 item1, T2 item2)
        {
            this.Item1 = item1;
            this.Item2 = item2;
        }

        public T1 Item1 { get; private set; }

        public T2 Item2 { get; private set; }
    }
}
