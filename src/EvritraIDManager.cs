/*
 * Tracks the user's sign-in state through a native sign-in library and shares it as a process-wide
 * singleton. The constructor queues library initialisation on the WPF dispatcher, and then
 * InitEvritraID queries the current status on a new background thread. The SDK's login and logout
 * callbacks and that query thread all write the same fields (LoginStatus, UserName, UserId, the
 * token and HeadImageUrl) and raise LogInEvent, LogOutEvent or HeadImageUrlChanged. After a
 * sign-in, the head image URL is fetched over HTTP and read from a JSON reply. QueryEvritraIDInfo
 * reruns the status query, then either opens the sign-in window or forwards the user id and token
 * to ViewModelManager.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using VoiceAssistantModel.ViewModel;
namespace VoiceAssistantModel
{
    public class EvritraIDManager
    {
        /// <summary>
        /// Status codes returned by GetLoginStatusByGroup; any other value leaves LoginStatus
        /// unchanged in InitEvritraID.
        /// </summary>
        public static readonly int User_Online = 1;

        public static readonly int User_Offline = 0;

        /// <summary>
        /// REALM goes to every SDK call, and GroupName only to the token query; both hold the same
        /// string.
        /// </summary>
        private const string REALM = "pcassistant.example";

        private const string GroupName = "pcassistant.example";

        /// <summary>
        /// Holding the callback delegates in fields keeps them referenced for the manager's
        /// lifetime, so the garbage collector cannot collect a delegate the native library may
        /// still call.
        /// </summary>
        private LOGIN_CALLBACK LoginCallback;

        private LOGOUT_CALLBACK LogoutCallback;

        private string _headImageUrl;

        /// <summary>
        /// Token behind ST; it is set by the login callback or the status query and reset to an
        /// empty string by logout or ClearInformation.
        /// </summary>
        private string _st;

        public Action<string> HeadImageUrlChanged;

        public Action LogInEvent;

        public Action LogOutEvent;

        private static EvritraIDManager _instance;

        private static object _lock = new object();

        /// <summary>
        /// Native entry points; functions that return text hand back an IntPtr, which the wrappers
        /// below read as an ANSI string.
        /// </summary>
        [DllImport("..\\LsfSdk.dll", EntryPoint = "Init")]
        private static extern int Init(string realm = "", LOGIN_CALLBACK login_listener = null, LOGOUT_CALLBACK logout_listener = null);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "Close")]
        private static extern int Close();

        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetLsfLastError")]
        private static extern IntPtr GetLsfLastError();

        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetLoginStatusByGroup")]
        private static extern int GetLoginStatusByGroup(string realm);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "LoginByGroup")]
        private static extern int LoginByGroup(string realm, IntPtr parentWindow, LOGIN_CALLBACK listener, IntPtr loginOptions);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "LogoutByGroup")]
        private static extern int LogoutByGroup(string realm, LOGOUT_CALLBACK listener);

        /// <summary>
        /// This and the next declaration bind the same export with different parameter lists;
        /// GetSTByGroup calls this three-argument form.
        /// </summary>
        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetSTByGroup")]
        private static extern IntPtr getSTByGroup2(string realm, bool flag, string groupName);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetSTByGroup")]
        private static extern IntPtr getSTByGroup(string realm, string groupName);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetLsfUserNameByGroup")]
        private static extern IntPtr GetLsfUserNameByGroup(string realm);

        [DllImport("..\\LsfSdk.dll", EntryPoint = "GetLsfUserIdByGroup")]
        private static extern IntPtr GetLsfUserIdByGroup(string realm);

        public string HeadImageUrl
        {
            get
            {
                return _headImageUrl;
            }
            set
            {
                // The event fires only when a handler is attached and the value really changes,
                // but the field is stored in every case; setting the same URL twice raises the
                // event once.
                if (this.HeadImageUrlChanged != null && _headImageUrl != value)
                {
                    this.HeadImageUrlChanged(value);
                }
                _headImageUrl = value;
            }
        }

        public string UserName { get; set; }

        public string UserId { get; set; }

        public string ST
        {
            get
            {
                return _st;
            }
        }

        public EvritraIDLoginStatus LoginStatus { get; set; }

        public static EvritraIDManager Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the test inside the lock stops two threads that both saw null from
                // each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EvritraIDManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private EvritraIDManager()
        {
            Logger.Instance.Info("EvritraIDManager", "EvritraIDManager", "Begin");
            // Init and the first status query are queued to the WPF dispatcher, so construction
            // returns before sign-in state is known; LoginStatus keeps its default value until the
            // background thread in InitEvritraID sets it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)delegate
            {
                try
                {
                    // The plain method-group assignments are replaced two lines later by lambdas
                    // that forward to the same handlers.
                    this.LoginCallback = this.LoginCallbackHandler;
                    this.LogoutCallback = this.LogoutCallbackHandler;
                    this.LoginCallback = delegate(string st, int errorCode)
                    {
                        this.LoginCallbackHandler(st, errorCode);
                    };
                    this.LogoutCallback = delegate(int errorCode)
                    {
                        this.LogoutCallbackHandler(errorCode);
                    };
                    // Registers the realm and both callbacks with the library before any status
                    // query is made.
                    EvritraIDManager.Init(REALM, this.LoginCallback, this.LogoutCallback);
                    this.InitEvritraID(null);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("EvritraIDManager", "EvritraIDManager", "failed for {0}", ex.Message);
                }
            });
            Logger.Instance.Info("EvritraIDManager", "EvritraIDManager", "End");
        }

        /// <summary>
        /// Posts the user id and token and reads data.user.headimgurl from the JSON reply. Any
        /// failure, such as a network error or a missing key that causes a null dereference, is
        /// logged and leaves HeadImageUrl as it was.
        /// </summary>
        private void GetEvritraUserHeaderImage()
        {
            Logger.Instance.Info("EvritraIDManager", "GetEvritraUserHeaderImage", "Begin");
            try
            {
                string url = "https://privilege.example/pc/login";
                // The same pair is sent both in the query string and as the form body; for
                // example, UserId "42" and ST "abc" give "evritraId=42&token=abc".
                string postData = "evritraId=" + this.UserId + "&token=" + this.ST;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?" + postData);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.GetEncoding("utf-8"));
                writer.Write(postData);
                writer.Flush();
                writer.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
                string responseText = reader.ReadToEnd();
                response.Close();
                reader.Close();
                responseStream.Close();
                JObject jObject = JObject.Parse(responseText);
                if (jObject != null)
                {
                    this.HeadImageUrl = jObject["data"]["user"]["headimgurl"].ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("EvritraIDManager", "GetEvritraUserHeaderImage", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("EvritraIDManager", "GetEvritraUserHeaderImage", "End");
        }


        private void LoginCallbackHandler(string st, int errorCode)
        {
            Logger.Instance.Info("EvritraIDManager", "LoginCallbackHandler", "Begin.");
            // The login callback treats 0 as failure and 1 as success, the reverse of the logout
            // callback's use of 0; any other code only writes the Begin and End log entries.
            if (errorCode == 0)
            {
                string lastError = this.GetLastError();
                Logger.Instance.Error("EvritraIDManager", "LoginCallbackHandler", "Failed for {0}", lastError);
            }
            else if (errorCode == 1)
            {
                try
                {
                    // Status and token are set before the name and id lookups, so if a later step
                    // throws, LoginStatus stays ONLINE and the exception is only logged.
                    LoginStatus = EvritraIDLoginStatus.ONLINE;
                    _st = st;
                    this.UserName = this.GetUserNameByGroup();
                    this.UserId = this.GetUserIdByGroup();
                    // The HTTP request runs synchronously inside the callback, so LogInEvent is
                    // raised only after the head image request has finished or failed.
                    this.GetEvritraUserHeaderImage();
                    if (this.LogInEvent != null)
                    {
                        this.LogInEvent();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("EvritraIDManager", "LoginCallbackHandler", "Failed for {0}", ex.Message);
                }
            }
            Logger.Instance.Info("EvritraIDManager", "LoginCallbackHandler", "End.");
        }

        private void LogoutCallbackHandler(int errorCode)
        {
            Logger.Instance.Info("EvritraIDManager", "LogoutCallbackHandler", "Begin.");
            // 0 means success here; every identity field is cleared, and setting HeadImageUrl to
            // null raises HeadImageUrlChanged(null) if an image URL was set.
            if (errorCode == 0)
            {
                LoginStatus = EvritraIDLoginStatus.OFFLINE;
                this.UserName = string.Empty;
                this.UserId = string.Empty;
                _st = string.Empty;
                this.HeadImageUrl = null;
                if (this.LogOutEvent != null)
                {
                    this.LogOutEvent();
                }
            }
            else
            {
                string lastError = this.GetLastError();
                Logger.Instance.Error("EvritraIDManager", "LogoutCallbackHandler", "Failed for {0}", lastError);
            }
            Logger.Instance.Info("EvritraIDManager", "LogoutCallbackHandler", "End.");
        }

        public string GetLastError()
        {
            return Marshal.PtrToStringAnsi(EvritraIDManager.GetLsfLastError());
        }

        /// <summary>
        /// Passes a zero pointer as the options block and the manager's stored LoginCallback, so
        /// the result arrives in LoginCallbackHandler.
        /// </summary>
        public int LoginByGroup(IntPtr parentWindow, LOGIN_CALLBACK callback)
        {
            return EvritraIDManager.LoginByGroup(REALM, parentWindow, this.LoginCallback, IntPtr.Zero);
        }

        public int LoginByGroup(IntPtr parentWindow, LOGIN_CALLBACK callback, LoginOptions loginOptions)
        {
            // Copies the managed options into the SDK struct, turning each string into a BSTR; by
            // the rules of Marshal.StringToBSTR, a null string becomes a zero pointer.
            LoginOptions_SDK loginOptions_SDK;
            loginOptions_SDK.Portal = loginOptions.Portal;
            loginOptions_SDK.CustomPhotoFullPath = Marshal.StringToBSTR(loginOptions.CustomPhotoFullPath);
            loginOptions_SDK.LoginTxt = Marshal.StringToBSTR(loginOptions.LoginTxt);
            loginOptions_SDK.RealmImg = Marshal.StringToBSTR(loginOptions.RealmImg);
            loginOptions_SDK.MainColor = Marshal.StringToBSTR(loginOptions.MainColor);
            loginOptions_SDK.Hideqq = Marshal.StringToBSTR(loginOptions.Hideqq);
            loginOptions_SDK.Hidesina = Marshal.StringToBSTR(loginOptions.Hidesina);
            loginOptions_SDK.UserType = Marshal.StringToBSTR(loginOptions.UserType);
            loginOptions_SDK.UAgreementTxt = Marshal.StringToBSTR(loginOptions.UAgreementTxt);
            loginOptions_SDK.UAgreementUrl = Marshal.StringToBSTR(loginOptions.UAgreementUrl);
            loginOptions_SDK.countdown = loginOptions.countdown;
            loginOptions_SDK.countdown_default_action = loginOptions.countdown_default_action;
            loginOptions_SDK.lang = loginOptions.lang;
            loginOptions_SDK.version = loginOptions.version;
            loginOptions_SDK.preserve1 = loginOptions.preserve1;
            loginOptions_SDK.preserve2 = loginOptions.preserve2;
            loginOptions_SDK.preserve3 = loginOptions.preserve3;
            // The option strings are copied into BSTRs that are freed with the struct block once
            // the native call returns.
            IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LoginOptions_SDK)));
            Marshal.StructureToPtr(loginOptions_SDK, intPtr, true);
            // Freeing the HGlobal block does not free the BSTRs it points to, so the loop below
            // releases each one separately.
            int result = EvritraIDManager.LoginByGroup(REALM, parentWindow, this.LoginCallback, intPtr);
            Marshal.FreeHGlobal(intPtr);
            foreach (IntPtr bstr in new IntPtr[] { loginOptions_SDK.CustomPhotoFullPath, loginOptions_SDK.LoginTxt, loginOptions_SDK.RealmImg,
                loginOptions_SDK.MainColor, loginOptions_SDK.Hideqq, loginOptions_SDK.Hidesina, loginOptions_SDK.UserType,
                loginOptions_SDK.UAgreementTxt, loginOptions_SDK.UAgreementUrl })
            {
                Marshal.FreeBSTR(bstr);
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string when the call throws; a zero pointer from the library comes back
        /// as null from PtrToStringAnsi.
        /// </summary>
        public string GetSTByGroup()
        {
            try
            {
                return Marshal.PtrToStringAnsi(EvritraIDManager.getSTByGroup2(REALM, false, GroupName));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("EvritraIDManager", "GetSTByGroup", ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Uses the caller's listener, not the stored LogoutCallback, so LogoutCallbackHandler runs
        /// only if the caller passes that delegate.
        /// </summary>
        public int LogOutByGroup(LOGOUT_CALLBACK listener)
        {
            return EvritraIDManager.LogoutByGroup(REALM, listener);
        }

        private string GetUserNameByGroup()
        {
            return Marshal.PtrToStringAnsi(EvritraIDManager.GetLsfUserNameByGroup(REALM));
        }

        private string GetUserIdByGroup()
        {
            return Marshal.PtrToStringAnsi(EvritraIDManager.GetLsfUserIdByGroup(REALM));
        }

        /// <summary>
        /// Each call starts a new thread and returns at once. The try covers only creating and
        /// starting the thread, while the query and the callback run later on that thread.
        /// </summary>
        private void InitEvritraID(Action callback)
        {
            Logger.Instance.Info("EvritraIDManager", "InitEvritraID", "Begin");
            try
            {
                Thread thread = new Thread(delegate()
                {
                    int status = EvritraIDManager.GetLoginStatusByGroup(REALM);
                    if (status == EvritraIDManager.User_Offline)
                    {
                        LoginStatus = EvritraIDLoginStatus.OFFLINE;
                    }
                    else if (status == EvritraIDManager.User_Online)
                    {
                        LoginStatus = EvritraIDLoginStatus.ONLINE;
                        this.UserName = this.GetUserNameByGroup();
                        this.UserId = this.GetUserIdByGroup();
                        _st = this.GetSTByGroup();
                    }
                    // The image request is sent in both branches; when offline it uses whatever
                    // UserId and token were last held.
                    this.GetEvritraUserHeaderImage();
                    // The callback runs on the query thread after LoginStatus has been updated and
                    // the image request has completed.
                    if (callback != null)
                    {
                        callback();
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("EvritraIDManager", "InitEvritraID", "Failed for {0}", ex.Message);
            }
            Logger.Instance.Info("EvritraIDManager", "InitEvritraID", "End");
        }

        /// <summary>
        /// Unlike a successful logout, this leaves HeadImageUrl untouched and raises no events.
        /// </summary>
        public void ClearInformation()
        {
            LoginStatus = EvritraIDLoginStatus.OFFLINE;
            this.UserName = string.Empty;
            this.UserId = string.Empty;
            _st = string.Empty;
        }

        /// <summary>
        /// Content is a JSON object; its optional "showlidwindow" field decides whether a
        /// signed-out user is shown the sign-in window.
        /// </summary>
        internal void QueryEvritraIDInfo(string content)
        {
            Logger.Instance.Info("EvritraIDManager", "QueryEvritraIDInfo", "Start.");
            Action callback = delegate()
            {
                // Checked only after InitEvritraID's thread has refreshed the status, so the
                // decision uses the current sign-in state.
                if (LoginStatus != EvritraIDLoginStatus.ONLINE)
                {
                    JObject jObject = JObject.Parse(content);
                    // A missing key counts as "false"; a JSON true becomes "True", which
                    // bool.TryParse accepts without regard to case, while text such as "yes" fails
                    // to parse and leaves the flag false.
                    string value = (jObject["showlidwindow"]==null)?"false": jObject["showlidwindow"].ToString();
                    bool showLoginWindow = false;
                    bool.TryParse(value, out showLoginWindow);
                    if (showLoginWindow)
                    {
                        // Fields not set here keep their default values, so their strings reach
                        // the SDK as zero BSTR pointers.
                        LoginOptions loginOptions = default(LoginOptions);
                        loginOptions.Portal = 0;
                        loginOptions.LoginTxt = "您好，您需要登陆示例账号来激活语音功能。";
                        loginOptions.RealmImg = "1";
                        // The sign-in window is opened with no parent window handle.
                        IntPtr parentWindow = IntPtr.Zero;
                        // This runs on the query thread from InitEvritraID, so the sign-in window
                        // is opened from that thread and not from the UI thread.
                        LoginByGroup(parentWindow, LoginCallback, loginOptions);
                    }
                }
                else
                {
                    // When signed in, the id and token go straight to the service, and no window
                    // is shown.
                    ViewModelManager.Instance.SendEvritraIDInfoToService(UserId, ST);
                }
            };
            InitEvritraID(callback);
            Logger.Instance.Info("EvritraIDManager", "QueryEvritraIDInfo", "End.");
        }
    }
}
