/*
 * Carries out a Bluetooth voice command: ParseMessage reads the "action" field of a JSON message,
 * turns Bluetooth on for "打开" or off for "关闭" through NativeHelper, sets ResponseString to the
 * reply text, and reports a status code with SerialNum and the action to ViewModelManager.
 */
using System;
using Newtonsoft.Json.Linq;

namespace VoiceAssistantModel.ViewModel
{
    /// <summary>
    /// 蓝牙操作的ViewModelBase
    /// </summary>
    public class BluetoothViewModel : ViewModelBase
    {

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public BluetoothViewModel()
        {
            // Marks this view model as the Bluetooth handler; the same ServiceType value is passed
            // again when the result is reported.
            this.ServiceType = ServiceType.Bluetooth;
        }
        #endregion


        /// <summary>
        /// Returns false, without reporting anything, when the message has no non-empty "action" or
        /// when parsing or reporting throws; an unrecognized action still returns true after
        /// reporting status 2.
        /// </summary>
        public override bool ParseMessage(string content)
        {
            Logger.Instance.Info("BluetoothViewModel", "ParseMessage", "Begin");
            try
            {
                JObject jObject = JObject.Parse(content);
                if (jObject == null)
                {
                    Logger.Instance.Error("BluetoothViewModel", "ParseMessage", "Parse Failed! jObject==null");
                    return false;
                }
                // The null-conditional call turns a missing "action" key into null, so the empty
                // check below covers both a missing and an empty value.
                string sAction = jObject["action"]?.ToString();
                if (string.IsNullOrEmpty(sAction))
                {
                    Logger.Instance.Error("BluetoothViewModel", "ParseMessage", "Parse Failed! sAction==null");
                    return false;
                }

                // Status sent to ViewModelManager: 0 when the toggle succeeded, 1 when it failed,
                // 2 when the action is not supported.
                int iIsBluetoothSuccessed = 2;
                if (sAction.Equals("打开"))
                {
                    Boolean isSetBluetoothSuccessed = this.ToggleBluetooth(true);
                    if (isSetBluetoothSuccessed)
                    {
                        // The reply is "已" followed by the action text, so "打开" gives "已打开".
                        this.ResponseString = "已" + sAction;
                        iIsBluetoothSuccessed = 0;
                    }
                    else
                    {
                        // On failure the action text comes first, so "关闭" gives "关闭失败".
                        ResponseString = sAction + "失败";
                        iIsBluetoothSuccessed = 1;
                    }
                }
                else if (sAction.Equals("关闭"))
                {
                    Boolean isSetBluetoothSuccessed = this.ToggleBluetooth(false);
                    if (isSetBluetoothSuccessed)
                    {
                        this.ResponseString = "已" + sAction;
                        iIsBluetoothSuccessed = 0;
                    }
                    else
                    {
                        ResponseString = sAction + "失败";
                        iIsBluetoothSuccessed = 1;
                    }
                }
                else
                {
                    ResponseString = "该功能暂时不可用";
                    iIsBluetoothSuccessed = 2;
                }

                // Both outcomes of a recognized action and the unsupported case all reach this
                // single report.
                ViewModelManager.Instance.ResponseOfOperation(ServiceType.Bluetooth, iIsBluetoothSuccessed, this.SerialNum, sAction, this.ResponseString);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("BluetoothViewModel", "ParseMessage", "Failed for {0}", ex.Message);
                return false;
            }

            Logger.Instance.Info("BluetoothViewModel", "ParseMessage", "End");
            return true;
        }

        #region private methods
        /// <summary>
        /// toggle bluetooth
        /// </summary>
        /// <param name="bTurnOn">set bluetooth on</param>
        /// <returns>toggle succeeded or not</returns>
        private bool ToggleBluetooth(bool bTurnOn)
        {
            return NativeHelper.ToggleBluetooth(bTurnOn);
        }

        #endregion
    }
}
