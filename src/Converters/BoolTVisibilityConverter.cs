/*
 * Turns a bool binding value into a WPF Visibility, with the converter parameter choosing the
 * direction: "positive" (the default when no parameter is given) shows the element for true and
 * collapses it for false, "negative" does the reverse. Conversion works only from source to
 * target.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VoiceAssistantModel.Converters
{
    /// <summary>
    /// 变量到Visibility转换器
    /// </summary>
    public class BoolTVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The parameter is matched case-insensitively, so "Negative" works too. The value is cast
        /// straight to bool, so a null or non-bool value throws InvalidCastException or
        /// NullReferenceException instead of falling back. Any parameter other than the two
        /// keywords returns Visible whatever the value is.
        /// </summary>
        public object Convert(object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            Logger.Instance.Info("BoolTVisibilityConverter", "Convert", "Begin");
            string strParameter = "positive";
            if (parameter != null)
            {
                strParameter = parameter.ToString();
            }
            if (strParameter.ToLower().Equals("positive"))
            {
                if ((bool)value)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            else if (strParameter.ToLower().Equals("negative"))
            {
                if ((bool)value)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            Logger.Instance.Info("BoolTVisibilityConverter", "Convert", "End");
            return Visibility.Visible;
        }

        public object ConvertBack(object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Bindings using this converter must be one-way, because any attempt to write back
            // throws.
            throw new NotSupportedException();
        }
    }
}
