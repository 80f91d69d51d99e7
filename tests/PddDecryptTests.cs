/*
 * Checks PddSafeLog's table decryption against order data written by OrderData.Save. Each test
 * first saves its orders and shops, then builds a caller table whose receiver columns hold "old".
 * It runs the call and reads receivers back as name|mobile|address. The tests cover which orders
 * are decrypted, how a merged order picks a sub-order, batching, masking and logged failures.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Kingshop.Safe.Tests
{
    public class PddDecryptTests
    {
        private static readonly int Pdd = PddSafeLog._PlatformID;

        /// <summary>
        /// S1 owns R1 and R2 while S2 owns R3, so a single call must handle two session keys.
        /// </summary>
        private static OrderData TwoShops() => new OrderData(OrderData.Pdd).Shop("S1", "key1").Shop("S2", "key2")
            .Order("R1", "P1", Pdd, "S1", "张三丰", "13800000001", "上海市浦东新区1号")
            .Order("R2", "P2", Pdd, "S1", "李四", "13800000002", "上海市浦东新区2号")
            .Order("R3", "P3", Pdd, "S2", "王五", "13800000003", "杭州市西湖区3号");

        [Fact]
        public void DecryptDataTableReceiverInfoWritesTheReceiversOfTwoShopsAndDropsTheCipherColumns()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(true, Pdd, "R1", "R2", "R3");

            PddSafeLog.DecryptDataTableReceiverInfo(table);

            Assert.Equal("张三丰|13800000001|上海市浦东新区1号", OrderData.Receiver(table, "R1"));
            Assert.Equal("李四|13800000002|上海市浦东新区2号", OrderData.Receiver(table, "R2"));
            Assert.Equal("王五|13800000003|杭州市西湖区3号", OrderData.Receiver(table, "R3"));
            // The cipher columns are gone after the call, and the six that remain keep this order
            // with PlatformID last.
            Assert.Equal(new[] { "RetailOrderID", "ReceiverMobile", "ReceiverName", "ReceiverPhone", "ReceiverAddress", "PlatformID" }, table.Columns.Cast<DataColumn>().Select(a => a.ColumnName));
        }

        [Fact]
        public void NotProcessAddressLeavesTheCallersAddress()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(false, null, "R3");

            // The true flag keeps ReceiverAddress at "old" while name and mobile are still
            // decrypted.
            PddSafeLog.DecryptDataTableReceiverInfo(table, true);

            Assert.Equal("王五|13800000003|old", OrderData.Receiver(table, "R3"));
        }

        [Fact]
        public void OnlyPlatformOrdersAreDecryptedAndAMergedOrderTakesItsFirstSubOrderFound()
        {
            // R4 lists P40, P41 and P42, and P40 has no order row, so R41's receiver is the first
            // found. R5 is manual, R6 and R7 have EOrderIDs starting with O and h, R8 has platform
            // 35, and R9's shop has an empty session key. Each of these five comes back as the
            // stored "***". R10 shows that the same call still decrypts an ordinary order.
            new OrderData(OrderData.Pdd).Shop("S1", "key1").Shop("S3", "key3").Shop("S4", "")
                .Order("R4", "P40,P41,P42", Pdd, "S1", "合单", "13800000040", "合单地址")
                .Order("R41", "P41", Pdd, "S1", "赵六", "13800000041", "南京市41号")
                .Order("R42", "P42", Pdd, "S1", "孙七", "13800000042", "南京市42号")
                .Order("R5", "P5", Pdd, "S1", "周八", "13800000005", "地址5", isManual: true)
                .Order("R6", "O6", Pdd, "S1", "吴九", "13800000006", "地址6")
                .Order("R7", "h7", Pdd, "S1", "郑十", "13800000007", "地址7")
                .Order("R8", "P8", 35, "S3", "冯一", "13800000008", "地址8")
                .Order("R9", "P9", Pdd, "S4", "陈二", "13800000009", "地址9")
                .Order("R10", "P10", Pdd, "S1", "褚三", "13800000010", "地址10").Save();
            DataTable table = OrderData.CallerTable(false, null, "R4", "R5", "R6", "R7", "R8", "R9", "R10");

            PddSafeLog.DecryptDataTableReceiverInfo(table);

            Assert.Equal("赵六|13800000041|南京市41号", OrderData.Receiver(table, "R4"));
            foreach (string skipped in new[] { "R5", "R6", "R7", "R8", "R9" })
            {
                Assert.Equal("***|***|***", OrderData.Receiver(table, skipped));
            }
            Assert.Equal("褚三|13800000010|地址10", OrderData.Receiver(table, "R10"));
        }

        [Fact]
        public void MoreThanTwentyOrdersOfOneShopAreDecryptedInBatches()
        {
            OrderData data = new OrderData(OrderData.Pdd).Shop("S1", "key1");
            // 45 orders of one shop fill two batches of twenty and leave a final batch of five.
            string[] ids = Enumerable.Range(1, 45).Select(a => "B" + a).ToArray();
            foreach (string id in ids)
            {
                data.Order(id, "P" + id, Pdd, "S1", "名" + id, "1380000" + id, "地址" + id);
            }
            data.Save();
            DataTable table = OrderData.CallerTable(false, null, ids);

            PddSafeLog.DecryptDataTableReceiverInfo(table);

            Assert.All(ids, id => Assert.Equal("名" + id + "|1380000" + id + "|地址" + id, OrderData.Receiver(table, id)));
        }

        [Fact]
        public void ATableOfAnotherPlatformIsLeftUntouched()
        {
            TwoShops().Save();
            // PlatformID 35 on the row keeps both calls from changing anything, so receivers stay
            // "old" and all 13 columns, cipher ones included, remain.
            DataTable table = OrderData.CallerTable(true, 35, "R1");

            PddSafeLog.DecryptDataTableReceiverInfo(table);
            PddSafeLog.DecryptMaskNoReturn(table);

            Assert.Equal("old|old|old", OrderData.Receiver(table, "R1"));
            Assert.Equal(13, table.Columns.Count);
        }

        [Fact]
        public void OrderDecryptReturnsTheCallersTableDecrypted()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(false, null, "R1");

            // The task's Result is the very table passed in, now decrypted in place.
            Assert.Same(table, PddSafeLog.OrderDecrypt(table).Result);
            Assert.Equal("张三丰|13800000001|上海市浦东新区1号", OrderData.Receiver(table, "R1"));
        }

        [Fact]
        public void DecryptMaskNoReturnWritesTheServicesMaskedReceiversAndKeepsTheCipherColumns()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(true, Pdd, "R1", "R3");

            PddSafeLog.DecryptMaskNoReturn(table);

            // Masking keeps the first and last character. The 11-digit mobile keeps its outer
            // digits around 9 stars, and the 9-character address keeps 上 and 号 around 7. R3's
            // two-character name becomes ** entirely.
            Assert.Equal("张*丰|1*********1|上*******号", OrderData.Receiver(table, "R1"));
            Assert.Equal("**|1*********3|杭******号", OrderData.Receiver(table, "R3"));
            Assert.Equal(13, table.Columns.Count);
        }

        [Fact]
        public void AValueTheServiceCannotDecryptIsLoggedAndTheOrdersOtherFieldsWritten()
        {
            new OrderData(OrderData.Pdd).Shop("S1", "key1")
                .Order("R1", "P1", Pdd, "S1", null, "13800000001", "上海市浦东新区1号", nameCipher: "~@@@~").Save();
            DataTable table = OrderData.CallerTable(false, null, "R1");

            string log = OrderData.LogOf(() => PddSafeLog.DecryptDataTableReceiverInfo(table));

            Assert.Contains("P1解密拼多多失败：", log);
            Assert.Equal("***|13800000001|上海市浦东新区1号", OrderData.Receiver(table, "R1"));
        }

        [Fact]
        public void AFailedServiceCallIsLoggedAndTheOrdersKeepTheirValues()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(false, null, "R1");

            // An empty KS2_PDDNewServiceUrl in a separate AppDomain makes the call fail. The table
            // returned across the domain boundary is a copy, hence the assignment.
            string log = OrderData.LogOf(() => table = OrderData.WithSetting("KS2_PDDNewServiceUrl", "", table, a => PddSafeLog.DecryptDataTableReceiverInfo(a)));

            Assert.Contains("解密拼多多报错：", log);
            Assert.Equal("***|***|***", OrderData.Receiver(table, "R1"));
        }
    }
}
