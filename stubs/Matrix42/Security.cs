// Stand-in for the Matrix42 platform's database text encryption and for the action data its
// portal posts to Web API actions.
using System;
using System.Security.Cryptography;
using System.Text;

namespace update4u.SPS.Security
{
    /// <summary>Encrypts texts stored in the database: AES-256-CBC with a random IV, Base64 of IV and cipher text.</summary>
    public sealed class CryptoManager
    {
        public static CryptoManager Instance { get; } = new CryptoManager();

        // The platform's database key; the stand-in derives its own from a fixed phrase.
        private readonly byte[] key;

        private CryptoManager()
        {
            using (var sha = SHA256.Create()) key = sha.ComputeHash(Encoding.UTF8.GetBytes("Matrix42 stand-in database key"));
        }

        public string EncryptDBText(string text)
        {
            if (text == null) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] all = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(all, 0);
                    cipher.CopyTo(all, aes.IV.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        /// <summary>False when the text is not one that EncryptDBText made.</summary>
        public bool TryDecryptDBText(string encrypted, out string text)
        {
            text = null;
            try
            {
                byte[] all = Convert.FromBase64String(encrypted ?? "");
                if (all.Length < 32 || all.Length % 16 != 0) return false;
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    byte[] iv = new byte[16];
                    Array.Copy(all, iv, 16);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                        text = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(all, 16, all.Length - 16));
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return false;
            }
        }
    }
}

namespace Matrix42.Pandora.Contracts.Action
{
    /// <summary>The objects an action was run on, as the portal posts them.</summary>
    public class ActionExecuteData
    {
        public ActionExecuteObject[] Objects { get; set; }
    }

    public class ActionExecuteObject
    {
        public Guid[] ObjectIds { get; set; }
    }
}
