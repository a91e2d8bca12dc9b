/*
 * Manages a device RSA key pair kept Base64-encoded in the app's local settings and uses it to
 * sign certificate signing requests as JWS strings. generateKeyPair must run before signCsr,
 * because signing reads both stored keys. The public key's modulus and exponent go into the JWS
 * header and the private key signs the result. clearDeviceCertCredentials and
 * clearKeyPairFromSettings remove the stored pair, which lets generateKeyPair store a new one. One
 * shared instance is returned by getInstance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Storage;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    public class WLOAuthBaseCertManager
    {
        // Singleton instance
        private static WLOAuthBaseCertManager instance;

        /// <summary>
        /// LocalSettings persists across app launches, so a generated key pair survives restarts
        /// until cleared.
        /// </summary>
        protected ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

        // Public method to return singleton instance
        public static WLOAuthBaseCertManager getInstance()
        {
            // Created lazily on first call and reused afterwards.
            if (instance == null)
                instance = new WLOAuthBaseCertManager();

            return instance;
        }

        protected static readonly string ALG = "alg";
        protected static readonly string JPK = "jpk";
        protected static readonly string X5C = "x5c";
        protected static readonly string MOD = "mod";
        protected static readonly string EXP = "exp";
        protected static readonly string RSA = "RSA";
        protected static readonly string PUBLIC_KEY = "publicKey";
        protected static readonly string PRIVATE_KEY = "privateKey";
        protected static readonly string PROVISIONING_ENTITY_FOR_KEYS = "WLAuthorizationManagerProvisioningEntity";
        protected static readonly int RSA_KEY_SIZE = 2048;

        /// <summary>
        /// A null entity falls back to the fixed default entry name; any other value is used as the
        /// settings key unchanged.
        /// </summary>
        private string getAlias(String provisioningEntity)
        {
            if (provisioningEntity == null)
            {
                return PROVISIONING_ENTITY_FOR_KEYS;
            }
            return provisioningEntity;
        }

        /**
         * Generates a key pair to be used for device certificate authorization and
         * stores both keys, Base64 encoded, in the application's local settings.
         */
        public void generateKeyPair()
        {
            // Uses the default 2048-bit size.
            generateKeyPair(null, RSA_KEY_SIZE);
        }


        /*Sign the CSR JSON Data*/
        public string signCsr(JObject csrJson)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                JObject jwsObj = new JObject();
                // The protected header is {"alg":"RS256","jpk":{"alg":"RSA","mod":...,"exp":...}},
                // declaring RSA PKCS#1 v1.5 with SHA-256, the same algorithm signCsrData opens.
                jwsObj.Add(ALG, "RS256");
                JObject key = new JObject();
                key.Add(ALG, RSA);
                // Reads the stored public key string directly, so this throws if generateKeyPair
                // has not stored one.
                JObject modulusAndExponent = WLUtils.getModulusAndExponent(localSettings.Values[PUBLIC_KEY].ToString());
                string modulus = getBase64EncodedString(modulusAndExponent["modulus"].ToString());
                string exponent = getBase64EncodedString(modulusAndExponent["exponent"].ToString());
                key.Add(MOD, modulus);
                key.Add(EXP, exponent);
                jwsObj.Add(JPK, key);
                String jws = jwsObj.ToString();
                String csrJsonStr = csrJson.ToString();
                // This follows JWS compact form: base64url(header) + "." + base64url(payload).
                // That exact ASCII string is what gets signed.
                String toBeSigned = Base64.encodeUrlSafe(encoding.GetBytes(jws)) + "."
                        + Base64.encodeUrlSafe(encoding.GetBytes(csrJsonStr));
                var csrData = signCsrData(toBeSigned, getPrivateKey());
                byte[] csrDataByteArray;
                CryptographicBuffer.CopyToByteArray(csrData, out csrDataByteArray);
                // The final result has three dot-separated base64url parts:
                // header.payload.signature.
                String signature = Base64.encodeUrlSafe(csrDataByteArray);
                return toBeSigned + "." + signature;
            }
            catch
            {
                throw;
            }
        }

        private String getBase64EncodedString(String data)
        {
            // Maps the standard Base64 alphabet to the URL-safe one. For example, "ab+/" becomes
            // "ab-_"; any '=' padding is left as is.
            return data.Replace('+', '-').Replace('/', '_');
        }

        /**
         * Signs the supplied CSR data with the supplied device private key.
         */
        protected IBuffer signCsrData(String csrJSONData, IBuffer privateKey)
        {
            var message = CryptographicBuffer.ConvertStringToBinary(csrJSONData, BinaryStringEncoding.Utf8);
            AsymmetricKeyAlgorithmProvider asymmetricProvider = AsymmetricKeyAlgorithmProvider
                    .OpenAlgorithm(AsymmetricAlgorithmNames.RsaSignPkcs1Sha256);
            // Export() and ImportKeyPair both use their default key blob format, so the stored
            // private key imports back without a format argument.
            CryptographicKey rsaPrivateKey = asymmetricProvider.ImportKeyPair(privateKey);
            return CryptographicEngine.Sign(rsaPrivateKey, message);
        }

        /**
         * Generates an RSA key pair of the given size and stores both keys, Base64
         * encoded, in the application's local settings.
         */
        public void generateKeyPair(string provisioningEntity, int rsaKeySize)
        {
            AsymmetricKeyAlgorithmProvider keyAlgorithmProvider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaSignPkcs1Sha256);

            // The size is cast to uint; for example, 2048 gives a 2048-bit modulus.
            CryptographicKey keys = keyAlgorithmProvider.CreateKeyPair((uint)rsaKeySize);
            String privateKeyBase64 = CryptographicBuffer.EncodeToBase64String(keys.Export());
            String publicKeyBase64 = CryptographicBuffer.EncodeToBase64String(keys.ExportPublicKey());

            // Values.Add fails if the name already exists, so a previous pair must be cleared
            // before a new one is generated.
            storeInAppSetting(PUBLIC_KEY, publicKeyBase64);
            storeInAppSetting(PRIVATE_KEY, privateKeyBase64);
        }

        private void storeInAppSetting(String name, String value)
        {
            localSettings.Values.Add(name, value);
        }

        private String getFromAppSetting(String name)
        {
            return (String)localSettings.Values[name];
        }

        /**
         * Returns the device private key, decoded from the Base64 string kept in
         * the local settings.
         */
        protected IBuffer getPrivateKey()
        {
            String privateKey = getFromAppSetting(PRIVATE_KEY);
            return CryptographicBuffer.DecodeFromBase64String(privateKey);
        }

        /**
         * Returns the device public key, decoded from the Base64 string kept in
         * the local settings.
         */
        protected IBuffer getPublicKey()
        {
            String publicKey = getFromAppSetting(PUBLIC_KEY);
            return CryptographicBuffer.DecodeFromBase64String(publicKey);
        }

        /**
         * Removes the entry of the specified provisioning entity and the stored
         * key pair from the local settings.
         */
        public void clearDeviceCertCredentials(String provisioningEntity)
        {
            try{
             
                // The entity entry is removed under its alias, so a null argument removes the
                // default entry name.
                if(localSettings.Values.ContainsKey(getAlias(provisioningEntity)))
                    localSettings.Values.Remove(getAlias(provisioningEntity));
            
                 // Both keys are removed only when both are present; if just one is stored, both
                 // stay.
                 if( (localSettings.Values.ContainsKey(PUBLIC_KEY)) && (localSettings.Values.ContainsKey(PRIVATE_KEY)))
                 {
                           localSettings.Values.Remove(PUBLIC_KEY);
                           localSettings.Values.Remove(PRIVATE_KEY);
                 }
            }catch
            {
                throw;
            }
        }

        public void clearKeyPairFromSettings()
        {
            // As in clearDeviceCertCredentials, a lone public or private key is left in place.
            if ((localSettings.Values.ContainsKey(PUBLIC_KEY)) && (localSettings.Values.ContainsKey(PRIVATE_KEY)))
            {
                localSettings.Values.Remove(PUBLIC_KEY);
                localSettings.Values.Remove(PRIVATE_KEY);
            }
        }

      
    }
    
}
