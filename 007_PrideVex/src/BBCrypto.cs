using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrideVex
{
    /// <summary>
    /// Password-based authenticated encryption of text: AES-256-CBC, then HMAC-SHA256 over
    /// everything before the tag. Keys come from the password by PBKDF2 with their own random
    /// salts. Layout (Base64): [non-secret payload][crypt salt][auth salt][IV][cipher text][tag].
    /// </summary>
    public static class BBCrypto
    {
        /// <summary>
        /// Salt, key and IV sizes and the iteration count are not stored in the output. Changing
        /// any of them makes texts already written undecryptable.
        /// </summary>
        private const int SaltBytes = 16;
        private const int KeyBytes = 32;
        private const int IvBytes = 16;
        /// <summary>
        /// 32 bytes: the full HMAC-SHA256 output.
        /// </summary>
        private const int TagBytes = 32;
        private const int Iterations = 10000;

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// The same password and salt always give the same 32-byte key. The two salts give separate
        /// keys for AES and for HMAC.
        /// </summary>
        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations))
                return kdf.GetBytes(KeyBytes);
        }

        public static string SimpleEncryptWithPassword(string secretMessage, string password, byte[] nonSecretPayload = null)
        {
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password required", nameof(password));
            if (secretMessage == null)
                throw new ArgumentNullException(nameof(secretMessage));
            // A null payload counts as empty, so the crypt salt then starts at offset 0.
            nonSecretPayload = nonSecretPayload ?? new byte[0];

            // Salts and IV are fresh on every call, so equal inputs give different outputs.
            byte[] cryptSalt = RandomBytes(SaltBytes), authSalt = RandomBytes(SaltBytes);
            using (var aes = new AesManaged { KeySize = KeyBytes * 8, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var hmac = new HMACSHA256(DeriveKey(password, authSalt)))
            using (var stream = new MemoryStream())
            {
                aes.Key = DeriveKey(password, cryptSalt);
                aes.GenerateIV();
                // This write order fixes the offsets that SimpleDecryptWithPassword reads back.
                stream.Write(nonSecretPayload, 0, nonSecretPayload.Length);
                stream.Write(cryptSalt, 0, cryptSalt.Length);
                stream.Write(authSalt, 0, authSalt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(secretMessage);
                    // PKCS7 pads to the next 16-byte block: 5 bytes give 16, and 16 give 32.
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    stream.Write(cipher, 0, cipher.Length);
                }
                // The tag is taken before it is appended, over payload, salts, IV and cipher text,
                // so a change to any of them fails the check.
                byte[] tag = hmac.ComputeHash(stream.ToArray());
                stream.Write(tag, 0, tag.Length);
                // Example with no payload and "hello": 16+16+16+16+32 = 96 bytes, which is 128
                // Base64 characters.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Null when the text was not made with this password or was altered.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password required", nameof(password));
            if (string.IsNullOrWhiteSpace(encryptedMessage))
                throw new ArgumentException("Encrypted message required", nameof(encryptedMessage));

            // Text that is not Base64 throws FormatException rather than giving null.
            byte[] data = Convert.FromBase64String(encryptedMessage);
            // nonSecretPayloadLength must match what was encrypted. With 0 the header is 48 bytes.
            int headerLength = nonSecretPayloadLength + 2 * SaltBytes + IvBytes;
            if (data.Length < headerLength + TagBytes)
                return null;
            byte[] cryptSalt = data.Skip(nonSecretPayloadLength).Take(SaltBytes).ToArray();
            byte[] authSalt = data.Skip(nonSecretPayloadLength + SaltBytes).Take(SaltBytes).ToArray();

            using (var hmac = new HMACSHA256(DeriveKey(password, authSalt)))
            {
                byte[] tag = hmac.ComputeHash(data, 0, data.Length - TagBytes);
                // Every byte is compared, so the time taken does not depend on where the first
                // difference lies.
                int diff = 0;
                for (int n = 0; n < TagBytes; n++)
                    diff |= tag[n] ^ data[data.Length - TagBytes + n];
                if (diff != 0)
                    return null;
            }

            // Decryption starts only after the tag matched.
            using (var aes = new AesManaged { KeySize = KeyBytes * 8, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                aes.Key = DeriveKey(password, cryptSalt);
                aes.IV = data.Skip(nonSecretPayloadLength + 2 * SaltBytes).Take(IvBytes).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Cipher text length is the total minus the header minus the 32-byte tag.
                    byte[] plain = decryptor.TransformFinalBlock(data, headerLength, data.Length - headerLength - TagBytes);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
