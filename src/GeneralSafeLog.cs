/*
 * Masks receiver phone numbers, names and addresses so they can be shown or logged. HideValue
 * picks the masker from a field name, and the formatter classes call the Hide methods directly.
 * Name and address masking stop at the last '[' that comes after the first character, so a
 * trailing bracketed suffix is left as it is. Mobile masking can instead target an 11-digit number
 * followed by an extension anywhere in the text.
 */
using Torvoza.Common;
using Torvoza.Core;
using Torvoza.Eip.BusinessCommon;
using Torvoza.Fgs.Agent;
using Torvoza.Kingshop.Agent;
using Torvoza.Kingshop.Api.VIPMarketPlaceSafe;
using System;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.Safe
{
    /// <summary>
    /// 通用解密帮助类（用于处理所有平台）
    /// </summary>
    public static class GeneralSafeLog
    {
        #region 解密助手

        #region 通用敏数据解密助手
        /// <summary>
        /// 敏感数据脱敏
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string HideValue(string moduleName, string value)
        {
            // A null or unlisted field name falls to default and the value comes back unchanged.
            // BuyerNo is masked by the same rule as ReceiverName.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
                case "BuyerNo":
                case "ReceiverName":
                    return HideName(value);
                case "ReceiverAddress":
                    return HideAddress(value);
                default:
                    return value;


            }
        }
        #endregion

        #region 数据脱敏操作
        /// <summary>
        /// 手机号和电话单个脱敏
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public static string HideMobile(string mobile)
        {
            mobile = mobile?.Trim();
            // Null stays null. Blank values, and values shorter than 8 characters after trimming,
            // come back unmasked, e.g. "1234567".
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
                return mobile;

            char[] charMobile = mobile.ToCharArray();
            // For an 11-digit number followed by '-' or '#' and 4 digits, anywhere in the text,
            // positions 3 to 6 of the number are masked: 13812345678-1234 becomes 138****5678-1234.
            string regex = "(1[0-9]{10})" + @"(-|#)([0-9]{4})";//电话加密 111xxxx-2222
            Match match = Regex.Match(mobile, regex);
            if (match.Success)
            {
                for (int i = match.Index + 3; i < match.Index + 7; i++)
                {
                    charMobile[i] = '*';
                }
            }
            else
            {
                // With no extension match, everything except the first 3 and last 4 characters is
                // masked: 13812345678 becomes 138****5678, and 12345678 becomes 123*5678.
                for (int i = 3; i < mobile.Length - 4; i++)
                {
                    charMobile[i] = '*';
                }
            }

            return new string(charMobile);
        }
        /// <summary>
        /// 姓名脱敏
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string HideName(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
                return name;

            //小店加密规则是以“[”开头,随机长度的乱码和长度无限制，如：[6WPJ!2@jklxy6_2mk%23LK)#jkk3jJ#456kl|Q%]
            //解密方式为去掉最后加密的混淆密码 然后脱敏
            int length = name.Length; //获取解密的混淆密码长度后面使用

            // A '[' at index 0 gives 0 and is ignored, so that name is masked over its full
            // length.
            if (name.LastIndexOf('[') > 0)
            {
                length = name.Substring(0, name.LastIndexOf('[')).Length;
            }
            char[] charName = name.ToCharArray();
            // A 2-character prefix keeps only its first character ("AB" becomes "A*"). Longer
            // prefixes keep the first and last characters ("ABCD" becomes "A**D"). Indexes from
            // length onward are untouched, so "AB[x]" becomes "A*[x]".
            for (var i = 1; length == 2 ? i < length : i < length - 1; i++)
            {
                charName[i] = '*';
            }
            return new string(charName);
        }
        /// <summary>
        /// 地址脱敏
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string HideAddress(string address)
        {
            // Null or whitespace-only input is returned before Trim, so it is not trimmed.
            if (string.IsNullOrWhiteSpace(address)) return address;

            address = address.Trim();
            string hidePwd = ""; //混淆密码部分
            int length = address.Length; //获取解密的混淆密码长度后面使用

            // A '[' at index 0 is not treated as a suffix marker, and the whole text is masked.
            if (address.LastIndexOf('[') > 0)
            {
                // The kept suffix runs from the last '[' to the end.
                hidePwd = address.Substring(address.LastIndexOf('['), length - address.LastIndexOf('['));
                length = address.Substring(0, address.LastIndexOf('[')).Length;
            }
            //去掉地址中门牌号
            address = Regex.Replace(address.Substring(0, length), @"((?:[\u4e00\u4e8c\u4e09\u56db\u4e94\u516d\u4e03\u516b\u4e5d\u5341])|(\d)|[a-zA-Z])+", "**");


            // The replacement above turns each run of digits, ASCII letters or the listed
            // characters into "**", so the length can change. The first and last indexes are
            // therefore taken from the replaced string: "朝阳路88号" becomes "朝阳路**号" and then
            // "*阳路***".
            char[] charAddress = address.ToCharArray();
            charAddress[0] = '*';
            charAddress[address.Length - 1] = '*';

            // The bracket suffix split off earlier is appended unmasked; it is empty when there
            // was no such '['.
            return new string(charAddress) + hidePwd;
        }


        #endregion

        #endregion
    }
}
