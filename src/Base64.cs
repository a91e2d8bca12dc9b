using System;
using System.Net.Http.Headers;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class Base64.
    /// </summary>
    internal class Base64
    {
        /// <summary>
        /// Encodes the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>System.String.</returns>
        public static string encodeUrlSafe(byte[] input)
        {
            string result = System.Convert.ToBase64String(input);
            // Only swaps the two URL-unsafe characters. The '=' padding is kept, so "+/8=" becomes
            // "-_8=".
            result = result.Replace('+', '-').Replace('/', '_');
            return result;
        }

        /// <summary>
        /// Turns base64url text back into standard Base64 and pads it with '=' to a multiple of
        /// four characters, so "-_8" becomes "+/8=".
        /// </summary>
        public static string fromUrlSafe(string input)
        {
            string result = input.Replace('-', '+').Replace('_', '/');
            while (result.Length % 4 != 0)
            {
                result += "=";
            }
            return result;
        }
    }
}
