// Stand-in for VIP market place's decryption service and its client (Torvoza.Kingshop.Api.VIPMarketPlaceSafe).
// Nothing is sent anywhere: its cipher is "VIPE:" + Base64 of the UTF-8 text, decrypted here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Kingshop.Api.VIPMarketPlaceSafe
{
    public static class ApiEncryptClient
    {
        private const string _prefix = "VIPE:";

        public static bool isEncryptData(string value)
        {
            return value != null && value.Length > _prefix.Length && value.StartsWith(_prefix);
        }

        /// <summary>
        /// The plain text of a stand-in cipher; null for a value that is not one or does not decode.
        /// </summary>
        internal static string Decrypt(string value)
        {
            return isEncryptData(value) ? StandInCipher.Decode(value.Substring(_prefix.Length)) : null;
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

    public class OrderDecrypt
    {
        private readonly string _appKey;
        private readonly string _appSecret;
        private readonly string _serviceUrl;

        public OrderDecrypt(string appKey, string appSecret, string serviceUrl)
        {
            _appKey = appKey;
            _appSecret = appSecret;
            _serviceUrl = serviceUrl;
        }

        /// <summary>
        /// Each order's orders_no and eorderid with its sent fields decrypted; a field that does not
        /// decrypt is named in KeyWordByText.
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(string sessionKey, List<orderSensitiveInfo> orders)
        {
            if (string.IsNullOrWhiteSpace(_appKey) || string.IsNullOrWhiteSpace(_appSecret) || string.IsNullOrWhiteSpace(_serviceUrl))
            {
                throw new InvalidOperationException("The app key, app secret and service URL of VIP market place must all be set.");
            }
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                throw new ArgumentException("No session key for the decryption.", nameof(sessionKey));
            }
            return orders.Select(order =>
            {
                string[] plain = StandInCipher.DecryptReceiver(ApiEncryptClient.Decrypt, out string failure, order.receiver_name, order.receiver_mobile, order.receiver_telephone, order.receiver_address);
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
    }
}
