namespace Torvoza.Core
{
    /// <summary>
    /// 程序全局对象
    /// </summary>
    public static class GlobalObject
    {
        /// <summary>
        /// 当前登录用户ID
        /// </summary>
        public static string UserID { get; set; }
    }
}
