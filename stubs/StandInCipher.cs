// Shared by the stand-ins of the decryption services (PDDSafe.cs, VIPMarketPlaceSafe.cs): the body of their
// ciphers is Base64 of the UTF-8 text, and an order's receiver fields are decrypted the same way by both.
using System;
using System.Collections.Generic;
using System.Text;

namespace Torvoza.Kingshop.Api
{
    internal static class StandInCipher
    {
        /// <summary>
        /// The text of a cipher body; null for one that does not decode.
        /// </summary>
        internal static string Decode(string body)
        {
            try
            {
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(body));
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static readonly string[] _receiverFields = { "receiver_name", "receiver_mobile", "receiver_telephone", "receiver_address" };

        /// <summary>
        /// Decrypts an order's name, mobile, telephone and address ciphers with decrypt; a field that was not
        /// sent stays null, and those that were sent but do not decrypt are named in failure (else null).
        /// </summary>
        internal static string[] DecryptReceiver(Func<string, string> decrypt, out string failure, params string[] ciphers)
        {
            string[] plain = new string[ciphers.Length];
            List<string> failed = new List<string>();
            for (int i = 0; i < ciphers.Length; i++)
            {
                plain[i] = ciphers[i] == null ? null : decrypt(ciphers[i]);
                if (ciphers[i] != null && plain[i] == null)
                {
                    failed.Add(_receiverFields[i]);
                }
            }
            failure = failed.Count > 0 ? "cannot decrypt " + string.Join(",", failed) : null;
            return plain;
        }
    }
}
