/*
 * Holds process-wide cookie state in static fields: a CookieContainer and a separately stored
 * cookie string. Clearing swaps in a new container but leaves the string untouched.
 */
using System;
using System.Net;

namespace IBM.Fenmeto
{
    class WLCookieManager
    {
        internal static CookieContainer cookieContainer = new CookieContainer();

        private static String cookieString = null;

        internal static String getCookieString()
        {
            return WLCookieManager.cookieString;
        }

        internal static void setCookieString(String cookieStr)
        {
            WLCookieManager.cookieString = cookieStr;
        }

        internal static void clearCookies()
        {
            cookieContainer = new CookieContainer();
        }
    }
}
