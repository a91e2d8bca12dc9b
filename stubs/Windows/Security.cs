// Stand-in for the Windows Runtime (Windows.Security.*, Windows.System.Profile): device information from
// this machine, and RSA keys, signatures and buffers through System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        /// <summary>The same id every time on this machine, made from its name.</summary>
        public Guid Id
        {
            get { return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))); }
        }

        public string FriendlyName { get { return Environment.MachineName; } }

        public string OperatingSystem { get { return "WINDOWS"; } }
    }
}

namespace Windows.System.Profile
{
    using Windows.Security.ExchangeActiveSyncProvisioning;

    /// <summary>
    /// Only Id is given here, whereas the Windows Runtime token also carries Signature and
    /// Certificate, and its Id lists hardware components rather than holding one hash.
    /// </summary>
    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class HardwareIdentification
    {
        /// <summary>A hash of the device id and the program, the nonce mixed in when given.</summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            byte[] seed = Encoding.UTF8.GetBytes(new EasClientDeviceInformation().Id + "/" + Windows.ApplicationModel.Package.Current.Id.FamilyName);
            if (nonce != null)
            {
                byte[] extra = ((Storage.Streams.Buffer)nonce).data;
                byte[] all = new byte[seed.Length + extra.Length];
                seed.CopyTo(all, 0);
                extra.CopyTo(all, seed.Length);
                seed = all;
            }
            return new HardwareToken(new Storage.Streams.Buffer(SHA256.HashData(seed)));
        }
    }
}

namespace Windows.Security.Cryptography
{
    /// <summary>
    /// Only Utf8 exists here, and the conversions below ignore the encoding argument, whereas the
    /// Windows Runtime enum also has Utf16LE and Utf16BE.
    /// </summary>
    public enum BinaryStringEncoding
    {
        Utf8
    }

    public static class CryptographicBuffer
    {

        public static IBuffer DecodeFromBase64String(string value)
        {
            return new Storage.Streams.Buffer(Convert.FromBase64String(value));
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            // Each method of this class that casts its buffer takes only this stub's own Buffer
            // type, and any other IBuffer throws InvalidCastException, whereas the Windows Runtime
            // accepts any IBuffer.
            return Convert.ToBase64String(((Storage.Streams.Buffer)buffer).data);
        }

        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer)
        {
            return Encoding.UTF8.GetString(((Storage.Streams.Buffer)buffer).data);
        }

        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return new Storage.Streams.Buffer(Encoding.UTF8.GetBytes(value));
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((Storage.Streams.Buffer)buffer).data.Clone();
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class AsymmetricAlgorithmNames
    {
        public static string RsaSignPkcs1Sha256 { get { return "RSASIGN_PKCS1_SHA256"; } }
    }

    public sealed class AsymmetricKeyAlgorithmProvider
    {
        private AsymmetricKeyAlgorithmProvider()
        {
        }

        public static AsymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Any other name throws here, whereas the Windows Runtime provider also opens its
            // other RSA, DSA and ECDSA algorithm names.
            if (algorithm != AsymmetricAlgorithmNames.RsaSignPkcs1Sha256)
            {
                throw new NotSupportedException(algorithm);
            }
            return new AsymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateKeyPair(uint keySize)
        {
            return new CryptographicKey(RSA.Create((int)keySize));
        }

        /// <summary>Takes a PKCS#8 private key, as CryptographicKey.Export gives it.</summary>
        public CryptographicKey ImportKeyPair(IBuffer keyBlob)
        {
            RSA rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(((Storage.Streams.Buffer)keyBlob).data, out _);
            return new CryptographicKey(rsa);
        }
    }

    public sealed class CryptographicKey
    {
        internal readonly RSA rsa;

        internal CryptographicKey(RSA rsa)
        {
            this.rsa = rsa;
        }

        /// <summary>The private key as PKCS#8.</summary>
        public IBuffer Export()
        {
            return new Storage.Streams.Buffer(rsa.ExportPkcs8PrivateKey());
        }

        /// <summary>The public key as X.509 SubjectPublicKeyInfo.</summary>
        public IBuffer ExportPublicKey()
        {
            return new Storage.Streams.Buffer(rsa.ExportSubjectPublicKeyInfo());
        }
    }

    public static class CryptographicEngine
    {
        /// <summary>RSA PKCS#1 v1.5 over the SHA-256 of the data.</summary>
        public static IBuffer Sign(CryptographicKey key, IBuffer data)
        {
            return new Storage.Streams.Buffer(key.rsa.SignData(((Storage.Streams.Buffer)data).data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
