/*
 * Masks receiver phone numbers, names and addresses for one platform. HideValue routes by field
 * name, and the XiaoDian formatter classes call the Hide methods directly. Name and address
 * masking only cover the text before the last '[' that comes after the first character, leaving
 * that bracketed suffix unchanged. Address masking replaces digits one for one, so the length is
 * kept.
 */
using Torvoza.Common;
using Torvoza.Core;
using Torvoza.Eip.BusinessCommon;
using Torvoza.Fgs.Agent;
using Torvoza.Kingshop.Agent;
using System;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.Safe
{
    /// <summary>
    /// 小店订单解密帮助类
    /// </summary>
    public static class XiaoDianSafeLog
    {
        /// <summary>
        /// 小店平台的ID
        /// </summary>
        public static int _PlatformID = 36;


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
            // Null or unlisted field names return the value unchanged; BuyerNo is not handled
            // here.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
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
            // The threshold here is 5, lower than in the other helpers, so a 5-character value
            // such as 12345 is masked. Shorter trimmed values and null come back as they were.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 5)
                return mobile;

            char[] charMobile = mobile.ToCharArray();
            string regex = "(1[0-9]{10})-([0-9]{4})";//电话加密 111xxxx-2222
            // The pattern may match anywhere inside the text, not only at its start.
            Match match = Regex.Match(mobile, regex);
            if (match.Success)
            {
                // Masks positions 2 to 8 of the number, e.g. 13812345678-1234 becomes 13*******78-1234.
                for (int i = match.Index + 2; i < match.Index + 9; i++)
                {
                    charMobile[i] = '*';
                }
            }
            else
            {
                // Without an extension match, all but the first 2 and last 2 characters are
                // masked: 13812345678 becomes 13*******78, and 12345 becomes 12*45. The pattern
                // accepts only '-', so 13812345678#1234 lands here and becomes 13************34.
                for (int i = 2; i < mobile.Length - 2; i++)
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

            // A '[' at index 0 gives 0 and is ignored, so the whole name is masked.
            if (name.LastIndexOf('[') > 0)
            {
                length = name.Substring(0, name.LastIndexOf('[')).Length;
            }

            char[] charName = name.ToCharArray();
            // A 2-character prefix keeps its first character ("AB" becomes "A*"), and longer ones
            // keep the first and last ("ABCD" becomes "A**D"). Characters from length onward, the
            // suffix, are not touched, so "AB[x]" becomes "A*[x]".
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
            int length = address.Length;

            // Only a '[' after the first character limits masking. With none, length stays the
            // full trimmed length.
            if (address.LastIndexOf('[') > 0)
            {
                length = address.Substring(0, address.LastIndexOf('[')).Length;
            }

            char[] charAddress = address.ToCharArray();
            for (int i = 0; i < length; i++)
            {
                // Each character before the limit that int.TryParse accepts on its own, such as a
                // single digit, becomes '*', and every other character is kept. The length never
                // changes, so "Room 12[a1]" becomes "Room **[a1]".
                charAddress[i] = int.TryParse(charAddress[i].ToString(), out int t) ? '*' : charAddress[i];
            }
            return new string(charAddress);
        }
        #endregion

        #endregion
    }
}
