// Stand-in for PDD's decryption service and its client (Torvoza.Kingshop.Api.PDDSafe). Nothing is sent anywhere:
// its cipher is "~" + Base64 of the UTF-8 text + "~", decrypted here; masked answers keep the first and last character
// of a text of three or more characters, and mask all of a shorter one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public static class PDD
    {
        public static string PageCode { get; set; }
    }

    public static class ApiEncryptClient
    {
        public static bool isEncryptData(string value)
        {
            return value != null && value.Length > 2 && value.StartsWith("~") && value.EndsWith("~");
        }

        /// <summary>
        /// The plain text of a stand-in cipher; null for a value that is not one or does not decode.
        /// </summary>
        internal static string Decrypt(string value)
        {
            return isEncryptData(value) ? StandInCipher.Decode(value.Substring(1, value.Length - 2)) : null;
        }
    }

    public class orderSensitiveInfo
    {
        public string orders_no { get; set; }
        public string eorderid { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_telephone { get; set; }
        public string receiver_address { get; set; }
        public string KeyWordByText { get; set; }
    }

    public class PDDOuterSystemDeCryptRequest
    {
        public class PddIsvDecryptSetting
        {
            public string sub_code { get; set; }
            public string sub_msg { get; set; }
        }

        public class PddOrderDecryptRequest
        {
            public PddIsvDecryptSetting decrypt_set { get; set; }
            public string order_sn { get; set; }
            public string page_table_id { get; set; }
            public string request_id { get; set; }
            public long mall_id { get; set; }
            public string EncrypeValue { get; set; }
            public string Decrypt_report_type { get; set; }
        }
    }

    public class PDDOuterSystemDeCryptResponse
    {
        public class RiskInfo
        {
            public string verify_auth_token { get; set; }
        }

        public class OrderInfo
        {
            public string receiver_name { get; set; }
            public string receiver_phone { get; set; }
            public string receiver_address { get; set; }
        }

        public string error_code { get; set; }
        public string error_msg { get; set; }
        public RiskInfo risk_info { get; set; }
        public OrderInfo order_info { get; set; }
    }

    public class OrderDecrypt
    {
        private static readonly HashSet<string> _issuedVerifyAuthTokens = new HashSet<string>();

        public void WaybillTypeReport(List<string> orders, int reportType, string sessionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                throw new ArgumentException("No session key for the waybill report.", nameof(sessionKey));
            }
        }

        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orders, string sessionKey, Guid requestId, string serviceUrl)
        {
            return Decrypt(orders, sessionKey, serviceUrl, a => a);
        }

        public List<orderSensitiveInfo> DecryptValueMask(List<orderSensitiveInfo> orders, string sessionKey, string serviceUrl)
        {
            return Decrypt(orders, sessionKey, serviceUrl, Mask);
        }

        /// <summary>
        /// Decrypts one cell. A verify token that this service did not issue asks for human verification
        /// (54001) and issues a new token in risk_info; with no token, or one it issued, the cell is decrypted.
        /// </summary>
        public PDDOuterSystemDeCryptResponse DecryptValueBySLB(PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest request, string fieldName, string verifyAuthToken, string serviceUrl)
        {
            CheckServiceUrl(serviceUrl);
            PDDOuterSystemDeCryptResponse response = new PDDOuterSystemDeCryptResponse { order_info = new PDDOuterSystemDeCryptResponse.OrderInfo() };
            lock (_issuedVerifyAuthTokens)
            {
                if (!string.IsNullOrWhiteSpace(verifyAuthToken) && !_issuedVerifyAuthTokens.Contains(verifyAuthToken))
                {
                    string newToken = Guid.NewGuid().ToString("N");
                    _issuedVerifyAuthTokens.Add(newToken);
                    response.error_code = "54001";
                    response.error_msg = "need human verification";
                    response.risk_info = new PDDOuterSystemDeCryptResponse.RiskInfo { verify_auth_token = newToken };
                    return response;
                }
            }
            string plain = ApiEncryptClient.Decrypt(request.EncrypeValue);
            if (plain == null)
            {
                response.error_code = "50002";
                response.error_msg = "cannot decrypt the value of order " + request.order_sn;
                return response;
            }
            switch (fieldName)
            {
                case "receiverName":
                    response.order_info.receiver_name = plain;
                    break;
                case "receiverPhone":
                    response.order_info.receiver_phone = plain;
                    break;
                case "receiverAddress":
                    response.order_info.receiver_address = plain;
                    break;
                default:
                    response.error_code = "50001";
                    response.error_msg = "unknown field " + fieldName;
                    break;
            }
            return response;
        }

        private static List<orderSensitiveInfo> Decrypt(List<orderSensitiveInfo> orders, string sessionKey, string serviceUrl, Func<string, string> answer)
        {
            CheckServiceUrl(serviceUrl);
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                throw new ArgumentException("No session key for the decryption.", nameof(sessionKey));
            }
            return orders.Select(order =>
            {
                string[] plain = StandInCipher.DecryptReceiver(a => ApiEncryptClient.Decrypt(a) is string text ? answer(text) : null, out string failure, order.receiver_name, order.receiver_mobile, order.receiver_telephone, order.receiver_address);
                return new orderSensitiveInfo
                {
                    orders_no = order.orders_no,
                    eorderid = order.eorderid,
                    receiver_name = plain[0],
                    receiver_mobile = plain[1],
                    receiver_telephone = plain[2],
                    receiver_address = plain[3],
                    KeyWordByText = failure
                };
            }).ToList();
        }

        private static string Mask(string plain)
        {
            if (plain.Length < 3)
            {
                return new string('*', plain.Length);
            }
            return plain[0] + new string('*', plain.Length - 2) + plain[plain.Length - 1];
        }

        private static void CheckServiceUrl(string serviceUrl)
        {
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new InvalidOperationException("No service URL to send the decryption to (KS2_PDDNewServiceUrl).");
            }
        }
    }
}
