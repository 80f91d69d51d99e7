/*
 * Masks receiver fields for one platform and decrypts that platform's encrypted receiver data held
 * in DataTables. DecryptReceiverInfo fetches the encrypted rows through
 * KS2_Safe.GetOrderEncryptInfo and groups them per customer. It sends up to 100 requests at a time
 * to OrderDecrypt.DecryptValue and writes the plain values back into those rows through
 * SetReceiverInfo. The two public wrapper pairs call it and then copy the receiver columns into
 * the caller's table by RetailOrderID. _PlatformID is shared mutable state: it is passed to the
 * lookup, compared in the per-customer check and used in both wrappers' early-exit filter, so
 * changing it changes all of them.
 */
using Torvoza.Common;
using Torvoza.Core;
using Torvoza.Eip;
using Torvoza.Eip.BusinessCommon;
using Torvoza.Fgs.Agent;
using Torvoza.General.Agent;
using Torvoza.Kingshop.Agent;
using Torvoza.Kingshop.Api.VIPMarketPlaceSafe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Kingshop.Safe
{
    /// <summary>
    /// 唯品会解密帮助类
    /// </summary>
    public static class VIPMarketPlaceSafeLog
    {
        /// <summary>
        /// 唯品会平台的ID
        /// </summary>
        public static int _PlatformID = 35;
        /// <summary>
        /// 需要加解密的字段名集合
        /// </summary>
        public static readonly List<string> _encryptColumns = new List<string>()
        {
             "ReceiverMobileEncrypt",
             "ReceiverNameEncrypt",
             "ReceiverNameStringIndex",
             "ReceiverMobileStringIndex",
             "ReceiverPhoneEncrypt",
             "ReceiverPhoneStringIndex",
             "ReceiverAddressEncrypt"
        };

        #region 解密助手

        #region 通用敏数据解密助手
        /// <summary>
        /// 敏感数据脱敏
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string HideValue(string moduleName, string value)
        {
            // Null or unlisted field names fall through to default and the value is returned
            // unchanged; BuyerNo gets no masking here.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
                case "ReceiverName":
                    return HideName(value);
                case "ReceiverAddress":
                    return HideAddress(value);
                default:
                    return value;


            }
        }
        #endregion

        #region 数据脱敏操作
        /// <summary>
        /// 手机号和电话单个脱敏
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public static string HideMobile(string mobile)
        {
            mobile = mobile?.Trim();
            // Null stays null. Trimmed values shorter than 8 characters come back unmasked, which
            // also keeps the loop below in range, since the lowest index written, length-8, is
            // then at least 0.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
                return mobile;

            char[] charMobile = mobile.ToCharArray();
            for (int i = 0; i < 4; i++)
            {
                // Masks the four characters just before the last four, counting back from index
                // length-5. For example, 13812345678 becomes 138****5678, and 12345678 becomes
                // ****5678.
                charMobile[mobile.Length - 5 - i] = '*';
            }
            return new string(charMobile);
        }
        /// <summary>
        /// 姓名脱敏
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string HideName(string name)
        {
            name = name?.Trim();
            // Trimmed names shorter than 2 characters come back unmasked.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
                return name;

            char[] charName = name.ToCharArray();
            // Only the first character is hidden: "ABC" becomes "*BC".
            charName[0] = '*';
            return new string(charName);
        }
        /// <summary>
        /// 地址脱敏
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string HideAddress(string address)
        {
            // Only null returns before Trim. A whitespace-only value trims to an empty string and
            // is then returned by the length check.
            if (address == null) return address;
            address = address.Trim();
            int nLength = address.Length;
            // Trimmed addresses of 1 to 3 characters are returned unmasked.
            if (address.Length < 4)
            {
                return address;
            }

            // Keeps the first third, using integer division, capped at 8 characters. A
            // 10-character address keeps 3 and masks 7, a 5-character one keeps 1, and a
            // 30-character one keeps 8 instead of 10 and masks 22.
            int nNumber = nLength / 3; //保留开头1/3字符
            if (nNumber > 8)
            {
                nNumber = 8;  //最多显示前8位
            }
            char[] charAddress = address.ToCharArray();
            for (int i = nNumber; i < nLength; i++)
            {
                charAddress[i] = '*';
            }
            return new string(charAddress);
        }

        #endregion

        #region 针对订单解密
        /// <summary>
        /// 针对订单解密
        /// </summary>
        /// <param name="retailOrderData">零售订单数据源</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            //获取订单加密数据
            DataTable dtOrderEncryptInfo = KS2_Safe.GetOrderEncryptInfo(_PlatformID, retailOrderData);
            // A null or empty lookup result skips all decryption and is returned as it is.
            if (dtOrderEncryptInfo != null && dtOrderEncryptInfo.Rows.Count > 0)
            {
                #region 读取配置及定义OrderDecrypt对象

                // The values read under these three option keys go straight into the OrderDecrypt
                // constructor. That one object is then reused for every customer group in this
                // call.
                string strVIPMarketPlaceAppKey = CacheManager.GetOption("KS2_VIPMarketPlaceAppKey");
                string strVIPMarketPlaceAppSecret = CacheManager.GetOption("KS2_VIPMarketPlaceAppSecret");
                string strServiceUrl = CacheManager.GetOption("KS2_VIPMarketPlaceServiceUrl");

                OrderDecrypt orderDecrypt = new OrderDecrypt(strVIPMarketPlaceAppKey, strVIPMarketPlaceAppSecret, strServiceUrl);

                #endregion

                #region 循环处理需要解密的订单
                IEnumerable<DataRow> EnumeratorDataTable = dtOrderEncryptInfo.AsEnumerable();
                // Rows are grouped by trimmed KSCustomer_ID, and each group is sent with the
                // session key read from its first row.
                IEnumerable<IGrouping<string, DataRow>> groupOrderBys = EnumeratorDataTable.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (IGrouping<string, DataRow> groupOrder in groupOrderBys)
                {
                    // A group is skipped when its customer ID is blank, when its first row has a
                    // blank SessionKey, or when that first row's PlatformID differs from
                    // _PlatformID. Only the first row's SessionKey and PlatformID are checked, so
                    // the rest of the group follows that row.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key)) continue;
                    string strSessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey)) continue;

                    int nPlatformId = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);
                    if (nPlatformId != _PlatformID) continue;

                    // Holds this group's pending requests; it is sent and cleared at 100 entries,
                    // and any remainder is sent after the row loop.
                    var lsDecrypts = new List<orderSensitiveInfo>();

                    foreach (DataRow r in groupOrder)
                    {
                        //循环构造解密对象
                        string strEOrderID = r["EOrderID"].ToString();

                        string strOldEOrderID = ConvertService.ConvertToString(r["OldEOrderID"]);
                        bool bIsManual = ConvertService.ConvertToBool(r["IsManual"]);
                        // A non-blank OldEOrderID replaces EOrderID, both for the skip test below
                        // and for the number recorded on the request.
                        if (!string.IsNullOrWhiteSpace(strOldEOrderID)) //源单号不为空，使用源单号
                        {
                            strEOrderID = strOldEOrderID;
                        }

                        // Rows with no order number, with a number starting with O or H in either
                        // case, or with IsManual set get no request and keep their current values.
                        if (string.IsNullOrWhiteSpace(strEOrderID) || strEOrderID.ToUpper().StartsWith("O") || strEOrderID.ToUpper().StartsWith("H") || bIsManual) //线下单和（非平台单）不走解密流程
                        {
                            continue;
                        }

                        string strRetailOrderID = r["RetailOrderID"].ToString();
                        orderSensitiveInfo orderSensitive = new orderSensitiveInfo();

                        //加密数据
                        string strReceiverNameEncrypt = r["ReceiverNameEncrypt"].ToString();
                        string strReceiverMobileEncrypt = r["ReceiverMobileEncrypt"].ToString();
                        string strReceiverPhoneEncrypt = r["ReceiverPhoneEncrypt"].ToString();
                        string strReceiverAddressEncrypt = r["ReceiverAddressEncrypt"].ToString();

                        // Set when at least one of the four receiver fields holds non-blank text
                        // that ApiEncryptClient.isEncryptData accepts. Only such fields are put on
                        // the request; the others keep the object's defaults.
                        bool bContinueDecrypt = false; //是否继续解密


                        if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt) && ApiEncryptClient.isEncryptData(strReceiverNameEncrypt))
                        {
                            bContinueDecrypt = true;
                            orderSensitive.receiver_name = strReceiverNameEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt) && ApiEncryptClient.isEncryptData(strReceiverMobileEncrypt))
                        {
                            bContinueDecrypt = true;
                            orderSensitive.receiver_mobile = strReceiverMobileEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt) && ApiEncryptClient.isEncryptData(strReceiverPhoneEncrypt))
                        {
                            bContinueDecrypt = true;
                            orderSensitive.receiver_telephone = strReceiverPhoneEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt) && ApiEncryptClient.isEncryptData(strReceiverAddressEncrypt))
                        {
                            bContinueDecrypt = true;
                            orderSensitive.receiver_address = strReceiverAddressEncrypt;
                        }

                        if (bContinueDecrypt)
                        {
                            // orders_no carries the RetailOrderID, and SetReceiverInfo matches
                            // each response item back to its row by that value.
                            orderSensitive.orders_no = strRetailOrderID;

                            //合单时取第一张能查到的子单的加密数据
                            if (strEOrderID.Contains(","))
                            {
                                // For a combined number such as "A,B", each non-blank part is
                                // tried in order. Its single quotes are doubled for the filter,
                                // and one KS2_RetailOrder row with that EOrderID is read. The
                                // first part that finds a row supplies the encrypted fields and
                                // ends the search. Its encrypted fields overwrite those taken from
                                // the combined row, while fields it lacks keep the earlier values.
                                string[] sEOrderIDs = strEOrderID.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string sOne in sEOrderIDs)
                                {
                                    if (!string.IsNullOrWhiteSpace(sOne))
                                    {
                                        strEOrderID = sOne;
                                        // The row's EOrderID is rewritten before the lookup, so
                                        // when no part finds a row, it ends up holding the last
                                        // part tried.
                                        r["EOrderID"] = sOne;
                                        DataTable dt = Generic.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + sOne.Replace("'", "''") + "'").Tables[0];
                                        if (dt != null && dt.Rows.Count > 0)
                                        {
                                            strReceiverNameEncrypt = dt.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            strReceiverMobileEncrypt = dt.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            strReceiverPhoneEncrypt = dt.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            strReceiverAddressEncrypt = dt.Rows[0]["ReceiverAddressEncrypt"].ToString();

                                            if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt) && ApiEncryptClient.isEncryptData(strReceiverNameEncrypt))
                                            {
                                                bContinueDecrypt = true;
                                                orderSensitive.receiver_name = strReceiverNameEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt) && ApiEncryptClient.isEncryptData(strReceiverMobileEncrypt))
                                            {
                                                bContinueDecrypt = true;
                                                orderSensitive.receiver_mobile = strReceiverMobileEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt) && ApiEncryptClient.isEncryptData(strReceiverPhoneEncrypt))
                                            {
                                                bContinueDecrypt = true;
                                                orderSensitive.receiver_telephone = strReceiverPhoneEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt) && ApiEncryptClient.isEncryptData(strReceiverAddressEncrypt))
                                            {
                                                bContinueDecrypt = true;
                                                orderSensitive.receiver_address = strReceiverAddressEncrypt;
                                            }

                                            break;
                                        }
                                    }
                                }

                            }

                            // eorderid is the chosen single order number, or the whole number when
                            // it had no comma; SetReceiverInfo uses it only in the failure log.
                            orderSensitive.eorderid = strEOrderID;
                            lsDecrypts.Add(orderSensitive);
                        }

                        //每批解密100张
                        if (lsDecrypts.Count > 99)
                        {
                            // Sends the 100 collected requests in one call. If the call throws,
                            // the error is logged and the response stays empty, so those rows keep
                            // their encrypted values. The list is cleared either way.
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            try
                            {
                                lsGetDecryptRsp = orderDecrypt.DecryptValue(strSessionKey, lsDecrypts);
                            }
                            catch (Exception e)
                            {
                                GenericCommon.WriteTextLog("解密唯品会MP报错：" + e.ToString());
                            }

                            // SetReceiverInfo walks the whole group, not just this batch, but only
                            // rows whose RetailOrderID appears in the response change.
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            lsDecrypts.Clear();
                        }
                    }

                    #region 每个客户只解密
                    // Sends the final partial batch for this customer, so 250 requests go out as
                    // calls of 100, 100 and 50.
                    if (lsDecrypts.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        try
                        {
                            lsGetDecryptRsp = orderDecrypt.DecryptValue(strSessionKey, lsDecrypts);
                        }
                        catch (Exception e)
                        {
                            GenericCommon.WriteTextLog("解密唯品会MP报错：" + e.ToString());
                        }

                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                    #endregion
                }

                #endregion
            }

            // Returns the lookup table itself, with receiver columns overwritten in place wherever
            // decryption returned a value. It is null when the lookup gave null.
            return dtOrderEncryptInfo;
        }

        /// <summary>
        /// 解密订单敏感数据
        /// </summary>
        /// <param name="retailOrderData">订单集合</param>
        ///<remarks>内部方法，无返回参数直接更新数据表</remarks>
        public static void DecryptReceiverInfoNoReturn(DataTable retailOrderData)
        {
            // Same as passing false, so the address is copied back as well.
            DecryptReceiverInfoNoReturn(retailOrderData, false);
        }
        /// <summary>
        /// 解密订单敏感数据
        /// </summary>
        /// <param name="retailOrderData">订单集合</param>
        /// <param name="notProcessAddress">是否处理收货人地址，默认false，处理</param>
        ///<remarks>内部方法，无返回参数直接更新数据表</remarks>
        public static void DecryptReceiverInfoNoReturn(DataTable retailOrderData, bool notProcessAddress)
        {
            // A table that has PlatformID but no row equal to _PlatformID returns at once, without
            // decrypting. A table without that column always goes on to decryption.
            if (retailOrderData.Columns.Contains("PlatformID"))//如果有id这一列就说明只有订单表传入
            {
                var platform = retailOrderData.Select("PlatformID='" + _PlatformID.ToString() + "'");
                if (platform.Length == 0)
                {
                    return;
                }
            }

            // Decrypts first, then copies the results back into the caller's table.
            DataTable dt = DecryptReceiverInfo(retailOrderData);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    string orderID = ConvertService.ConvertToString(r["RetailOrderID"]);
                    // Each input row with this RetailOrderID gets the values, so duplicate rows
                    // are all updated. Columns missing from the input are skipped, and so is the
                    // address when notProcessAddress is true. Values are copied whether or not
                    // decryption changed them.
                    DataRow[] rows = retailOrderData.Select("RetailOrderID='" + orderID + "'");
                    foreach (DataRow row in rows)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            row["ReceiverName"] = r["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            row["ReceiverMobile"] = r["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            row["ReceiverPhone"] = r["ReceiverPhone"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            row["ReceiverAddress"] = r["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 处理订单解密内容
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // Each group row's value in ColumnName is trimmed and compared with each response
            // item's trimmed orders_no, and the first matching item is used. Rows without a match
            // are left alone.
            foreach (DataRow orderRetail in groupOrder)
            {
                string strEOrderID = orderRetail[ColumnName].ToString();
                orderSensitiveInfo orderOne = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (orderOne != null)
                {
                    // Blank decrypted fields leave the row's existing value, so a partial response
                    // fills only the fields that came back.
                    if (!string.IsNullOrWhiteSpace(orderOne.receiver_address))
                    {
                        orderRetail["ReceiverAddress"] = orderOne.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(orderOne.receiver_name))
                    {
                        orderRetail["ReceiverName"] = orderOne.receiver_name;
                    }
                    if (!string.IsNullOrWhiteSpace(orderOne.receiver_telephone))
                    {
                        orderRetail["ReceiverPhone"] = orderOne.receiver_telephone;
                    }
                    if (!string.IsNullOrWhiteSpace(orderOne.receiver_mobile))
                    {
                        orderRetail["ReceiverMobile"] = orderOne.receiver_mobile;
                    }
                    // A non-blank KeyWordByText is written to the text log with the item's
                    // eorderid; any non-blank fields above have already been applied to the row.
                    if (!string.IsNullOrWhiteSpace(orderOne.KeyWordByText))
                    {
                        GenericCommon.WriteTextLog(orderOne.eorderid + "解密唯品会MP失败：" + orderOne.KeyWordByText);
                    }
                }

            }
        }

        /// <summary>
        /// 解密DataTable中的敏感数据
        /// </summary>
        /// <param name="retailOrderData">订单集合</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
        {
            // Same as passing false, so addresses are copied back too.
            DecryptDataTableReceiverInfo(retailOrderData, false);
        }
        /// <summary>
        /// 解密DataTable中的敏感数据
        /// </summary>
        /// <param name="retailOrderData">订单集合</param>
        /// <param name="notProcessAddress">是否处理收货人地址，默认false，处理</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress)
        {
            if (retailOrderData.Columns.Contains("PlatformID"))//如果有id这一列就说明只有订单表传入
            {
                var platform = retailOrderData.Select("PlatformID='" + _PlatformID.ToString() + "'");
                if (platform.Length == 0)
                {
                    return;
                }
            }

            // Runs the same steps as DecryptReceiverInfoNoReturn: the early exit on PlatformID,
            // decryption, and copying into every input row with a matching RetailOrderID, with the
            // address left out when notProcessAddress is true.
            DataTable dt = DecryptReceiverInfo(retailOrderData);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    string orderID = ConvertService.ConvertToString(r["RetailOrderID"]);
                    DataRow[] rows = retailOrderData.Select("RetailOrderID='" + orderID + "'");
                    foreach (DataRow row in rows)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            row["ReceiverName"] = r["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            row["ReceiverMobile"] = r["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            row["ReceiverPhone"] = r["ReceiverPhone"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            row["ReceiverAddress"] = r["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 返回一个空的存放解密后的数据表
        /// </summary>
        /// <returns></returns>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // Columns added without a type are string columns, and their names match the receiver
            // columns the copy-back code reads and writes.
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            return dt;
        }

        /// <summary>
        /// 判断是否是密文
        /// </summary>
        /// <param name="strValue"></param>
        /// <returns>true：是密文，false：不是密文</returns>
        public static bool isEncryptValue(string strValue)
        {
            // Uses the same ApiEncryptClient.isEncryptData test that DecryptReceiverInfo applies
            // to each encrypted field before adding it to a request.
            return ApiEncryptClient.isEncryptData(strValue);
        }

        #endregion

        #endregion
    }
}
