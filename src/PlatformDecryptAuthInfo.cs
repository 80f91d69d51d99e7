/*
 * A plain record with no behaviour; CacheManager keeps a list of these under its lock.
 */
namespace Torvoza.Eip.Dbo
{
    /// <summary>
    /// 平台店铺的解密授权（人工验证后的 VerifyAuthToken）
    /// </summary>
    public class PlatformDecryptAuthInfo
    {
        public int PlatformID { get; set; }
        public string shopID { get; set; }
        public string VerifyAuthToken { get; set; }
    }
}
