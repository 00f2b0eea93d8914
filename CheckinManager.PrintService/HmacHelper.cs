using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CheckinManager.PrintService
{
    /// <summary>
    /// Produces the hex signature for image payloads that the service signs.
    /// </summary>
    public static class HmacHelper
    {
        #region Private Members

        /// <summary>
        /// Key used in the signature calculations
        /// </summary>
        private const string PRINT_ENC_KEY = "<print-signing-key>";

        #endregion

        /// <summary>
        /// Sign using SHA1 algorithm on the timestamp and image base 64 string
        /// </summary>
        /// <param name="base64Image"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static string Sign(string base64Image, DateTime timestamp)
        {
            // The timestamp is formatted to whole seconds with no time zone, so both sides must
            // agree on the clock kind and the precision.
            string message = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ss}:{1}", timestamp, base64Image);

            // ASCII encoding turns non-ASCII characters into '?', so the message should stay
            // base64 and ASCII.
            ASCIIEncoding encoding = new ASCIIEncoding();

            using (HMACSHA1 hmac = new HMACSHA1(encoding.GetBytes(PRINT_ENC_KEY)))  //the standard HMAC-SHA-1 algorithm SHA1
            {
                byte[] messageBytes = encoding.GetBytes(message);
                byte[] hashmessage = hmac.ComputeHash(messageBytes);
                // The output is 40 uppercase hex characters, two for each of the 20 SHA-1 bytes.
                return string.Join("", hashmessage.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
