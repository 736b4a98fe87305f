/*
 * Encrypts and decrypts text with one fixed AES key and IV, passing ciphertext around as base64,
 * and picks a certificate from the current user's personal store. Encrypt and Decrypt each build a
 * fresh Aes object through CreateAes and dispose it, so nothing but the two static arrays lasts
 * between calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DSCSelectorApplication
{
    public class CryptHelper
    {
        // AES-256-CBC with PKCS7 padding; the web page uses the same key and IV
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("DSCSelectorApplicationAESKey2024");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("DSCSelectorIV16!");

        public string Encrypt(string plainText)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                // PKCS7 always adds 1 to 16 bytes, so a 5-byte text becomes one 16-byte block (24
                // base64 characters), and a 16-byte text becomes two blocks (44 characters).
                byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                return Convert.ToBase64String(cipherBytes);
            }
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return "";
            }
            try
            {
                using (Aes aes = CreateAes())
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] cipherBytes = Convert.FromBase64String(cipherText);
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
            catch (Exception)
            {
                // Bad base64, a wrong length and bad padding all end here. Callers get the same
                // empty string as for an empty plaintext and cannot tell a failure from it.
                return "";
            }
        }

        public X509Certificate2 GetDSCCertificateDetails()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2 selectedCertificate = null;

            // An empty store skips the selection and returns null; null also comes back when the
            // selection holds no certificate.
            if (certificates.Count > 0)
            {
                // Display a certificate selection dialog to the user
                X509Certificate2Collection selectedCertificates = X509Certificate2UI.SelectFromCollection(
                    certificates, "Select Certificate", "Select a certificate to use", X509SelectionFlag.SingleSelection);

                if (selectedCertificates.Count > 0)
                {
                    selectedCertificate = selectedCertificates[0];
                }
            }

            store.Close();
            return selectedCertificate;
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // The Key must be 32 bytes (256 bits) and the IV 16 bytes, the AES block size; the
            // setters throw CryptographicException otherwise.
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }
    }
}
