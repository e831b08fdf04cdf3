// Stand-in for StoreFront 7.2's StoreFrontSecurity, not the product: see SystemBase.cs.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StoreFrontSecurity
{
    public enum CryptoType { PayloadProtection }

    // Decrypts DES (CBC) cipher text with the 8-byte IV and key it is given.
    public class CStoreFrontCrypto2 : IDisposable
    {
        private readonly byte[] cipherText;

        public CStoreFrontCrypto2(byte[] cipherText)
        {
            this.cipherText = cipherText;
        }

        public CryptoType Type { get; set; }

        public string GetData(byte[] iv, byte[] key)
        {
            using (DES des = DES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(key, iv))
            using (CryptoStream stream = new CryptoStream(new MemoryStream(cipherText), decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
        }
    }
}
