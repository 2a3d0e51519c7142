/*
 * Wraps Win32 and PowerShell calls for three jobs: switching the Bluetooth radio, reading string
 * values from the 64-bit registry view, and checking whether Lva is installed. ToggleBluetooth
 * runs a PowerShell script with file system redirection turned off only while the process starts.
 * Get64BitRegistryKey maps a root key name to its predefined handle, then opens, queries and
 * closes the subkey with redirection and reflection turned off around the reads. GetIsLvaInstalled
 * calls it up to four times, trying the native and WOW6432Node uninstall paths for each of two
 * product GUIDs, and reports true once a non-empty DisplayVersion is found.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VoiceAssistantModel
{
    public static class NativeHelper
    {
        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// While disabled, file system calls on this thread from a 32-bit process reach the real
        /// System32 instead of SysWOW64. The ref argument receives the state that
        /// Wow64RevertWow64FsRedirection needs to restore it.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("Kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "RegOpenKeyEx")]
        public static extern uint RegOpenKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            uint ulOptions,
            int samDesired,
            out IntPtr phkResult
            );

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "RegDisableReflectionKey")]
        public static extern Int64 RegDisableReflectionKey(
            IntPtr hKey
            );

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "RegEnableReflectionKey")]
        public static extern Int64 RegEnableReflectionKey(
            IntPtr hKey
            );

        [DllImport("Advapi32.dll", SetLastError = true, EntryPoint = "RegCloseKey")]
        static extern int RegCloseKey(IntPtr hKey);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "RegQueryValueEx")]
        static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        /// <summary>
        /// Predefined root key handle values from the Windows headers; they are passed as hKey to
        /// RegOpenKeyEx.
        /// </summary>
        private static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private static UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
        private static UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005u);

        /// <summary>
        /// Blocks until PowerShell closes its standard output. The return value reflects only
        /// whether the output contains "Allowed", which comes from the unpiped RequestAccessAsync
        /// result. The SetStateAsync outcome is sent to Out-Null and is not checked.
        /// </summary>
        public static bool ToggleBluetooth(bool bTurnOn)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            string response = "";

            // 1) Wait until the Bluetooth service is running.
            // 2) Turn the specified state for the Bluetooth radio, using the Async PowerShell & Async WindowsRuntime library.
            string bluetoothComboCmd =
              @"""While((Get-Service bthserv).Status -eq 'Stopped') { Start-Service bthserv -ErrorAction Stop; Start-Sleep -Milliseconds 5; } " +
              @"Add-Type -AssemblyName System.Runtime.WindowsRuntime;$asTaskGeneric = " +
              "([System.WindowsRuntimeSystemExtensions].GetMethods() | ? { $_.Name -eq " +
              @"'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq " +
              @"'IAsyncOperation`1' })[0];Function Await($WinRtTask, $ResultType) {$asTask = $asTaskGeneric.MakeGenericMethod($ResultType);$netTask = $asTask.Invoke($null, @($WinRtTask));$netTask.Wait(-1) | Out-Null;" +
              @"$netTask.Result;}[Windows.Devices.Radios.Radio,Windows.System.Devices,ContentType=WindowsRuntime];[Windows.Devices.Radios.RadioAccessStatus,Windows.System.Devices,ContentType=WindowsRuntime];" +
              @"Await ([Windows.Devices.Radios.Radio]::RequestAccessAsync()) ([Windows.Devices.Radios.RadioAccessStatus]);$radios = Await ([Windows.Devices.Radios.Radio]::GetRadiosAsync()) " +
              @"([System.Collections.Generic.IReadOnlyList[Windows.Devices.Radios.Radio]]);$radios.Count;$bluetooth = $radios | ? { $_.Kind -eq 'Bluetooth' };[Windows.Devices.Radios.RadioState,Windows.System.Devices,ContentType=WindowsRuntime] | Out-Null;Await" +
              @" ($bluetooth.SetStateAsync('" + (bTurnOn ? "On" : "Off") + @"')) ([Windows.Devices.Radios.RadioAccessStatus]) | Out-Null;""";

            Process p = new Process();
            IntPtr ptr = IntPtr.Zero;
            // Redirection is turned off just before Start so that a 32-bit process launches the
            // 64-bit powershell.exe from System32. It is reverted right after Start, because only
            // the launch needs it.
            Wow64DisableWow64FsRedirection(ref ptr);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.FileName = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
            // The script string begins and ends with a double quote, so PowerShell receives it as
            // a single -Command argument.
            p.StartInfo.Arguments = @"-Command " + bluetoothComboCmd;
            p.Start();
            Wow64RevertWow64FsRedirection(ptr);

            response = p.StandardOutput.ReadToEnd();
            p.Dispose();
            stopwatch.Stop();
            // Elapsed.Seconds and Elapsed.Milliseconds are components, not totals. A run of 3.25
            // seconds prints "3:250", and whole minutes are not shown.
            Console.WriteLine($"Bluetooth operation used {stopwatch.Elapsed.Seconds}:{stopwatch.Elapsed.Milliseconds}");
            return response.Contains("Allowed");
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other name, including null, falls through to
        /// HKEY_CLASSES_ROOT.
        /// </summary>
        private static UIntPtr TransferKeyName(string keyName)
        {
            switch(keyName)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;
                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;
                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;
                case "HKEY_USERS":
                    return HKEY_USERS;
                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;
                default:
                    return HKEY_CLASSES_ROOT;
            }
        }

        /// <summary>
        /// The return codes of the registry calls are not checked. The result is the query buffer
        /// after the calls, trimmed, so a failed lookup can come back empty rather than null. Null
        /// is returned only when an exception is caught.
        /// </summary>
        public static string Get64BitRegistryKey(string parentKeyName, string subKeyName, string keyName)
        {
            Logger.Instance.Info("NativeHelper", "Get64BitRegistryKey", "Begin");
            // Win32 access rights: KEY_QUERY_VALUE allows reading values, and KEY_WOW64_64KEY
            // selects the 64-bit registry view even from a 32-bit process.
            const int KEY_QUERY_VALUE = 0x0001;
            const int KEY_WOW64_64KEY = 0x0100;
            int flags = KEY_QUERY_VALUE | KEY_WOW64_64KEY;

            try
            {
                UIntPtr parentKey = TransferKeyName(parentKeyName);
                IntPtr phkResult = IntPtr.Zero;
                // The buffer is pre-filled with 1024 spaces; Trim at the end strips any padding
                // left after the value.
                StringBuilder outString = new StringBuilder("".PadLeft(1024));

                // lpcbData counts bytes, not characters, so with Unicode marshalling this allows
                // about 512 characters.
                uint outStringSize = 1024;
                uint type = 0;

                IntPtr ptr = new IntPtr();

                // The registry reads run whether or not redirection can be disabled, as on 32-bit
                // Windows; KEY_WOW64_64KEY alone picks the 64-bit view.
                Wow64DisableWow64FsRedirection(ref ptr);
                RegOpenKeyEx(parentKey, subKeyName, 0, flags, out phkResult);
                // Reflection is turned off for the key during the query and turned back on
                // afterwards, before the handle is closed.
                RegDisableReflectionKey(phkResult);
                RegQueryValueEx(phkResult, keyName, 0, out type, outString, ref outStringSize);
                RegEnableReflectionKey(phkResult);
                RegCloseKey(phkResult);
                Wow64RevertWow64FsRedirection(ptr);
                return outString.ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NativeHelper", "Get64BitRegistryKey", "Failed for {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// An empty or null version from one path moves the search on to the next. The native
        /// Uninstall path is tried before its WOW6432Node counterpart, and the first GUID before
        /// the second.
        /// </summary>
        public static bool GetIsLvaInstalled()
        {
            Logger.Instance.Info("NativeHelper", "GetIsLvaInstalled", "Begin");
            //for new lva
            string rootKeyName = "HKEY_LOCAL_MACHINE";
            string subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{48965890-800B-4F49-B999-73CB55D82936}";
            string lvaVersionKeyName = "DisplayVersion";

            string lvaVersion = NativeHelper.Get64BitRegistryKey(rootKeyName, subKeyName, lvaVersionKeyName);
            if (string.IsNullOrEmpty(lvaVersion))
            {
                // WOW6432Node holds the entries that 32-bit installers write on 64-bit Windows.
                subKeyName = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{48965890-800B-4F49-B999-73CB55D82936}";
                lvaVersion = NativeHelper.Get64BitRegistryKey(rootKeyName, subKeyName, lvaVersionKeyName);
            }

            Logger.Instance.Info("NativeHelper", "GetIsLvaInstalled", "End and old lvaversion is {0}", lvaVersion);

            //for whole new lva
            if (string.IsNullOrEmpty(lvaVersion))
            {
                subKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0B92714E-6787-4F99-8D76-ED32DB656D67}";
                lvaVersionKeyName = "DisplayVersion";

                lvaVersion = NativeHelper.Get64BitRegistryKey(rootKeyName, subKeyName, lvaVersionKeyName);
                if (string.IsNullOrEmpty(lvaVersion))
                {
                    subKeyName = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0B92714E-6787-4F99-8D76-ED32DB656D67}";
                    lvaVersion = NativeHelper.Get64BitRegistryKey(rootKeyName, subKeyName, lvaVersionKeyName);
                }


                Logger.Instance.Info("NativeHelper", "GetIsLvaInstalled", "End and new lvaversion is {0}", lvaVersion);
            }

            if (string.IsNullOrEmpty(lvaVersion))
            {
                return false;
            }
            return true;
        }
    }
}
