/*
 * Envelope whose Response holds the encrypted JSON of a DSCResponseModel.
 */
namespace DSCCertificateWebService
{
    public class ResponseModel
    {
        public string Response { get; set; }
    }
}
