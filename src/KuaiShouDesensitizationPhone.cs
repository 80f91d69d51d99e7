/*
 * Masks phone numbers in formatted output. When it is the provider to string.Format, GetFormat
 * returns this object, so each argument goes through Format to KuaiShouSafeLog.HideMobile.
 */
using System;

namespace Torvoza.Kingshop.Safe
{
    /// <summary>
    /// 快手手机号脱敏
    /// </summary>
    public class KuaiShouDesensitizationPhone : IFormatProvider, ICustomFormatter
    {

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg == null) return null;
            // Blank text comes back untrimmed and unmasked. The format specifier and provider
            // argument are not used.
            if (string.IsNullOrWhiteSpace(arg.ToString())) return arg.ToString();

            return KuaiShouSafeLog.HideMobile(arg.ToString());
        }
        /// <summary>
        /// 获取格式信息对象（如果你只是格式化你自己的类型，这段不需要太大改动，直接返回this即可，有必要功能扩展时，可以综合运用反射，识别特性来处理）
        /// </summary>
        /// <param name="formatType"></param>
        /// <returns></returns>
        public object GetFormat(Type formatType)
        {
            //这种格式写法明确 把自定义转换器放在了第一位
            if (formatType == typeof(ICustomFormatter))
            {
                return this;
            }
            else
            {
                // Returning null for other types keeps default formatting for them.
                return null;
            }
        }
    }
}
