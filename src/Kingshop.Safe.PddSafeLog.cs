/*
 * Reveals or masks the receiver name, mobile, phone and address of retail orders on the
 * eShopTypePinDuoDuo platform, and also masks such strings locally. The batch paths load encrypted
 * values through KS2_Safe.GetOrderEncryptInfo and group them by KSCustomer_ID. They send at most
 * 20 orders per call with the group's SessionKey, and SetReceiverInfo writes the answers onto the
 * loaded rows. The wrapper methods then copy those answers into the caller's table by
 * RetailOrderID. The single-value path reuses a per-shop verify token kept in
 * CacheManager.LsPlatformAuth and an XML file, and on error 54001 asks the user to authorize
 * before retrying once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Concurrent;
using Torvoza.Core;
using Torvoza.Common;
using System.Data;
using Torvoza.Kingshop.Agent;
using Torvoza.Eip;
using Torvoza.Kingshop.Web;
using Torvoza.Eip.Dbo;
using Torvoza.Kingshop.Api.PDDSafe;

namespace Torvoza.Kingshop.Safe
{
    public static class PddSafeLog
    {
        /// <summary>
        /// Encrypted-value and index columns that DecryptReceiverInfo removes from the caller's
        /// table once decryption is done, so only the plain Receiver* columns stay there.
        /// DecryptMask leaves them in place.
        /// </summary>
        public static readonly List<string> _encryptColumns = new List<string>() { "ReceiverMobileEncrypt", "ReceiverNameEncrypt", "ReceiverNameStringIndex", "ReceiverMobileStringIndex", "ReceiverPhoneEncrypt", "ReceiverPhoneStringIndex", "ReceiverAddressEncrypt" };
        private const string _encryptKey = "<ENCRYPT_KEY>";
        /// <summary>
        /// Platform filter shared by the batch paths: it is passed to GetOrderEncryptInfo, compared
        /// with each group's PlatformID and used in the wrappers' early-return check. It is a
        /// writable public static, so assigning it changes which rows all later calls accept.
        /// </summary>
        public static int _PlatformID = (int)eOnLinePlatform.eShopTypePinDuoDuo;

        /// <summary>
        /// Runs once, before the first use of the class, and fills Api.PDDSafe.PDD.PageCode only
        /// while it is still blank. Any failure is logged and swallowed, so the type still
        /// initializes and PageCode simply stays blank.
        /// </summary>
        static PddSafeLog()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Api.PDDSafe.PDD.PageCode))
                {
                    string userId = GlobalObject.UserID;
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        // A blank GlobalObject.UserID falls back to the fixed value "001" so the
                        // lookup still receives a user ID.
                        userId = "001";
                    }
                    // The page code comes from PddGetPageCode, reached by assembly and type name
                    // through InvokeMember instead of a direct reference; its result is converted
                    // to a string before being stored.
                    string pageCode = ConvertService.ConvertToString(Torvoza.General.Agent.General.InvokeMember("Torvoza.Kingshop.Bll.Safe", "Torvoza.Kingshop.NewBll.KS2_Safe", "PddGetPageCode", new object[] { userId }));
                    Api.PDDSafe.PDD.PageCode = pageCode;
                }
            }
            catch (Exception ex)
            {
                GenericCommon.WriteTextLog("拼多多获取pageCode失败：" + ex.ToString());
            }
        }

        /// <summary>
        /// 计算文件的MD5值 
        /// </summary>
        /// <param name="fileName">文件的绝对路径</param>
        /// <returns></returns>
        public static string GetMD5HashFromFile(string fileName)
        {
            // FileShare.ReadWrite lets the hash be taken while another process still has the file
            // open for writing. The stream is closed once ComputeHash has read it to the end.
            FileStream file = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                // Each of the 16 hash bytes becomes two uppercase hex digits, so the result is 32
                // characters long; a byte of 10 becomes "0A".
                sb.Append(retVal[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dispatches on the logical column name: mobile and phone share one mask, and any other
        /// name returns the value untouched, null included.
        /// </summary>
        public static string HideValue(string moduleName, string value)
        {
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

        public static string HideMobile(string mobile)
        {
            // Null stays null, and blank values or values shorter than 8 characters come back
            // trimmed but unmasked; the length guard keeps the seven-character mask of the
            // fallback branch inside the array.
            mobile = mobile?.Trim();
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }
            char[] arrMb = mobile.ToCharArray();
            // Matches an 11-digit number starting with 1 wrapped as $...$ and followed by #four
            // digits#, or $95 plus five digits wrapped in $ and followed by #eight digits#.
            // IsMatch is not anchored, so the form may appear anywhere in the string.
            string pattern = @"\$(1[0-9]{10})\$#([0-9]{4})#|\$(95[0-9]{5})\$#([0-9]{8})#";
            if (System.Text.RegularExpressions.Regex.IsMatch(mobile, pattern))
            {
                // Masking counts back from the last '$' and keeps the three characters just before
                // it. When that '$' is at index 13, nine characters (indices 10 down to 2) are
                // masked; otherwise four are. Example: "$9512345$#12345678#" has its last '$' at
                // index 8, so indices 5 down to 2 become stars, giving "$9****45$#12345678#".
                int endTerr = mobile.LastIndexOf('$');
                if (endTerr == 13)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        arrMb[endTerr - 3 - i] = '*';
                    }
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        arrMb[endTerr - 3 - i] = '*';
                    }
                }
            }
            else
            {
                // Without a pattern match, seven characters are masked, ending two places before
                // the last '#' when it is at index 8 or later, or else two places before the end.
                // Example: "13812345678" (length 11) masks indices 8 down to 2, giving "13*******78".
                int index = mobile.LastIndexOf('#');
                for (int i = 0; i < 7; i++)
                {
                    //星号处，如果#前放得下七个星号则取#，否则取整个长度
                    arrMb[(index > 7 ? index : mobile.Length) - 2 - i] = '*';
                }
            }

            return new string(arrMb);
        }
        /// <summary>
        /// Keeps the first character and, for names longer than two characters, the last one,
        /// masking everything between.
        /// </summary>
        public static string HideName(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            // A non-blank name of one character is replaced entirely by a single star.
            if (name.Length < 2)
                return "*";

            char[] arrName = name.ToCharArray();
            //将名字转换为char数组
            int iLength = arrName.Length;
            // A '[' after the first character marks a suffix that stays unmasked, because only the
            // text before the last '[' is counted. Example: "ABC[x]" is treated as length 3 and
            // becomes "A*C[x]".
            if (name.LastIndexOf('[') > 0)
            {
                iLength = name.Substring(0, name.LastIndexOf('[')).Length;
            }
            // A two-character name keeps only its first character ("AB" gives "A*"); longer names
            // keep the first and last ("ABCD" gives "A**D"). When the counted part is a single
            // character, as in "A[x]", the loop does not run and the name comes back unchanged.
            for (int i = 1; (iLength == 2 ? i < iLength : i < iLength - 1); i++)
            {
                //执行变换
                arrName[i] = '*';
            }
            return new string(arrName);
        }

        /// <summary>
        /// Masks the second half of an address while leaving any trailing bracketed part readable.
        /// </summary>
        public static string HideAddress(string address)
        {
            address = address?.Trim();
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }
            int iLen = address.Length;
            // A non-blank address of one character becomes a single star.
            if (iLen < 2)
                return "*";
            // Masking starts at the midpoint, rounded down, and runs up to the last '[' when it
            // lies past index 0, or else to the end. Example: "ABCDEF[1]" has length 9, midpoint 4
            // and '[' at 6, so indices 4 and 5 are masked, giving "ABCD**[1]"; "ABCDE" gives
            // "AB***". If the '[' lies at or before the midpoint, nothing is masked.
            int iSpot = iLen / 2;
            int endIndex = address.LastIndexOf('[');
            char[] arrAddress = address.ToCharArray();
            for (int i = iSpot; i < (endIndex > 0 ? endIndex : iLen); i++)
            {
                //后一半直接转换为"*"
                arrAddress[i] = '*';
            }
            return new string(arrAddress);
        }

        /// <summary>
        /// Decrypts through DecryptReceiverInfo, which also removes the _encryptColumns from
        /// retailOrderData. It then copies the four receiver fields back onto the caller's rows,
        /// but only into columns the caller's table has.
        /// </summary>
        public static ResultDataTable OrderDecrypt(DataTable retailOrderData)
        {
            ResultDataTable result = new ResultDataTable();
            try
            {
                DataTable dt = DecryptReceiverInfo(retailOrderData);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        string EOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                        // Rows are matched by RetailOrderID, so several caller rows for one order
                        // all receive the same values.
                        DataRow[] drData = retailOrderData.Select("RetailOrderID='" + EOrderID + "'");
                        foreach (DataRow orderRow in drData)
                        {
                            if (retailOrderData.Columns.Contains("ReceiverName"))
                            {
                                orderRow["ReceiverName"] = dr["ReceiverName"];
                            }
                            if (retailOrderData.Columns.Contains("ReceiverMobile"))
                            {
                                orderRow["ReceiverMobile"] = dr["ReceiverMobile"];
                            }
                            if (retailOrderData.Columns.Contains("ReceiverPhone"))
                            {
                                orderRow["ReceiverPhone"] = dr["ReceiverPhone"];
                            }
                            if (retailOrderData.Columns.Contains("ReceiverAddress"))
                            {
                                orderRow["ReceiverAddress"] = dr["ReceiverAddress"];
                            }
                        }
                    }
                }
                // The result holds the caller's own table, with the decrypted values written into
                // it in place.
                result.Result = retailOrderData; 
            }
            catch (Exception ex)
            {
                // Errors are logged and then passed on to the caller.
                GenericCommon.WriteTextLog(ex.ToString());
                throw ex;
            }
            return result;
        }

        #region 单元格解密

        /// <summary>
        /// 单元格解密
        /// </summary>
        /// <returns></returns>
        public static string GetDecryptTextByCellValue(string strParamEOrderID, string strParamRealUserId, string strParamEncryptText, string strParamValueType)
        {
            // Decrypts one encrypted value of one order. strParamRealUserId is used both as the
            // numeric mall_id and as the shop key for the cached and saved verify token.
            Api.PDDSafe.OrderDecrypt odDecrypt = new Api.PDDSafe.OrderDecrypt();

            PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest pddOrderDecryptRequest = new PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest();
            pddOrderDecryptRequest.decrypt_set = new PDDOuterSystemDeCryptRequest.PddIsvDecryptSetting() { sub_code = "0", sub_msg = "" };
            pddOrderDecryptRequest.order_sn = strParamEOrderID;
            pddOrderDecryptRequest.page_table_id = string.Empty;
            pddOrderDecryptRequest.request_id = string.Empty;
            pddOrderDecryptRequest.mall_id = ConvertService.ConvertToInt64(strParamRealUserId);
            pddOrderDecryptRequest.EncrypeValue = strParamEncryptText;
            pddOrderDecryptRequest.Decrypt_report_type = "0";

            string strFieldName = string.Empty;
            // Maps the caller's column name to the service's field name, with mobile and phone
            // both using "receiverPhone". An unlisted type leaves the field name empty, and the
            // result switch below then returns an empty string.
            switch (strParamValueType)
            {
                case "ReceiverName":
                    strFieldName = "receiverName";
                    break;
                case "ReceiverMobile":
                case "ReceiverPhone":
                    strFieldName = "receiverPhone";
                    break;
                case "ReceiverAddress":
                    strFieldName = "receiverAddress";
                    break;
            }

            PlatformDecryptAuthInfo pddAccessToken = null;
            string strVerifyAuthToken = string.Empty;
            // The token lookup and lazy load run under CacheManager.LockPlatformAuth, so
            // concurrent calls for one shop share a single cache entry. A hit in LsPlatformAuth is
            // used first. Otherwise the token saved in the XML file is read and cached only when
            // it is not blank, so a shop without a saved token is looked up in the file again on
            // the next call.
            lock (CacheManager.LockPlatformAuth)
            {
                if (CacheManager.LsPlatformAuth != null && CacheManager.LsPlatformAuth.Count > 0)
                {
                    // Entries are keyed by platform and shop ID; Find returns the first match.
                    pddAccessToken = CacheManager.LsPlatformAuth.Find(a => a.PlatformID == (int)eOnLinePlatform.eShopTypePinDuoDuo && a.shopID == strParamRealUserId);
                }

                if (pddAccessToken != null)
                {
                    strVerifyAuthToken = pddAccessToken.VerifyAuthToken;
                }
                else
                {
                    string VerifyAuthToken = GetPDDVerifyAuthToken(strParamRealUserId, "VerifyAuthToken");

                    if (!string.IsNullOrWhiteSpace(VerifyAuthToken))
                    {
                        PlatformDecryptAuthInfo decryptAuthInfo = new PlatformDecryptAuthInfo();
                        decryptAuthInfo.PlatformID = (int)eOnLinePlatform.eShopTypePinDuoDuo;
                        decryptAuthInfo.shopID = strParamRealUserId;
                        decryptAuthInfo.VerifyAuthToken = VerifyAuthToken;

                        if (CacheManager.LsPlatformAuth == null)
                        {
                            CacheManager.LsPlatformAuth = new List<PlatformDecryptAuthInfo>();
                        }
                        CacheManager.LsPlatformAuth.Add(decryptAuthInfo);

                        pddAccessToken = decryptAuthInfo;
                        strVerifyAuthToken = pddAccessToken.VerifyAuthToken;
                    }
                }
            }

            // The first attempt uses whatever token was found, which may be an empty string.
            PDDOuterSystemDeCryptResponse pddOrderDecryptResponse = odDecrypt.DecryptValueBySLB(pddOrderDecryptRequest, strFieldName, strVerifyAuthToken, CacheManager.GetOption("KS2_PDDNewServiceUrl"));

            // Error 54001 carries, in risk_info, a verify_auth_token that the user must confirm.
            // The dialog is shown while the lock is held, so other callers that need a token wait
            // until the user finishes.
            if (pddOrderDecryptResponse.error_code == "54001")
            {
                lock (CacheManager.LockPlatformAuth)
                {
                    // pddAccessToken is passed by ref: when it is still null,
                    // GetPddVerificationCode creates an entry for this shop and hands it back
                    // through it.
                    if (GetPddVerificationCode(strParamRealUserId, pddOrderDecryptResponse.risk_info.verify_auth_token, ref pddAccessToken))
                    {
                        // Only a non-blank token leads to caching, saving and a retry; a cancelled
                        // dialog or an empty code leaves the first response in place.
                        if (!string.IsNullOrWhiteSpace(pddAccessToken?.VerifyAuthToken))
                        {
                            // The shop's existing cache entry takes the new token, and when none
                            // is found the object filled by GetPddVerificationCode is added. Later
                            // calls then reuse the token without a new dialog.
                            if (CacheManager.LsPlatformAuth != null && CacheManager.LsPlatformAuth.Count > 0)
                            {
                                PlatformDecryptAuthInfo currAccessToken = CacheManager.LsPlatformAuth.Find(a => a.PlatformID == (int)eOnLinePlatform.eShopTypePinDuoDuo && a.shopID == strParamRealUserId);
                                if (currAccessToken != null)
                                {
                                    currAccessToken.VerifyAuthToken = pddAccessToken.VerifyAuthToken;
                                }
                                else
                                {
                                    CacheManager.LsPlatformAuth.Add(pddAccessToken);
                                }
                            }
                            else
                            {
                                CacheManager.LsPlatformAuth.Add(pddAccessToken);
                            }

                            // The token is also written to the XML file so that
                            // GetPDDVerifyAuthToken can find it after a restart; the same request
                            // is then sent once more with it.
                            SavePDDVerifyAuthToken(strParamRealUserId, "VerifyAuthToken", pddAccessToken.VerifyAuthToken);
                            pddOrderDecryptResponse = odDecrypt.DecryptValueBySLB(pddOrderDecryptRequest, strFieldName, pddAccessToken.VerifyAuthToken, CacheManager.GetOption("KS2_PDDNewServiceUrl"));
                        }
                    }
                }
            }
            // A remaining error is only logged, and the value is still read from order_info below.
            if (!string.IsNullOrWhiteSpace(pddOrderDecryptResponse.error_code))
            {
                GenericCommon.WriteTextLog("拼多多单元格解密失败：" + pddOrderDecryptResponse.error_code + "|" + pddOrderDecryptResponse.error_msg);
            }

            string strValue = string.Empty;
            // The answer field is chosen by the same type mapping used for the request.
            switch (strParamValueType)
            {
                case "ReceiverName":
                    strValue = pddOrderDecryptResponse.order_info.receiver_name;
                    break;
                case "ReceiverMobile":
                case "ReceiverPhone":
                    strValue = pddOrderDecryptResponse.order_info.receiver_phone;
                    break;
                case "ReceiverAddress":
                    strValue = pddOrderDecryptResponse.order_info.receiver_address;
                    break;
            }
            return strValue;
        }

        /// <summary>
        /// Upserts one value per platform, shop and Code in an XML file under the application
        /// base's Data folder. An existing file is read with its saved schema; otherwise a
        /// PDDVerifyAuthToken table with typed PlatformID, RealUserId, Code and Value columns is
        /// built.
        /// </summary>
        private static void SavePDDVerifyAuthToken(string strParamRealUserId, string Code, string value)
        {
            string fileUrl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"Data\PDDVerifyAuthToken.xml";
            DataSet ds = new DataSet();
            if (System.IO.File.Exists(fileUrl))
            {
                ds.ReadXml(fileUrl, XmlReadMode.ReadSchema);
            }
            else
            {
                DataTable dt = new DataTable("PDDVerifyAuthToken");
                dt.Columns.Add("PlatformID", typeof(int));
                dt.Columns.Add("RealUserId", typeof(string));
                dt.Columns.Add("Code", typeof(string));
                dt.Columns.Add("Value", typeof(string));
                ds.Tables.Add(dt);
            }
            // A new row is added when no row matches this platform, shop and code; otherwise only
            // the first match's Value is replaced.
            DataRow[] drs = ds.Tables["PDDVerifyAuthToken"].Select(string.Format("PlatformID={0} and RealUserId= '{1}' and Code ='{2}' ", (int)eOnLinePlatform.eShopTypePinDuoDuo, strParamRealUserId, Code));
            if (drs.Length == 0)
            {
                DataRow dr = ds.Tables["PDDVerifyAuthToken"].NewRow();
                ds.Tables["PDDVerifyAuthToken"].Rows.Add(dr);
                dr["PlatformID"] = (int)eOnLinePlatform.eShopTypePinDuoDuo;
                dr["RealUserId"] = strParamRealUserId;
                dr["Code"] = Code;
                dr["Value"] = value;
            }
            else
            {
                drs[0]["Value"] = value;
            }
            // Writing with the schema keeps the table name and column types for the next
            // ReadSchema read.
            ds.WriteXml(fileUrl, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Reads the value saved by SavePDDVerifyAuthToken for this shop and code. A missing file
        /// or row yields an empty string, which the caller treats as having no token.
        /// </summary>
        public static string GetPDDVerifyAuthToken(string strParamRealUserId, string Code)
        {
            string fileUrl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"\Data\PDDVerifyAuthToken.xml";
            DataSet ds = new DataSet();
            if (System.IO.File.Exists(fileUrl))
            {
                ds.ReadXml(fileUrl, XmlReadMode.ReadSchema);
                DataRow[] drs = ds.Tables["PDDVerifyAuthToken"].Select(string.Format("PlatformID={0} and RealUserId= '{1}' and Code ='{2}' ", (int)eOnLinePlatform.eShopTypePinDuoDuo, strParamRealUserId, Code));
                if (drs.Length > 0)
                {
                    return drs[0]["Value"].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Asks the user to confirm the pending verify token in the frmAuthorize dialog and returns
        /// whether the dialog ended with OK. On OK with a non-blank strAuthCode, the code is stored
        /// on currAuthInfo, and an entry for this shop is created when the caller passed null. OK
        /// with a blank code still returns true but changes nothing.
        /// </summary>
        private static bool GetPddVerificationCode(string strParamRealUserId, string waitVerificationCode, ref PlatformDecryptAuthInfo currAuthInfo)
        {
            // A fresh GUID in its 32-digit "n" form is placed in the redirect address as the
            // client_code value.
            string state = Guid.NewGuid().ToString("n");
            string strUrl = "https://fuwu.pinduoduo.com/service-market/are-you-robot?" +
                                            "mall_id=" + strParamRealUserId +
                                            "&client_id=" + "<PDD_CLIENT_ID>" +
                                            "&verifyAuthToken=" + waitVerificationCode +
                                            "&redirect_url=" + "http%3A%2F%2Fwww.vendor.example%3Fclient_code%3D" + state;
            using (frmAuthorize frmAuthorize = new frmAuthorize())
            {
                // If the page cannot be loaded, the dialog is never shown and false is returned.
                if (!frmAuthorize.RefreshHtml(strUrl))
                {
                    return false;
                }
                if (frmAuthorize.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(frmAuthorize.strAuthCode))
                    {
                        if (currAuthInfo == null)
                        {
                            currAuthInfo = new PlatformDecryptAuthInfo();
                            currAuthInfo.PlatformID = (int)eOnLinePlatform.eShopTypePinDuoDuo;
                            currAuthInfo.shopID = strParamRealUserId;
                        }
                        currAuthInfo.VerifyAuthToken = frmAuthorize.strAuthCode;
                    }
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region 线上解密接口

        /// <summary>
        /// Fully decrypts the rows that GetOrderEncryptInfo returns for retailOrderData. The
        /// results land in the Receiver* columns of that returned table, not in retailOrderData,
        /// which instead loses its _encryptColumns at the end; the wrapper methods copy the values
        /// across by RetailOrderID.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            DataTable orderData = KS2_Safe.GetOrderEncryptInfo(_PlatformID, retailOrderData);
            if (orderData != null && orderData.Rows.Count > 0)
            {
                Api.PDDSafe.OrderDecrypt takeOrderDecrypt = new Api.PDDSafe.OrderDecrypt();
                // Rows are grouped by trimmed KSCustomer_ID, and each group is decrypted with the
                // SessionKey of its first row.
                var takeGroup = orderData.AsEnumerable().GroupBy((a) => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in takeGroup)
                {
                    // A group is skipped whole when its customer ID is blank, its first row has no
                    // SessionKey or its first row belongs to another platform, so its rows get no
                    // decrypted values.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                        continue;
                    string strSessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey))
                    {
                        continue;
                    }
                    int iPlatform = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);
                    if (iPlatform!= _PlatformID)
                        continue;
                    List<orderSensitiveInfo> lsList = new List<orderSensitiveInfo>();
                    List<string> lsOrder = new List<string>();
                    foreach (DataRow dr in groupOrder)
                    {
                        string strEOrderID = dr["EOrderID"].ToString();
                        string strOldEOrderID = ConvertService.ConvertToString(dr["OldEOrderID"]);
                        bool isManual = ConvertService.ConvertToBool(dr["IsManual"]);
                        // OldEOrderID, when present, replaces EOrderID as the ID sent to the
                        // service.
                        if (!string.IsNullOrWhiteSpace(strOldEOrderID))
                        {
                            strEOrderID = strOldEOrderID;
                        }
                        // Blank IDs, IDs starting with "O" or "H" in either case, and manual
                        // orders are never sent.
                        if (string.IsNullOrWhiteSpace(strEOrderID) || strEOrderID.ToUpper().StartsWith("O") || strEOrderID.ToUpper().StartsWith("H") || isManual)
                        {
                            continue;
                        }
                        string strRetailOrderID = dr["RetailOrderID"].ToString();
                        orderSensitiveInfo list = new orderSensitiveInfo();
                        string strNameEncrypt = dr["ReceiverNameEncrypt"].ToString();
                        string strMobileEncrypt = dr["ReceiverMobileEncrypt"].ToString();
                        string strPhoneEncrypt = dr["ReceiverPhoneEncrypt"].ToString();
                        string strAddressEncrypt = dr["ReceiverAddressEncrypt"].ToString();
                        bool hasEncrypt = false;
                        // Only fields that isEncryptData recognizes are sent, and a row with none
                        // of them is left out.
                        if (!string.IsNullOrWhiteSpace(strNameEncrypt) && ApiEncryptClient.isEncryptData(strNameEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_name = strNameEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strMobileEncrypt) && ApiEncryptClient.isEncryptData(strMobileEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_mobile = strMobileEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strPhoneEncrypt) && ApiEncryptClient.isEncryptData(strPhoneEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_telephone = strPhoneEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strAddressEncrypt) && ApiEncryptClient.isEncryptData(strAddressEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_address = strAddressEncrypt;
                        }
                        if (hasEncrypt)
                        {
                            // orders_no carries RetailOrderID so SetReceiverInfo can match each
                            // answer back to its row.
                            list.orders_no = strRetailOrderID;
                            #region "多个0930"
                            // A comma-separated ID is narrowed to one part. Each non-blank part is
                            // tried in turn, and the first part with a stored KS2_RetailOrder row
                            // supplies fresh encrypted fields and ends the search; stored fields
                            // that fail the check keep the row's values. Example: with "A,B" where
                            // only B is stored, B is sent with B's fields. If no part is stored,
                            // the last non-blank part is sent with the row's own fields.
                            if (strEOrderID.Contains(","))
                            {
                                string[] strArrEOrder = strEOrderID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string strT in strArrEOrder)
                                {
                                    if (!string.IsNullOrWhiteSpace(strT))
                                    {
                                        // Each part is written into the row's EOrderID before its
                                        // lookup, so the row keeps the last part tried; single
                                        // quotes in the part are doubled for the quoted filter.
                                        strEOrderID = strT;
                                        dr["EOrderID"] = strT;
                                        //通过订单前置id查询信息
                                        DataTable dtRetailOrder = Torvoza.Fgs.Agent.Generic.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + strT.Replace("'", "''") + "'").Tables[0];
                                        if (dtRetailOrder != null && dtRetailOrder.Rows.Count > 0)
                                        {
                                            //再读取一次数据库
                                            strNameEncrypt = dtRetailOrder.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            strMobileEncrypt = dtRetailOrder.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            strPhoneEncrypt = dtRetailOrder.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            strAddressEncrypt = dtRetailOrder.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                            if (!string.IsNullOrWhiteSpace(strNameEncrypt) && ApiEncryptClient.isEncryptData(strNameEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_name = strNameEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strMobileEncrypt) && ApiEncryptClient.isEncryptData(strMobileEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_mobile = strMobileEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strPhoneEncrypt) && ApiEncryptClient.isEncryptData(strPhoneEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_telephone = strPhoneEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strAddressEncrypt) && ApiEncryptClient.isEncryptData(strAddressEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_address = strAddressEncrypt;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            #endregion
                            // The ID left after the comma handling is both the request's eorderid
                            // and the entry reported by WaybillTypeReport.
                            list.eorderid = strEOrderID;
                            lsList.Add(list);
                            lsOrder.Add(strEOrderID);
                        }
                        //大于这个数，执行解密
                        if (lsList.Count > 19)
                        {
                            // The batch is checked after every row, so it is sent as soon as it
                            // holds 20 orders and no request carries more than 20.
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            try
                            {
                                // The orders are reported before their values are decrypted. A
                                // failure in either call is logged and leaves the response list
                                // empty, so SetReceiverInfo writes nothing for this batch.
                                takeOrderDecrypt.WaybillTypeReport(lsOrder, 0, strSessionKey);
                                lsGetDecryptRsp = takeOrderDecrypt.DecryptValue(lsList, strSessionKey, Guid.NewGuid(), CacheManager.GetOption("KS2_PDDNewServiceUrl"));
                            }
                            catch (Exception e)
                            {
                                GenericCommon.WriteTextLog("解密拼多多报错：" + e.ToString());
                            }
                            
                            // Both lists are cleared after writing so the next rows of the group
                            // start a new batch.
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            lsList.Clear();
                            lsOrder.Clear();
                        }
                    }
                    //处理不够20及20以上单数据
                    if (lsList.Count > 0)
                    {
                        // Sends the group's remaining orders, fewer than 20, in the same way.
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        try
                        {
                            takeOrderDecrypt.WaybillTypeReport(lsOrder, 0, strSessionKey);
                            lsGetDecryptRsp = takeOrderDecrypt.DecryptValue(lsList, strSessionKey, Guid.NewGuid(), CacheManager.GetOption("KS2_PDDNewServiceUrl"));
                        }
                        catch (Exception e)
                        {
                            GenericCommon.WriteTextLog("解密拼多多报错：" + e.ToString());
                        }
                        
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
            }
            // The encrypted columns are removed from the caller's table even when nothing was
            // loaded or decrypted.
            foreach (var item in _encryptColumns)
            {
                if (retailOrderData.Columns.Contains(item))
                {
                    retailOrderData.Columns.Remove(item);
                }
            }
            return orderData;
        }

        /// <summary>
        /// Same as the two-argument form, with addresses included.
        /// </summary>
        public static void DecryptMaskNoReturn(DataTable retailOrderData)
        {
            DecryptMaskNoReturn(retailOrderData, false);
        }

        /// <summary>
        /// Fills the caller's table with the service's masked receiver values. If the table has a
        /// PlatformID column and no row matches _PlatformID, it returns before any lookup or
        /// service call; a table without that column is always processed. With notProcessAddress
        /// set, the caller's ReceiverAddress is left as it was.
        /// </summary>
        public static void DecryptMaskNoReturn(DataTable retailOrderData, bool notProcessAddress)
        {
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                // The filter compares PlatformID with the platform number written as text.
                DataRow[] rows = retailOrderData.Select("PlatformID='" + _PlatformID.ToString() + "'");
                if (rows.Length == 0)
                {
                    return;
                }
            }
            DataTable dt = DecryptMask(retailOrderData);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string EOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    DataRow[] drData = retailOrderData.Select("RetailOrderID='" + EOrderID + "'");
                    foreach (DataRow orderRow in drData)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            orderRow["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            orderRow["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            orderRow["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // The address is copied only when the column exists and the caller did not
                        // opt out.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            orderRow["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same grouping, filtering, comma-ID handling and 20-per-batch steps as
        /// DecryptReceiverInfo, but requests masked values from DecryptValueMask. It sends no
        /// WaybillTypeReport and keeps no order list, and it leaves the _encryptColumns of the
        /// caller's table in place.
        /// </summary>
        public static DataTable DecryptMask(DataTable retailOrderData)
        {
            DataTable orderData = KS2_Safe.GetOrderEncryptInfo(_PlatformID, retailOrderData);
            if (orderData != null && orderData.Rows.Count > 0)
            {
                Api.PDDSafe.OrderDecrypt takeOrderDecrypt = new Api.PDDSafe.OrderDecrypt();
                var takeGroup = orderData.AsEnumerable().GroupBy((a) => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var groupOrder in takeGroup)
                {
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                        continue;
                    string strSessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey))
                    {
                        continue;
                    }
                    int iPlatform = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);
                    if (iPlatform != _PlatformID)
                        continue;
                    List<orderSensitiveInfo> lsList = new List<orderSensitiveInfo>();
                    foreach (DataRow dr in groupOrder)
                    {
                        string strEOrderID = dr["EOrderID"].ToString();
                        string strOldEOrderID = ConvertService.ConvertToString(dr["OldEOrderID"]);
                        bool isManual = ConvertService.ConvertToBool(dr["IsManual"]);
                        if (!string.IsNullOrWhiteSpace(strOldEOrderID))
                        {
                            strEOrderID = strOldEOrderID;
                        }
                        if (string.IsNullOrWhiteSpace(strEOrderID) || strEOrderID.ToUpper().StartsWith("O") || strEOrderID.ToUpper().StartsWith("H") || isManual)
                        {
                            continue;
                        }
                        string strRetailOrderID = dr["RetailOrderID"].ToString();
                        orderSensitiveInfo list = new orderSensitiveInfo();
                        string strNameEncrypt = dr["ReceiverNameEncrypt"].ToString();
                        string strMobileEncrypt = dr["ReceiverMobileEncrypt"].ToString();
                        string strPhoneEncrypt = dr["ReceiverPhoneEncrypt"].ToString();
                        string strAddressEncrypt = dr["ReceiverAddressEncrypt"].ToString();
                        bool hasEncrypt = false;
                        if (!string.IsNullOrWhiteSpace(strNameEncrypt) && ApiEncryptClient.isEncryptData(strNameEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_name = strNameEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strMobileEncrypt) && ApiEncryptClient.isEncryptData(strMobileEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_mobile = strMobileEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(strPhoneEncrypt) && ApiEncryptClient.isEncryptData(strPhoneEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_telephone = strPhoneEncrypt;
			        }
                        if (!string.IsNullOrWhiteSpace(strAddressEncrypt) && ApiEncryptClient.isEncryptData(strAddressEncrypt))
                        {
                            hasEncrypt = true;
                            list.receiver_address = strAddressEncrypt;
                        }
                        if (hasEncrypt)
                        {
                            list.orders_no = strRetailOrderID;
                            #region "多个0930"
                            if (strEOrderID.Contains(","))
                            {
                                string[] strArrEOrder = strEOrderID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string strT in strArrEOrder)
                                {
                                    if (!string.IsNullOrWhiteSpace(strT))
                                    {
                                        strEOrderID = strT;
                                        dr["EOrderID"] = strT;
                                        //通过订单前置id查询信息
                                        DataTable dtRetailOrder = Torvoza.Fgs.Agent.Generic.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + strT.Replace("'", "''") + "'").Tables[0];
                                        if (dtRetailOrder != null && dtRetailOrder.Rows.Count > 0)
                                        {
                                            //再读取一次数据库
                                            strNameEncrypt = dtRetailOrder.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            strMobileEncrypt = dtRetailOrder.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            strPhoneEncrypt = dtRetailOrder.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            strAddressEncrypt = dtRetailOrder.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                            if (!string.IsNullOrWhiteSpace(strNameEncrypt) && ApiEncryptClient.isEncryptData(strNameEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_name = strNameEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strMobileEncrypt) && ApiEncryptClient.isEncryptData(strMobileEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_mobile = strMobileEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strPhoneEncrypt) && ApiEncryptClient.isEncryptData(strPhoneEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_telephone = strPhoneEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strAddressEncrypt) && ApiEncryptClient.isEncryptData(strAddressEncrypt))
                                            {
                                                hasEncrypt = true;
                                                list.receiver_address = strAddressEncrypt;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            #endregion
                            list.eorderid = strEOrderID;
                            lsList.Add(list);
                        }
                        //大于这个数，执行解密
                        if (lsList.Count > 19)
                        {
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            try
                            {
                                // A failure is logged and leaves the response list empty, so this
                                // batch's rows receive nothing.
                                lsGetDecryptRsp = takeOrderDecrypt.DecryptValueMask(lsList, strSessionKey, CacheManager.GetOption("KS2_PDDNewServiceUrl"));
                            }
                            catch (Exception e)
                            {
                                GenericCommon.WriteTextLog("解密拼多多报错：" + e.ToString());
                            }
                            
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            lsList.Clear();
                        }
                    }
                    //处理不够20及20以上单数据
                    if (lsList.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        try
                        {
                            lsGetDecryptRsp = takeOrderDecrypt.DecryptValueMask(lsList, strSessionKey, CacheManager.GetOption("KS2_PDDNewServiceUrl"));
                        }
                        catch (Exception e)
                        {
                            GenericCommon.WriteTextLog("解密拼多多报错：" + e.ToString());
                        }
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
            }
            return orderData;
        }

        /// <summary>
        /// Writes one batch's answers onto the loaded rows. Every row of the group is checked
        /// against the answers, and a row is written only when its ColumnName value equals an
        /// answer's orders_no after trimming; Find takes the first such answer.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (DataRow dr in groupOrder)
            {
                string strEOrderID = dr[ColumnName].ToString();
                orderSensitiveInfo decryptRsp = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());

                if (decryptRsp != null)
                {
                    // A blank field in the answer leaves the row's current value in place instead
                    // of clearing it.
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_address))
                    {
                        dr["ReceiverAddress"] = decryptRsp.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_name))
                    {
                        dr["ReceiverName"] = decryptRsp.receiver_name;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_telephone))
                    {
                        dr["ReceiverPhone"] = decryptRsp.receiver_telephone;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_mobile))
                    {
                        dr["ReceiverMobile"] = decryptRsp.receiver_mobile;
                    }
                    // A non-blank KeyWordByText marks that order's decryption as failed and is
                    // only logged.
                    if (!string.IsNullOrWhiteSpace(decryptRsp.KeyWordByText))
                    {
                        GenericCommon.WriteTextLog(decryptRsp.eorderid + "解密拼多多失败：" + decryptRsp.KeyWordByText);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the two-argument form, with addresses included.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
        {
            DecryptDataTableReceiverInfo(retailOrderData, false);
        }

        /// <summary>
        /// Works like DecryptMaskNoReturn but fully decrypts through DecryptReceiverInfo, which
        /// also removes the _encryptColumns from retailOrderData. The same PlatformID early return
        /// and address opt-out apply.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress)
        {
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] rows = retailOrderData.Select("PlatformID='" + _PlatformID.ToString() + "'");
                if (rows.Length == 0)
                {
                    return;
                }
            }
            DataTable dt = DecryptReceiverInfo(retailOrderData);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string EOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    DataRow[] drData = retailOrderData.Select("RetailOrderID='" + EOrderID + "'");
                    foreach (DataRow orderRow in drData)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            orderRow["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            orderRow["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            orderRow["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverAddress")&& !notProcessAddress) 
                        {
                            orderRow["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 获取一个空的DataTable用户用来调用解密方法
        /// </summary>
        /// <returns></returns>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // The column names match the ones the copy-back loops read and write; columns added by
            // name alone are typed as string.
            DataTable Table = new DataTable();
            Table.Columns.Add("RetailOrderID");
            Table.Columns.Add("ReceiverMobile");
            Table.Columns.Add("ReceiverName");
            Table.Columns.Add("ReceiverPhone");
            Table.Columns.Add("ReceiverAddress");
            return Table;
        }

        /// <summary>
        /// 判断是否是加密的数据
        /// </summary>
        /// <param name="strValue">待判断的值</param>
        /// <returns>true：加密的数据;false:原文数据</returns>
        public static bool isEncryptValue(string strValue)
        {
            // Delegates to ApiEncryptClient.isEncryptData, the same check the batch paths use to
            // decide which fields to send.
            return Api.PDDSafe.ApiEncryptClient.isEncryptData(strValue);
        }
    }
}
