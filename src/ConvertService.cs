/*
 * Converts object values into string, int, long and bool without throwing. Each conversion goes
 * through ConvertToString first, so null and DBNull become empty text and then 0 or false.
 */
using System;

namespace Torvoza.Common
{
    /// <summary>
    /// 数据类型转换（null 和 DBNull 转为空值）
    /// </summary>
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return value.ToString();
        }

        public static int ConvertToInt(object value)
        {
            // A failed parse leaves result at 0, so empty text, letters or an out-of-range number
            // all give 0.
            int.TryParse(ConvertToString(value).Trim(), out int result);
            return result;
        }

        public static long ConvertToInt64(object value)
        {
            long.TryParse(ConvertToString(value).Trim(), out long result);
            return result;
        }

        /// <summary>
        /// true/false 文本或数字（非0为true）
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value).Trim();
            if (bool.TryParse(text, out bool result)) return result;
            // Text that is not true or false counts as true only as a nonzero whole number: "2"
            // gives true, while "0" or "yes" give false.
            return long.TryParse(text, out long number) && number != 0;
        }
    }
}
