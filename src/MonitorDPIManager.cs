/*
 * Converts lengths between device-independent units and physical pixels using the horizontal DPI
 * of a Graphics created for a null window handle. GetScaleValue multiplies by DpiX / 96 and
 * GetDPIValue divides by it.
 */
using System.Drawing;

namespace VoiceAssistantModel
{
    class MonitorDPIManager
    {
        public static double GetScaleValue(double originalValue)
        {
            double dpiValue;

            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                // 96 DPI is the 100% scale baseline, so 144 DPI gives 1.5. Only the horizontal
                // factor is used.
                dpiValue = g.DpiX / 96;
            }
            return originalValue * dpiValue;

        }

        /// <summary>
        /// Inverse of GetScaleValue: at 144 DPI, 150 pixels become 100 units.
        /// </summary>
        public static double GetDPIValue(double originalValue)
        {
            double dpiValue;

            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                dpiValue = g.DpiX / 96;
            }

            return originalValue / dpiValue;
        }
    }
}
