/*
 * Runs the library end to end: a sample name, phone and address go through each platform's format
 * providers via string.Format. Then PDD and VIP market place receiver tables get order ids, are
 * handed to their decryption calls and printed, with one single-cell PDD decryption between the
 * two.
 */
using System;
using System.Data;

namespace Torvoza.Kingshop.Safe.Example
{
    /// <summary>
    /// The library as the order program uses it: masking through the format providers, then PDD and VIP
    /// market place decryption of the orders in stubs/OrderData.xml through the stand-ins.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Each tuple pairs a label with one platform's name, phone and address providers, so
            // adding a platform means adding one row here.
            var platforms = new (string platform, IFormatProvider name, IFormatProvider phone, IFormatProvider address)[]
            {
                ("General", new GeneralDesensitizationName(), new GeneralDesensitizationPhone(), new GeneralDesensitizationDetailAddress()),
                ("PDD", new PddDesensitizationName(), new PddDesensitizationPhone(), new PddDesensitizationDetailAddress()),
                ("VIPMarketPlace", new VIPMarketPlaceDesensitizationName(), new VIPMarketPlaceDesensitizationPhone(), new VIPMarketPlaceDesensitizationDetailAddress()),
                ("KuaiShou", new KuaiShouDesensitizationName(), new KuaiShouDesensitizationPhone(), new KuaiShouDesensitizationDetailAddress()),
                ("XiaoDian", new XiaoDianDesensitizationName(), new XiaoDianDesensitizationPhone(), new XiaoDianDesensitizationDetailAddress()),
            };
            foreach (var p in platforms)
            {
                // The bare "{0}" format leaves all masking to the provider, which string.Format
                // asks for a custom formatter to use on the argument.
                Console.WriteLine("{0} masked: {1} | {2} | {3}", p.platform, string.Format(p.name, "{0}", "张三丰"), string.Format(p.phone, "{0}", "13812345678"), string.Format(p.address, "{0}", "北京市朝阳区建国路88号"));
            }

            DataTable pddOrders = PddSafeLog.GetEmptyDataTableForReceiverInfo();
            // Rows.Add with one value fills only the first column. Print reads these rows'
            // RetailOrderID, so the table from GetEmptyDataTableForReceiverInfo must have that
            // column or Print throws.
            pddOrders.Rows.Add("10001");
            pddOrders.Rows.Add("10002");
            PddSafeLog.DecryptDataTableReceiverInfo(pddOrders);
            Print("PDD", pddOrders);

            Console.WriteLine("PDD cell: " + PddSafeLog.GetDecryptTextByCellValue("240101-000000001", "1001", "~5byg5LiJ5Liw~", "ReceiverName"));

            DataTable vipOrders = VIPMarketPlaceSafeLog.GetEmptyDataTableForReceiverInfo();
            vipOrders.Rows.Add("20001");
            vipOrders.Rows.Add("20002");
            VIPMarketPlaceSafeLog.DecryptReceiverInfoNoReturn(vipOrders);
            Print("VIPMarketPlace", vipOrders);
        }

        private static void Print(string platform, DataTable orders)
        {
            foreach (DataRow row in orders.Rows)
            {
                Console.WriteLine("{0} order {1}: {2} | {3} | {4} | {5}", platform, row["RetailOrderID"], row["ReceiverName"], row["ReceiverMobile"], row["ReceiverPhone"], row["ReceiverAddress"]);
            }
        }
    }
}
