/*
 * Plain data holder: six string properties describing a certificate and one RSA key object, with
 * no logic or checks of its own.
 */
using System.Security.Cryptography;

namespace DSCCertificateWebService
{
    public class DSCModel
    {
        public string AuthorityName { get; set; }
        public string SignatoryName { get; set; }
        public string SerialNo { get; set; }
        public string IssueDate { get; set; }
        public string ExpiryDate { get; set; }
        public string PublicKey { get; set; }
        public RSA privateKey { get; set; }
    }
}
