/*
 * Keeps process-wide state: a shared list of platform decryption authorisations with its lock
 * object, and a reader for appSettings values.
 */
using System.Collections.Generic;
using System.Configuration;
using Torvoza.Eip.Dbo;

namespace Torvoza.Core
{
    /// <summary>
    /// 程序缓存：配置项和各平台解密授权
    /// </summary>
    public static class CacheManager
    {
        /// <summary>
        /// 平台解密授权缓存，访问时锁 LockPlatformAuth
        /// </summary>
        public static List<PlatformDecryptAuthInfo> LsPlatformAuth = new List<PlatformDecryptAuthInfo>();
        public static readonly object LockPlatformAuth = new object();

        /// <summary>
        /// 读取程序配置文件 appSettings 中的配置项，没有时返回空字符串
        /// </summary>
        public static string GetOption(string key)
        {
            // A missing key gives an empty string instead of null.
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }
    }
}
