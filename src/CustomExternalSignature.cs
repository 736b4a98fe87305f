/*
 * Signs whatever bytes the signing library passes to Sign with the certificate's RSA private key,
 * SHA-256 and PKCS#1 v1.5 padding, matching the names its two getters report. It keeps the last
 * result in CapturedSignature so the caller can read it after signing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf.security;

namespace DSCCertificateWebService
{
    public class CustomExternalSignature : IExternalSignature
    {
        private X509Certificate2 certificate;

        public CustomExternalSignature(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public byte[] CapturedSignature { get; set; }

        public string GetHashAlgorithm()
        {
            return "SHA-256";
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            RSA rsa = certificate.GetRSAPrivateKey();
            CapturedSignature = rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return CapturedSignature;
        }
    }
}
