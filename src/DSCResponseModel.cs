/*
 * Reply fields: the tests read messages, Status, base64 SignedContent and DSCSignature from it.
 */
namespace DSCCertificateWebService
{
    public class DSCResponseModel
    {
        public string DSCReponse { get; set; }
        public string Status { get; set; }
        public string SignedContent { get; set; }
        public string DSCSignature { get; set; }
    }
}
