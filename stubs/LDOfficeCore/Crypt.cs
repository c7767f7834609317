// Stand-in for the maker's LDOfficeCore client library: the symmetric encryption of the API key
// that config.xml stores. AES-256-CBC with a PBKDF2 key, authenticated by HMAC-SHA256, so a wrong
// password is refused rather than giving garbage.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LDOfficeCore.util
{
    public static class Crypt
    {
        private const int SaltSize = 16;
        private const int MacSize = 32;

        public static string EncryptString(string text, string password)
        {
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            using (Aes aes = CreateAes(password, salt, out byte[] macKey))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        public static string DecryptString(string encrypted, string password)
        {
            byte[] all = Convert.FromBase64String(encrypted);
            if (all.Length < SaltSize + 16 + MacSize) throw new CryptographicException("The encrypted text is too short.");
            byte[] body = all.Take(all.Length - MacSize).ToArray();
            byte[] salt = body.Take(SaltSize).ToArray();
            using (Aes aes = CreateAes(password, salt, out byte[] macKey))
            {
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    if (!hmac.ComputeHash(body).SequenceEqual(all.Skip(body.Length)))
                        throw new CryptographicException("Wrong password or damaged text.");
                }
                aes.IV = body.Skip(SaltSize).Take(16).ToArray();
                byte[] cipher = body.Skip(SaltSize + 16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes(string password, byte[] salt, out byte[] macKey)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                Aes aes = Aes.Create();
                aes.Key = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
                return aes;
            }
        }
    }
}
