/*
 * Runs the same kinds of checks on VIPMarketPlaceSafeLog, with receivers stored through
 * OrderData.Vip, which prefixes "VIPE:" to the UTF-8 Base64 of the text. The tests cover two shops
 * in one call, keeping the caller's address, skipped orders, batches above a hundred, a failed
 * service call and telling the two cipher formats apart.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Kingshop.Safe.Tests
{
    public class VIPMarketPlaceDecryptTests
    {
        private static readonly int Vip = VIPMarketPlaceSafeLog._PlatformID;

        private static OrderData TwoShops() => new OrderData(OrderData.Vip).Shop("S1", "key1").Shop("S2", "key2")
            .Order("V1", "W1", Vip, "S1", "张三丰", "13900000001", "广州市天河区1号")
            .Order("V2", "W2", Vip, "S1", "李四", "13900000002", "广州市天河区2号")
            .Order("V3", "W3", Vip, "S2", "王五", "13900000003", "深圳市南山区3号");

        [Fact]
        public void DecryptReceiverInfoNoReturnWritesTheReceiversOfTwoShops()
        {
            TwoShops().Save();
            // Every row carries the VIP PlatformID here, while the address test below passes no
            // PlatformID column at all.
            DataTable table = OrderData.CallerTable(false, Vip, "V1", "V2", "V3");

            VIPMarketPlaceSafeLog.DecryptReceiverInfoNoReturn(table);

            Assert.Equal("张三丰|13900000001|广州市天河区1号", OrderData.Receiver(table, "V1"));
            Assert.Equal("李四|13900000002|广州市天河区2号", OrderData.Receiver(table, "V2"));
            Assert.Equal("王五|13900000003|深圳市南山区3号", OrderData.Receiver(table, "V3"));
        }

        [Fact]
        public void DecryptDataTableReceiverInfoWithNotProcessAddressLeavesTheCallersAddress()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(false, null, "V3");

            // The true flag keeps ReceiverAddress at "old" while name and mobile are decrypted.
            VIPMarketPlaceSafeLog.DecryptDataTableReceiverInfo(table, true);

            Assert.Equal("王五|13900000003|old", OrderData.Receiver(table, "V3"));
        }

        [Fact]
        public void OnlyPlatformOrdersWithASessionKeyAreDecryptedAndAMergedOrderTakesItsFirstSubOrderFound()
        {
            // V4 lists W40, W41 and W42, and W40 has no row, so V41's receiver is the first found.
            // V5 is manual, V6's EOrderID starts with a lowercase o, V7 is a PddSafeLog platform
            // order, and V8's shop S4 has an empty session key. Each of these four comes back as
            // "***".
            new OrderData(OrderData.Vip).Shop("S1", "key1").Shop("S3", "key3").Shop("S4", "")
                .Order("V4", "W40,W41,W42", Vip, "S1", "合单", "13900000040", "合单地址")
                .Order("V41", "W41", Vip, "S1", "赵六", "13900000041", "南京市41号")
                .Order("V42", "W42", Vip, "S1", "孙七", "13900000042", "南京市42号")
                .Order("V5", "W5", Vip, "S1", "周八", "13900000005", "地址5", isManual: true)
                .Order("V6", "o6", Vip, "S1", "吴九", "13900000006", "地址6")
                .Order("V7", "W7", PddSafeLog._PlatformID, "S3", "郑十", "13900000007", "地址7")
                .Order("V8", "W8", Vip, "S4", "冯一", "13900000008", "地址8").Save();
            DataTable table = OrderData.CallerTable(false, null, "V4", "V5", "V6", "V7", "V8");

            VIPMarketPlaceSafeLog.DecryptReceiverInfoNoReturn(table);

            Assert.Equal("赵六|13900000041|南京市41号", OrderData.Receiver(table, "V4"));
            foreach (string skipped in new[] { "V5", "V6", "V7", "V8" })
            {
                Assert.Equal("***|***|***", OrderData.Receiver(table, skipped));
            }
        }

        [Fact]
        public void MoreThanAHundredOrdersOfOneShopAreDecryptedInBatches()
        {
            OrderData data = new OrderData(OrderData.Vip).Shop("S1", "key1");
            // 205 orders fill two batches of a hundred and leave a final batch of five.
            string[] ids = Enumerable.Range(1, 205).Select(a => "B" + a).ToArray();
            foreach (string id in ids)
            {
                data.Order(id, "W" + id, Vip, "S1", "名" + id, "1390000" + id, "地址" + id);
            }
            data.Save();
            DataTable table = OrderData.CallerTable(false, null, ids);

            VIPMarketPlaceSafeLog.DecryptDataTableReceiverInfo(table);

            Assert.All(ids, id => Assert.Equal("名" + id + "|1390000" + id + "|地址" + id, OrderData.Receiver(table, id)));
        }

        [Fact]
        public void AFailedServiceCallIsLoggedAndTheOrdersKeepTheirValues()
        {
            TwoShops().Save();
            DataTable table = OrderData.CallerTable(false, Vip, "V1");

            // An empty KS2_VIPMarketPlaceAppKey in a separate AppDomain makes the call fail. The
            // table returned from that domain is a copy, so it is assigned back, and V1 keeps
            // "***".
            string log = OrderData.LogOf(() => table = OrderData.WithSetting("KS2_VIPMarketPlaceAppKey", "", table, a => VIPMarketPlaceSafeLog.DecryptReceiverInfoNoReturn(a)));

            Assert.Contains("解密唯品会MP报错：", log);
            Assert.Equal("***|***|***", OrderData.Receiver(table, "V1"));
        }

        [Fact]
        public void IsEncryptValueTellsEachServicesCipherFromPlainText()
        {
            // Each check accepts only its own format: "VIPE:" plus Base64 for
            // VIPMarketPlaceSafeLog and tilde-wrapped Base64 for PddSafeLog. Neither accepts plain
            // text or the other's cipher.
            Assert.True(VIPMarketPlaceSafeLog.isEncryptValue(OrderData.Vip("张三丰")));
            Assert.False(VIPMarketPlaceSafeLog.isEncryptValue("张三丰"));
            Assert.False(VIPMarketPlaceSafeLog.isEncryptValue(OrderData.Pdd("张三丰")));
            Assert.True(PddSafeLog.isEncryptValue(OrderData.Pdd("张三丰")));
            Assert.False(PddSafeLog.isEncryptValue("张三丰"));
            Assert.False(PddSafeLog.isEncryptValue(OrderData.Vip("张三丰")));
        }
    }
}
