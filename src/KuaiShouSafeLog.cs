/*
 * Masks receiver phone numbers, names and addresses for one platform. HideValue routes by field
 * name, and the KuaiShou formatter classes call the Hide methods directly. Unlike the general
 * helper, none of these methods treats a '[' suffix specially; the whole trimmed text is masked.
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
    /// 快手解密助手类（快手用的值加密，没有自己的混淆，暂时只有值序列化的时候进行脱敏）
    /// </summary>
    public static class KuaiShouSafeLog
    {
        /// <summary>
        /// 快手平台的ID
        /// </summary>
        public static int _PlatformID = 39;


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
            // Null or unlisted names, BuyerNo among them, fall to default and return the value
            // unchanged.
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
            // Trimmed values shorter than 8 characters are returned unmasked; null stays null.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
                return mobile;

            char[] charMobile = mobile.ToCharArray();
            // All but the first 3 and last 4 characters are masked: 13812345678 becomes
            // 138****5678, and 13812345678-1234 becomes 138*********1234.
            for (int i = 3; i < mobile.Length - 4; i++)
            {
                charMobile[i] = '*';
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
            // Names shorter than 2 characters after trimming are returned unmasked.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
                return name;


            char[] charName = name.ToCharArray();
            // Only the first character stays: "ABC" becomes "A**".
            for (var i = 1; i < name.Length; i++)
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
            // Blank or null input is returned here before Trim.
            if (string.IsNullOrWhiteSpace(address)) return address;

            address = address.Trim();

            //去掉地址中门牌号
            address = Regex.Replace(address, @"((?:[\u4e00\u4e8c\u4e09\u56db\u4e94\u516d\u4e03\u516b\u4e5d\u5341])|(\d)|[a-zA-Z])+", "**");


            // After the run replacement, the first and last characters of the new string are
            // masked: "朝阳路88号" becomes "朝阳路**号" and then "*阳路***". A single "a" becomes "**".
            char[] charAddress = address.ToCharArray();
            charAddress[0] = '*';
            charAddress[address.Length - 1] = '*';

            return new string(charAddress);
        }

        #endregion

        #endregion
    }
}
