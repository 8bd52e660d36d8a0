// Stand-in for the phone's data protection API (DPAPI): real AES-GCM encryption with
// a per-device key kept in the machine's isolated storage, so protected data comes back.
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace System.Security.Cryptography
{
    public static class ProtectedData
    {
        private const string KeyFileName = "ProtectedData.key";
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static byte[] key;

        private static byte[] Key
        {
            get
            {
                if (key != null)
                    return key;
                using (var store = IsolatedStorageFile.GetMachineStoreForAssembly())
                {
                    if (store.FileExists(KeyFileName))
                    {
                        using (var file = store.OpenFile(KeyFileName, FileMode.Open, FileAccess.Read))
                        using (var reader = new BinaryReader(file))
                            return key = reader.ReadBytes(32);
                    }
                    key = RandomNumberGenerator.GetBytes(32);
                    using (var file = store.OpenFile(KeyFileName, FileMode.Create, FileAccess.Write))
                        file.Write(key, 0, key.Length);
                    return key;
                }
            }
        }

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy)
        {
            // The output is a 12-byte nonce, a 16-byte tag and then ciphertext as long as
            // userData, so a 5-byte input gives 33 bytes. This layout is the stub's own, not
            // DPAPI's, so data protected on a phone does not unprotect here.
            var output = new byte[NonceSize + TagSize + userData.Length];
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            nonce.CopyTo(output, 0);
            using (var aes = new AesGcm(Key, TagSize))
                aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var output = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(Key, TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), output, optionalEntropy);
            return output;
        }
    }
}
