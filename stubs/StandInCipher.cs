// Shared by the stand-ins of the decryption services (PDDSafe.cs, VIPMarketPlaceSafe.cs): the body of their
// ciphers is Base64 of the UTF-8 text.
using System;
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
    }
}
