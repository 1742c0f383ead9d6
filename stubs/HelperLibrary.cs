// Stand-in for the maker's HelperLibrary assembly: the encryption the stored credentials need,
// TripleDES in CBC mode with the cipher text as Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace HelperLibrary
{
    public class Encryption
    {
        private readonly byte[] key;
        private readonly byte[] vector;

        /// <summary>
        /// The key is 24 bytes and the vector 8.
        /// </summary>
        public Encryption(byte[] key, byte[] vector)
        {
            this.key = key;
            this.vector = vector;
        }

        public string EncryptStr(string text)
        {
            using (var tripleDes = TripleDES.Create())
            using (var encryptor = tripleDes.CreateEncryptor(this.key, this.vector))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string DecryptStr(string text)
        {
            using (var tripleDes = TripleDES.Create())
            using (var decryptor = tripleDes.CreateDecryptor(this.key, this.vector))
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
