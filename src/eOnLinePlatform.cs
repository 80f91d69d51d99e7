namespace Torvoza.Eip
{
    /// <summary>
    /// 线上平台（平台ID）
    /// </summary>
    public enum eOnLinePlatform
    {
        /// <summary>
        /// 拼多多
        /// </summary>
        eShopTypePinDuoDuo = 33
    }
}
