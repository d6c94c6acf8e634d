using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public class ConvertService
    {
        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns>null 与 DBNull 返回空字符串</returns>
        public static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 转换为整数
        /// </summary>
        /// <returns>null、DBNull 与非数字返回 0</returns>
        public static int ConvertToInt(object value)
        {
            // The fraction is dropped, so "2.7" gives 2.
            return (int)ConvertToDecimal(value);
        }

        /// <summary>
        /// 转换为数值
        /// </summary>
        /// <returns>null、DBNull 与非数字返回 0</returns>
        public static decimal ConvertToDecimal(object value)
        {
            decimal result;
            return decimal.TryParse(ConvertToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// 转换为日期
        /// </summary>
        /// <returns>null、DBNull 与非日期返回 DateTime.MinValue</returns>
        public static DateTime ConvertToDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(ConvertToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }

        /// <summary>
        /// 转换为布尔值
        /// </summary>
        /// <returns>"1" 与 true 为真，null 与 DBNull 为假</returns>
        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value).Trim();
            return text == "1" || string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }
    }
}
