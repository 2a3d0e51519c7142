using System;
using System.Runtime.InteropServices;

namespace VoiceAssistantModel
{
    /// <summary>
    /// Sign-in state of the user.
    /// </summary>
    public enum EvritraIDLoginStatus
    {
        OFFLINE,
        ONLINE
    }

    /// <summary>
    /// Called by LsfSdk.dll when a sign-in ends; errorCode 1 is success.
    /// </summary>
    public delegate void LOGIN_CALLBACK(string st, int errorCode);

    /// <summary>
    /// Called by LsfSdk.dll when a sign-out ends; errorCode 0 is success.
    /// </summary>
    public delegate void LOGOUT_CALLBACK(int errorCode);

    /// <summary>
    /// Options of the sign-in window, as the program fills them.
    /// </summary>
    public struct LoginOptions
    {
        public int Portal;
        public string CustomPhotoFullPath;
        public string LoginTxt;
        public string RealmImg;
        public string MainColor;
        public string Hideqq;
        public string Hidesina;
        public string UserType;
        public string UAgreementTxt;
        public string UAgreementUrl;
        public int countdown;
        public int countdown_default_action;
        public int lang;
        public int version;
        public int preserve1;
        public int preserve2;
        public int preserve3;
    }

    /// <summary>
    /// The same options in the layout LsfSdk.dll reads, each string as a BSTR.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LoginOptions_SDK
    {
        public int Portal;
        public IntPtr CustomPhotoFullPath;
        public IntPtr LoginTxt;
        public IntPtr RealmImg;
        public IntPtr MainColor;
        public IntPtr Hideqq;
        public IntPtr Hidesina;
        public IntPtr UserType;
        public IntPtr UAgreementTxt;
        public IntPtr UAgreementUrl;
        public int countdown;
        public int countdown_default_action;
        public int lang;
        public int version;
        public int preserve1;
        public int preserve2;
        public int preserve3;
    }
}
