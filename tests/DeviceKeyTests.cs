/*
 * Tests the device key pair: a CSR signed with a newly generated key verifies with the RSA public
 * key carried in its own header, and signing fails once the credentials are cleared. verifies
 * rebuilds the key from the header's jpk modulus and exponent and checks the signature over
 * header.payload with SHA-256 and PKCS#1 v1.5 padding. The assembly attribute makes every test in
 * the assembly run one at a time, since they share the client and key singletons.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class DeviceKeyTests : IDisposable
    {
        /// <summary>New keys leave the registered client unable to sign: the app registers again.</summary>
        public void Dispose()
        {
            WLAuthorizationManager.getInstance().clearRegistration();
        }

        private static byte[] b64u(string part)
        {
            // Turns base64url into standard base64 by mapping '-' and '_' back to '+' and '/'.
            return Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/'));
        }

        private static bool verifies(string jws)
        {
            // A JWS has three dot-separated parts, header, payload and signature, and the
            // signature covers the header and payload texts joined with a dot.
            string[] parts = jws.Split('.');
            JObject jpk = (JObject)JObject.Parse(Encoding.UTF8.GetString(b64u(parts[0])))["jpk"];
            using RSA rsa = RSA.Create(new RSAParameters { Modulus = b64u((string)jpk["mod"]), Exponent = b64u((string)jpk["exp"]) });
            return rsa.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), b64u(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void SignedCsrVerifiesWithTheKeyItsHeaderNames()
        {
            WLOAuthBaseCertManager manager = WLOAuthBaseCertManager.getInstance();
            manager.clearKeyPairFromSettings();
            manager.generateKeyPair();

            string jws = manager.signCsr(new JObject { { "clientId", "abc" } });
            Assert.True(verifies(jws));

            string[] parts = jws.Split('.');
            JObject jpk = (JObject)JObject.Parse(Encoding.UTF8.GetString(b64u(parts[0])))["jpk"];
            // A 256-byte modulus times 8 gives the expected 2048 bits.
            Assert.Equal(2048, b64u((string)jpk["mod"]).Length * 8);
            // Keeps the header and signature but swaps in a payload with a changed clientId, so
            // the signature must no longer verify.
            string forged = parts[0] + "." + Base64Url(new JObject { { "clientId", "abd" } }.ToString()) + "." + parts[2];
            Assert.False(verifies(forged));
        }

        [Fact]
        public void ClearedCredentialsLeaveNothingToSignWith()
        {
            WLOAuthBaseCertManager manager = WLOAuthBaseCertManager.getInstance();
            manager.clearKeyPairFromSettings();
            manager.generateKeyPair();
            manager.clearDeviceCertCredentials(null);
            // After clearDeviceCertCredentials no key is left, so signCsr must throw.
            Assert.ThrowsAny<Exception>(() => manager.signCsr(new JObject()));
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_');
        }
    }
}
