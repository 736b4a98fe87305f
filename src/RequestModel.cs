/*
 * Envelope whose InputRequest holds the base64 AES ciphertext of a DSCRequestModel's JSON.
 */
namespace DSCCertificateWebService
{
    public class RequestModel
    {
        public string InputRequest { get; set; }
    }
}
