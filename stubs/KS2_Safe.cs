// Stand-in for the application server's KS2_Safe agent: order lookups answered from the order data file (StubData).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Kingshop.Agent
{
    public static class KS2_Safe
    {
        /// <summary>
        /// The KS2_RetailOrder rows of the RetailOrderIDs in the caller's table, each with its shop's
        /// SessionKey from KS2_Customer. Rows of every platform are returned: the caller checks PlatformID.
        /// </summary>
        public static DataTable GetOrderEncryptInfo(int platformId, DataTable retailOrderData)
        {
            DataSet data = StubData.Load();
            DataTable orders = data.Tables["KS2_RetailOrder"];
            Dictionary<string, string> sessionKeys = data.Tables["KS2_Customer"].AsEnumerable()
                .ToDictionary(a => Convert.ToString(a["KSCustomer_ID"]).Trim(), a => Convert.ToString(a["SessionKey"]));
            HashSet<string> retailOrderIds = new HashSet<string>(retailOrderData.AsEnumerable().Select(a => Convert.ToString(a["RetailOrderID"]).Trim()));

            DataTable result = orders.Clone();
            result.Columns.Add("SessionKey", typeof(string));
            foreach (DataRow order in orders.Rows)
            {
                if (!retailOrderIds.Contains(Convert.ToString(order["RetailOrderID"]).Trim()))
                {
                    continue;
                }
                DataRow row = result.NewRow();
                row.ItemArray = order.ItemArray;
                sessionKeys.TryGetValue(Convert.ToString(order["KSCustomer_ID"]).Trim(), out string sessionKey);
                row["SessionKey"] = sessionKey;
                result.Rows.Add(row);
            }
            return result;
        }
    }
}
