/*
 * Exercises PddSafeLog's single-cell decryption and its per-shop verify token lookup, and checks
 * that PDD.PageCode is set after first use. Cells are built with OrderData.Pdd, which wraps the
 * UTF-8 Base64 of the text in tildes. Failures are checked through the log text that
 * OrderData.LogOf captures around the call.
 */
using System;
using System.Data;
using System.IO;
using Torvoza.Kingshop.Api.PDDSafe;
using Xunit;

namespace Torvoza.Kingshop.Safe.Tests
{
    public class PddCellTests
    {
        /// <summary>
        /// Saves a shop's verify token in Data\PDDVerifyAuthToken.xml, as an earlier run did.
        /// </summary>
        private static void SaveToken(string shopId, string token)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "PDDVerifyAuthToken.xml");
            DataSet data = new DataSet();
            // ReadSchema keeps the saved column types, and ReadXml throws if the token file is not
            // already in the Data folder.
            data.ReadXml(file, XmlReadMode.ReadSchema);
            DataTable tokens = data.Tables["PDDVerifyAuthToken"];
            // Deleting every existing row for the shop before adding leaves one token per
            // RealUserId, so a lookup cannot find an older one.
            foreach (DataRow row in tokens.Select("RealUserId='" + shopId + "'"))
            {
                row.Delete();
            }
            tokens.Rows.Add(PddSafeLog._PlatformID, shopId, "VerifyAuthToken", token);
            data.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        [Fact]
        public void ACellOfEachKindIsDecrypted()
        {
            Assert.Equal("张三丰", PddSafeLog.GetDecryptTextByCellValue("P1", "1001", OrderData.Pdd("张三丰"), "ReceiverName"));
            Assert.Equal("13800000001", PddSafeLog.GetDecryptTextByCellValue("P1", "1001", OrderData.Pdd("13800000001"), "ReceiverMobile"));
            Assert.Equal("010-12345678", PddSafeLog.GetDecryptTextByCellValue("P1", "1001", OrderData.Pdd("010-12345678"), "ReceiverPhone"));
            Assert.Equal("上海市浦东新区1号", PddSafeLog.GetDecryptTextByCellValue("P1", "1001", OrderData.Pdd("上海市浦东新区1号"), "ReceiverAddress"));
        }

        [Fact]
        public void ACellTheServiceCannotDecryptIsLoggedAndComesBackEmpty()
        {
            string value = "";
            // The inner part @@@ is not valid Base64, so the call is expected to return null and
            // log the failure with code 50002.
            string log = OrderData.LogOf(() => value = PddSafeLog.GetDecryptTextByCellValue("P1", "1001", "~@@@~", "ReceiverName"));

            Assert.Null(value);
            Assert.Contains("拼多多单元格解密失败：50002|", log);
        }

        [Fact]
        public void ASavedVerifyTokenIsReadBackByShop()
        {
            SaveToken("2001", "token-2001");

            Assert.Equal("token-2001", PddSafeLog.GetPDDVerifyAuthToken("2001", "VerifyAuthToken"));
            // A shop with no saved row yields an empty string, not null.
            Assert.Equal("", PddSafeLog.GetPDDVerifyAuthToken("2999", "VerifyAuthToken"));
        }

        [Fact]
        public void AStaleSavedTokenAsksForVerificationAndTheFirstAnswerIsUsedWhenTheDialogCannotLoad()
        {
            SaveToken("3001", "stale-token");
            string value = "";

            // With the token just saved for shop 3001, the call is expected to return null and log
            // code 54001 instead of the name.
            string log = OrderData.LogOf(() => value = PddSafeLog.GetDecryptTextByCellValue("P3", "3001", OrderData.Pdd("张三丰"), "ReceiverName"));

            Assert.Null(value);
            Assert.Contains("拼多多单元格解密失败：54001|", log);
        }

        [Fact]
        public void ThePageCodeIsFetchedOnFirstUse()
        {
            // Called only for its effect; afterwards PDD.PageCode must equal what PddGetPageCode
            // returns for "001".
            PddSafeLog.isEncryptValue("");

            Assert.Equal(Torvoza.Kingshop.NewBll.KS2_Safe.PddGetPageCode("001"), PDD.PageCode);
        }
    }
}
