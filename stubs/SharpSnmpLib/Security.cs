// Stand-in for the Lextm.SharpSnmpLib library (not served by any registry here), written from
// FMUSnmpUtil's calls: the user-based security model of SNMPv3 (RFC 3414, RFC 3826) on .NET's
// own hash and cipher classes.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security
{
    [Flags]
    public enum Levels
    {
        None = 0,
        Authentication = 1,
        Privacy = 2,
        Reportable = 4
    }

    public interface IAuthenticationProvider
    {
        /// <summary>Length of the localized key and of the digest before truncation.</summary>
        int KeyLength { get; }
        /// <summary>The password-to-key algorithm of RFC 3414 A.2, localized with the engine ID.</summary>
        byte[] LocalizedKey(byte[] engineId);
        /// <summary>HMAC-96 of the whole message; empty where there is no authentication.</summary>
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }
        bool Encrypts { get; }
        byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time, out byte[] privacyParameters);
        byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privacyParameters);
    }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static DefaultAuthenticationProvider Instance { get; } = new DefaultAuthenticationProvider();
        private DefaultAuthenticationProvider() { }
        public int KeyLength => 0;
        public byte[] LocalizedKey(byte[] engineId) => new byte[0];
        public byte[] ComputeHash(byte[] message, byte[] engineId) => new byte[0];
    }

    public abstract class HashAuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] _password;
        private byte[] _ku;

        protected HashAuthenticationProvider(OctetString phrase)
        {
            _password = phrase.GetRaw();
            if (_password.Length == 0) throw new ArgumentException("empty passphrase", nameof(phrase));
        }

        protected abstract HashAlgorithm CreateHash();
        protected abstract HMAC CreateHmac(byte[] key);
        public abstract int KeyLength { get; }

        public byte[] LocalizedKey(byte[] engineId)
        {
            if (_ku == null)
            {
                using (HashAlgorithm hash = CreateHash())
                {
                    var block = new byte[1048576];
                    for (int i = 0; i < block.Length; i++) block[i] = _password[i % _password.Length];
                    _ku = hash.ComputeHash(block);
                }
            }
            byte[] ku = _ku;
            using (HashAlgorithm hash = CreateHash())
            {
                return hash.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
            }
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            using (HMAC hmac = CreateHmac(LocalizedKey(engineId)))
            {
                return hmac.ComputeHash(message).Take(12).ToArray();
            }
        }
    }

    public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int KeyLength => 16;
        protected override HashAlgorithm CreateHash() => MD5.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACMD5(key);
    }

    public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int KeyLength => 20;
        protected override HashAlgorithm CreateHash() => SHA1.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth)
        {
            AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        public bool Encrypts => false;

        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time, out byte[] privacyParameters)
        {
            privacyParameters = new byte[0];
            return scopedPdu;
        }

        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privacyParameters) => encrypted;
    }

    /// <summary>
    /// The privacy key is the localized key of the user's privacy password, made with the
    /// authentication provider's algorithm (RFC 3414 2.6).
    /// </summary>
    public abstract class KeyedPrivacyProvider : IPrivacyProvider
    {
        private readonly IAuthenticationProvider _keyMaker;
        private static long _salt = DateTime.UtcNow.Ticks;

        /// <summary>
        /// In this stub only MD5 or SHA-1 authentication providers can key privacy, and any other
        /// provider throws; the library's privacy providers derive their key through whatever
        /// authentication provider they are given.
        /// </summary>
        protected KeyedPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            AuthenticationProvider = auth;
            if (auth is MD5AuthenticationProvider) _keyMaker = new MD5AuthenticationProvider(phrase);
            else if (auth is SHA1AuthenticationProvider) _keyMaker = new SHA1AuthenticationProvider(phrase);
            else throw new ArgumentException("privacy needs authentication", nameof(auth));
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        public bool Encrypts => true;
        protected byte[] PrivacyKey(byte[] engineId) => _keyMaker.LocalizedKey(engineId);
        protected static long NextSalt() => System.Threading.Interlocked.Increment(ref _salt);

        protected static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        public abstract byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time, out byte[] privacyParameters);
        public abstract byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privacyParameters);
    }

    /// <summary>CBC-DES symmetric encryption (RFC 3414 8.1.1).</summary>
    public sealed class DESPrivacyProvider : KeyedPrivacyProvider
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        public static bool IsSupported
        {
            get
            {
                try { using (DES.Create()) return true; } catch (Exception) { return false; }
            }
        }

        private byte[] Crypt(byte[] data, byte[] engineId, byte[] salt, bool encrypt)
        {
            byte[] key = PrivacyKey(engineId);
            byte[] iv = new byte[8];
            for (int i = 0; i < 8; i++) iv[i] = (byte)(key[8 + i] ^ salt[i]);
            using (DES des = DES.Create())
            {
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.None;
                using (ICryptoTransform t = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv))
                {
                    return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time, out byte[] privacyParameters)
        {
            privacyParameters = BigEndian(boots).Concat(BigEndian((int)NextSalt())).ToArray();
            byte[] padded = new byte[(scopedPdu.Length + 7) / 8 * 8];
            Array.Copy(scopedPdu, padded, scopedPdu.Length);
            return Crypt(padded, engineId, privacyParameters, true);
        }

        public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privacyParameters)
        {
            if (privacyParameters.Length != 8 || encrypted.Length % 8 != 0) throw new SnmpException("decryption error");
            return Crypt(encrypted, engineId, privacyParameters, false);
        }
    }

    public abstract class AESPrivacyProviderBase : KeyedPrivacyProvider
    {
        protected AESPrivacyProviderBase(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        public static bool IsSupported
        {
            get
            {
                try { using (Aes.Create()) return true; } catch (Exception) { return false; }
            }
        }

        /// <summary>CFB-128 over AES in ECB mode (RFC 3826 3.1.3); the same for both directions.</summary>
        protected byte[] Cfb(byte[] data, byte[] engineId, int boots, int time, byte[] salt, bool encrypt)
        {
            byte[] key = PrivacyKey(engineId).Take(16).ToArray();
            byte[] feedback = BigEndian(boots).Concat(BigEndian(time)).Concat(salt).ToArray();
            byte[] output = new byte[data.Length];
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform t = aes.CreateEncryptor(key, new byte[16]))
                {
                    for (int off = 0; off < data.Length; off += 16)
                    {
                        byte[] stream = t.TransformFinalBlock(feedback, 0, 16);
                        int n = Math.Min(16, data.Length - off);
                        for (int i = 0; i < n; i++) output[off + i] = (byte)(data[off + i] ^ stream[i]);
                        feedback = Ber.Slice(encrypt ? output : data, off, n).Concat(new byte[16 - n]).ToArray();
                    }
                }
            }
            return output;
        }
    }

    /// <summary>AES-128 in CFB mode (RFC 3826).</summary>
    public sealed class AESPrivacyProvider : AESPrivacyProviderBase
    {
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time, out byte[] privacyParameters)
        {
            long salt = NextSalt();
            privacyParameters = BigEndian((int)(salt >> 32)).Concat(BigEndian((int)salt)).ToArray();
            return Cfb(scopedPdu, engineId, boots, time, privacyParameters, true);
        }

        public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privacyParameters)
        {
            if (privacyParameters.Length != 8) throw new SnmpException("decryption error");
            return Cfb(encrypted, engineId, boots, time, privacyParameters, false);
        }
    }
}
