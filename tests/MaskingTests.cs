/*
 * Pins each platform's SafeLog masking to exact expected strings. It then checks that all fifteen
 * format providers give the same masks through string.Format, and that
 * PddSafeLog.GetMD5HashFromFile matches an MD5 computed here. The platforms differ in how much of
 * a phone, name or address they keep, so a change to one platform's rule should only break its own
 * fact.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Torvoza.Kingshop.Safe.Tests
{
    public class MaskingTests
    {
        [Fact]
        public void GeneralMasksByItsRules()
        {
            // Surrounding spaces are expected to be trimmed; of eleven digits the first three and
            // last four stay and four are masked.
            Assert.Equal("138****5678", GeneralSafeLog.HideValue("ReceiverMobile", " 13812345678 "));
            // The extension after the hyphen is expected to stay unmasked.
            Assert.Equal("138****5678-1234", GeneralSafeLog.HideValue("ReceiverPhone", "13812345678-1234"));
            Assert.Equal("1234567", GeneralSafeLog.HideMobile("1234567"));
            // General masks BuyerNo like a name, keeping the first and last of three characters;
            // the other platforms leave BuyerNo as it is.
            Assert.Equal("张*丰", GeneralSafeLog.HideValue("BuyerNo", "张三丰"));
            Assert.Equal("张*", GeneralSafeLog.HideValue("ReceiverName", "张三"));
            Assert.Equal("张", GeneralSafeLog.HideName("张"));
            Assert.Equal("张*丰[6WPJ]", GeneralSafeLog.HideName("张三丰[6WPJ]"));
            // Of this twelve-character address the first character and the last three are masked.
            Assert.Equal("*京市朝阳区建国路***", GeneralSafeLog.HideValue("ReceiverAddress", "北京市朝阳区建国路88号"));
            // BuyerMemo is expected unmasked even when it holds a phone number.
            Assert.Equal("13812345678", GeneralSafeLog.HideValue("BuyerMemo", "13812345678"));
            Assert.All(new[] { "ReceiverMobile", "ReceiverName", "ReceiverAddress" }, module => Assert.Null(GeneralSafeLog.HideValue(module, null)));
        }

        [Fact]
        public void GeneralAddressKeepsTheTrailingBlockWhole()
        {
            // The bracketed tail is expected to be left whole after the masked address, both
            // directly and through the address format provider.
            Assert.Equal("*京市朝阳区建国路***[6WPJ!2@jk]", GeneralSafeLog.HideAddress("北京市朝阳区建国路88号[6WPJ!2@jk]"));
            Assert.Equal("*京市朝阳区建国路***[6WPJ!2@jk]", string.Format(new GeneralDesensitizationDetailAddress(), "{0}", "北京市朝阳区建国路88号[6WPJ!2@jk]"));
        }

        [Fact]
        public void PddMasksByItsRules()
        {
            // PDD keeps three digits in front and one behind, masking seven of eleven.
            Assert.Equal("138*******8", PddSafeLog.HideValue("ReceiverMobile", "13812345678"));
            // Between the dollar signs the digits keep five in front and two behind, and the
            // #-delimited tail is left as it is.
            Assert.Equal("$13812****78$#1234#", PddSafeLog.HideValue("ReceiverPhone", "$13812345678$#1234#"));
            // Before a # tail, the nine digits keep one at each end.
            Assert.Equal("0*******8#123", PddSafeLog.HideMobile("012345678#123"));
            Assert.Equal("1234567", PddSafeLog.HideMobile("1234567"));
            // Here, with # as the third character, no tail is kept: seven of eight characters are
            // masked and only the last stays.
            Assert.Equal("*******8", PddSafeLog.HideMobile("12#45678"));
            // Unlike the other platforms, PDD turns a one-character name into a star.
            Assert.Equal("*", PddSafeLog.HideName("张"));
            Assert.Equal("张*", PddSafeLog.HideValue("ReceiverName", "张三"));
            Assert.Equal("张*丰[6WPJ]", PddSafeLog.HideName("张三丰[6WPJ]"));
            // Through HideValue the twelve-character address keeps six and masks six. HideAddress
            // on the next line, with a bracketed tail, keeps nine and masks three.
            Assert.Equal("北京市朝阳区******", PddSafeLog.HideValue("ReceiverAddress", "北京市朝阳区建国路88号"));
            Assert.Equal("北京市朝阳区建国路***[6WPJ]", PddSafeLog.HideAddress("北京市朝阳区建国路88号[6WPJ]"));
            Assert.Equal("*", PddSafeLog.HideAddress("京"));
            Assert.Equal("张三丰", PddSafeLog.HideValue("BuyerNo", "张三丰"));
            Assert.All(new[] { "ReceiverMobile", "ReceiverName", "ReceiverAddress" }, module => Assert.Null(PddSafeLog.HideValue(module, null)));
        }

        [Fact]
        public void VIPMarketPlaceMasksByItsRules()
        {
            Assert.Equal("138****5678", VIPMarketPlaceSafeLog.HideValue("ReceiverMobile", "13812345678"));
            Assert.Equal("1234567", VIPMarketPlaceSafeLog.HideMobile("1234567"));
            // VIP masks the first character of a name and keeps the rest.
            Assert.Equal("*三丰", VIPMarketPlaceSafeLog.HideValue("ReceiverName", "张三丰"));
            Assert.Equal("张", VIPMarketPlaceSafeLog.HideName("张"));
            // Twelve characters keep four and mask eight. The 32-character address below keeps
            // eight and masks 24, and a three-character one comes back unchanged.
            Assert.Equal("北京市朝********", VIPMarketPlaceSafeLog.HideValue("ReceiverAddress", "北京市朝阳区建国路88号"));
            Assert.Equal("广东省深圳市南山" + new string('*', 24), VIPMarketPlaceSafeLog.HideAddress("广东省深圳市南山区科技园南区高新南一道飞亚达大厦十八楼一八零八室"));
            Assert.Equal("北京市", VIPMarketPlaceSafeLog.HideAddress("北京市"));
            Assert.Equal("张三丰", VIPMarketPlaceSafeLog.HideValue("BuyerNo", "张三丰"));
            Assert.All(new[] { "ReceiverMobile", "ReceiverName", "ReceiverAddress" }, module => Assert.Null(VIPMarketPlaceSafeLog.HideValue(module, null)));
        }

        [Fact]
        public void KuaiShouMasksByItsRules()
        {
            Assert.Equal("138****5678", KuaiShouSafeLog.HideValue("ReceiverPhone", "13812345678"));
            Assert.Equal("1234567", KuaiShouSafeLog.HideMobile("1234567"));
            Assert.Equal("张**", KuaiShouSafeLog.HideValue("ReceiverName", "张三丰"));
            Assert.Equal("张", KuaiShouSafeLog.HideName("张"));
            Assert.Equal("*京市朝阳区建国路***", KuaiShouSafeLog.HideValue("ReceiverAddress", "北京市朝阳区建国路88号"));
            Assert.Equal("张三丰", KuaiShouSafeLog.HideValue("BuyerNo", "张三丰"));
            Assert.All(new[] { "ReceiverMobile", "ReceiverName", "ReceiverAddress" }, module => Assert.Null(KuaiShouSafeLog.HideValue(module, null)));
        }

        [Fact]
        public void XiaoDianMasksByItsRules()
        {
            // XiaoDian keeps two digits at each end and leaves the hyphenated extension as it is.
            Assert.Equal("13*******78-1234", XiaoDianSafeLog.HideValue("ReceiverPhone", "13812345678-1234"));
            Assert.Equal("13*******78", XiaoDianSafeLog.HideValue("ReceiverMobile", "13812345678"));
            // Five characters are expected to lose the middle one, while four come back unchanged.
            Assert.Equal("12*45", XiaoDianSafeLog.HideMobile("12345"));
            Assert.Equal("1234", XiaoDianSafeLog.HideMobile("1234"));
            Assert.Equal("张*丰[6WPJ!2@jk]", XiaoDianSafeLog.HideValue("ReceiverName", "张三丰[6WPJ!2@jk]"));
            Assert.Equal("张", XiaoDianSafeLog.HideName("张"));
            // Only the two digits are expected to be masked; the characters around them and the
            // bracketed tail stay.
            Assert.Equal("朝阳区**号[6WPJ!2]", XiaoDianSafeLog.HideValue("ReceiverAddress", "朝阳区88号[6WPJ!2]"));
            Assert.Equal("张三丰", XiaoDianSafeLog.HideValue("BuyerNo", "张三丰"));
            Assert.All(new[] { "ReceiverMobile", "ReceiverName", "ReceiverAddress" }, module => Assert.Null(XiaoDianSafeLog.HideValue(module, null)));
        }

        [Fact]
        public void FormatProvidersMaskThroughStringFormat()
        {
            var cases = new (IFormatProvider provider, string value, string masked)[]
            {
                (new GeneralDesensitizationName(), "张三丰", "张*丰"),
                (new GeneralDesensitizationPhone(), "13812345678", "138****5678"),
                (new GeneralDesensitizationDetailAddress(), "北京市朝阳区建国路88号", "*京市朝阳区建国路***"),
                (new PddDesensitizationName(), "张三丰", "张*丰"),
                (new PddDesensitizationPhone(), "13812345678", "138*******8"),
                (new PddDesensitizationDetailAddress(), "北京市朝阳区建国路88号", "北京市朝阳区******"),
                (new VIPMarketPlaceDesensitizationName(), "张三丰", "*三丰"),
                (new VIPMarketPlaceDesensitizationPhone(), "13812345678", "138****5678"),
                (new VIPMarketPlaceDesensitizationDetailAddress(), "北京市朝阳区建国路88号", "北京市朝********"),
                (new KuaiShouDesensitizationName(), "张三丰", "张**"),
                (new KuaiShouDesensitizationPhone(), "13812345678", "138****5678"),
                (new KuaiShouDesensitizationDetailAddress(), "北京市朝阳区建国路88号", "*京市朝阳区建国路***"),
                (new XiaoDianDesensitizationName(), "张三丰", "张*丰"),
                (new XiaoDianDesensitizationPhone(), "13812345678", "13*******78"),
                (new XiaoDianDesensitizationDetailAddress(), "朝阳区88号", "朝阳区**号"),
            };
            foreach (var c in cases)
            {
                // Each provider must give the same mask inside surrounding text, leave a lone
                // space as it is and render null as empty.
                Assert.Equal("收件人 " + c.masked, string.Format(c.provider, "收件人 {0}", c.value));
                Assert.Equal("[ ]", string.Format(c.provider, "[{0}]", " "));
                Assert.Equal("[]", string.Format(c.provider, "[{0}]", (object)null));
            }
        }

        [Fact]
        public void GetMD5HashFromFileGivesTheFilesMD5InUpperHex()
        {
            // The temporary file is deleted in finally, so a failed assertion leaves no file
            // behind.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "拼多多订单 RetailOrderID=1001");
                byte[] expected;
                using (MD5 md5 = MD5.Create())
                {
                    expected = md5.ComputeHash(File.ReadAllBytes(file));
                }
                // BitConverter gives uppercase hex pairs joined by hyphens; removing them yields
                // the 32-character form GetMD5HashFromFile is expected to return.
                Assert.Equal(BitConverter.ToString(expected).Replace("-", ""), PddSafeLog.GetMD5HashFromFile(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
