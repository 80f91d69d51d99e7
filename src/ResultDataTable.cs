/*
 * A plain wrapper carrying one DataTable as a call's result.
 */
using System.Data;

namespace Torvoza.Eip
{
    /// <summary>
    /// 返回数据表的结果
    /// </summary>
    public class ResultDataTable
    {
        public DataTable Result { get; set; }
    }
}
