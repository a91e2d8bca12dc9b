using System;
using System.Security.Cryptography;
using System.Text;

namespace AuthWinRT
{
    /// <summary>
    /// Computes the answer to the authenticity realm's challenge: Base64 of HMAC-SHA256 keyed with
    /// the application id, over the challenge parameters followed by the package family name.
    /// </summary>
    public sealed class ProccessAppAuthClass
    {
        public String appAuth(String parameters, String appId, String packageFamilyName)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appId)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parameters + packageFamilyName)));
            }
        }
    }
}

namespace AuthWinRTwp
{
    /// <summary>
    /// The phone platform's component; it answers the challenge the same way.
    /// </summary>
    public sealed class ProccessAppAuthClassWP
    {
        public String appAuth(String parameters, String appId, String packageFamilyName)
        {
            return new AuthWinRT.ProccessAppAuthClass().appAuth(parameters, appId, packageFamilyName);
        }
    }
}
