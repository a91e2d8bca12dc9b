/*
 * Pulls a modulus and exponent out of a base64 DER public key, extracts the JSON object from a
 * response body, builds query strings and trims quotes. getModulusAndExponent decodes the base64
 * and passes the bytes to internalGetModulusAndExponent, which walks the DER tags and calls
 * ReadASNLength for each length field. Every helper is static and keeps no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Security.Cryptography;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.Storage.Streams;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /**
     * Class containing general utility methods.
     */
    internal class WLUtils
    {

        /// <summary>
        /// Keys go in as given, and only values go through WebUtility.UrlEncode, so a space in a
        /// value becomes '+'. An empty dictionary gives "".
        /// </summary>
        internal static string UrlEncode(Dictionary<string, string> parameters)
        {
            string str = "";
            bool firstParam = true;

            foreach (KeyValuePair<string, string> item in parameters)
            {
                if (!firstParam)
                {
                    str += WLConsts.AMPERSAND;
                }
                else
                {
                    firstParam = false;
                }

                str = str + item.Key + WLConsts.EQUALS + System.Net.WebUtility.UrlEncode(item.Value);
            }

            return str;
        }


        /// <summary>
        /// Trim strips every leading and trailing DOUBLEQUOTES character, not just one pair.
        /// </summary>
        internal static String trimDoubleQuotes(String str)
        {
            return str.Trim(new char[] { WLConsts.DOUBLEQUOTES });
        }

        /**
         * Logs an application message
         */
        internal static void LOG(String str)
        {
        }

        internal static void LOG(String str, Exception e)
        {
        }

        /**
         * Detects if the underlying platform is Windows Phone.
         */
        internal static bool isWindowsPhone()
        {

            var deviceInfo = new EasClientDeviceInformation();

            // Check if identified by the OS
            return deviceInfo.OperatingSystem.IndexOf("Phone") > 0;

        }

        /**
         * Parses given responseText as JSON object if responseText contains partial or full JSON text.
         * <P/>
         * @param responseText to be parsed
         *
         * @return JSON object JSONObject containing responseText data, or null on internal error.
         */
        internal static JObject parseResponseTextToJSON(string responseText)
        {

            // Text around the JSON is dropped. For example, "x{\"a\":1}y" keeps the span from the
            // first '{' to the last '}'.
            int start = responseText.IndexOf('{');
            // LastIndexOf returns -1 when absent, so a missing '}' makes end 0; that, or a '}'
            // before the '{', returns null.
            int end = responseText.LastIndexOf('}') + 1;

            if (start == -1 || end <= start)
            {
                return null;
            }


            String jsonStr = responseText.Substring(start, end - start);

            try
            {
                return JObject.Parse(jsonStr);
            }
            catch (Exception e)
            {
                WLUtils.LOG("Could not read JSON from response with text " + jsonStr + ". Error is " + e.Message);
                return null;
            }
        }

        public static JObject getModulusAndExponent(string keyPair)
        {
            try
            {
                // This buffer is replaced by the array that CopyToByteArray returns through its
                // out parameter.
                byte[] bytes = new byte[1024];

                IBuffer buffer = CryptographicBuffer.DecodeFromBase64String(keyPair);
                CryptographicBuffer.CopyToByteArray(buffer, out bytes);

                return internalGetModulusAndExponent(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each tag byte is read even when it doesn't match, and a mismatch just skips that step.
        /// The result holds only the keys that were found, so it may be empty.
        /// </summary>
        private static JObject internalGetModulusAndExponent(byte[] key)
        {
            JObject modulusAndExponent = new JObject();
            MemoryStream m = new MemoryStream(key);
            BinaryReader r = new BinaryReader(m);
            // 0x30 is the outer DER SEQUENCE. Its length is read only to move past it.
            if (r.ReadByte() == 0x30)
            {
                ReadASNLength(r);
            }

            int algorithmLength = 0;
            if (r.ReadByte() == 0x30)
            {
                algorithmLength = ReadASNLength(r);
            }

            if (r.ReadByte() == 0x06)
            {
                int OIDLength = ReadASNLength(r);
                byte[] fullOID = new byte[OIDLength];
                r.Read(fullOID, 0, fullOID.Length);
                // algorithmLength holds the algorithm SEQUENCE length; subtracting the OID tag byte,
                // its length byte and its content skips the rest of that sequence, which assumes a
                // one-byte OID length.
                int remainingOIDBytes = algorithmLength - 2 - fullOID.Length;
                r.ReadBytes(remainingOIDBytes);
            }

            // 0x03 is the BIT STRING that wraps the key.
            if (r.ReadByte() == 0x03)
            {
                ReadASNLength(r);
                // Skips the BIT STRING's unused-bits count byte.
                r.ReadByte();

                // This inner SEQUENCE holds the modulus INTEGER and then the exponent INTEGER.
                if (r.ReadByte() == 0x30)
                {
                    ReadASNLength(r);

                    if (r.ReadByte() == 0x02)
                    {
                        int modulusLength = ReadASNLength(r);
                        byte[] modulus = new byte[modulusLength];
                        r.Read(modulus, 0, modulus.Length);
                        // DER prefixes a 0x00 byte to a positive INTEGER whose top bit is set.
                        // That pad is dropped before base64 encoding.
                        if (modulus[0] == 0)
                        {
                            byte[] mod = new byte[modulus.Length - 1];
                            Array.Copy(modulus, 1, mod, 0, modulus.Length - 1);
                            modulusAndExponent.Add("modulus", Convert.ToBase64String(mod));
                        }

                        if (r.ReadByte() == 0x02)
                        {
                            int expLength = ReadASNLength(r);
                            byte[] exponent = new byte[expLength];
                            r.Read(exponent, 0, exponent.Length);
                            modulusAndExponent.Add("exponent", Convert.ToBase64String(exponent));
                        }
                    }
                }
            }

            return modulusAndExponent;
        }

        /// <summary>
        /// A short form byte below 0x80 is the length itself. In the long form, the low four bits
        /// give the count of big-endian length bytes that follow.
        /// </summary>
        private static int ReadASNLength(BinaryReader reader)
        {
            int length = reader.ReadByte();
            if ((length & 0x80) == 0x80)
            {
                int lengthBytes = length & 0x0F;
                byte[] lengthsBytes = new byte[4];
                // The length bytes fill the right end of a four-byte array. Reversing it lets
                // BitConverter read it little-endian. For example, 0x82 0x01 0x0F becomes
                // {0,0,1,0x0F}, then {0x0F,1,0,0}, which gives 271.
                reader.Read(lengthsBytes, 4 - lengthBytes, lengthBytes);
                Array.Reverse(lengthsBytes);
                length = BitConverter.ToInt32(lengthsBytes, 0);
            }
            return length;
        }
    }

}
