// Stand-in for the application server's generic table query agent, answered from the order data file (StubData).
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Torvoza.Kingshop.Agent;

namespace Torvoza.Fgs.Agent
{
    public static class Generic
    {
        /// <summary>
        /// Answers "SELECT fields FROM tableName WHERE 1=1 where": fields is "*" or a column list,
        /// optionally led by "TOP n"; where is applied as written, as a DataTable.Select filter.
        /// </summary>
        public static DataSet GetTableData(string tableName, string fields, string where)
        {
            DataTable source = StubData.Load().Tables[tableName];
            Match select = Regex.Match(fields, @"^\s*(?:TOP\s+(\d+)\s+)?(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DataRow[] rows = source.Select("1=1 " + where);
            if (select.Groups[1].Success)
            {
                rows = rows.Take(int.Parse(select.Groups[1].Value)).ToArray();
            }

            DataTable result = source.Clone();
            foreach (DataRow row in rows)
            {
                result.ImportRow(row);
            }
            if (select.Groups[2].Value != "*")
            {
                string[] columns = select.Groups[2].Value.Split(',').Select(a => a.Trim()).ToArray();
                result = new DataView(result).ToTable(tableName, false, columns);
            }
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(result);
            return dataSet;
        }
    }
}
