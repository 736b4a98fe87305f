/*
 * JSON request for the signing endpoints; the tests send base64 PDF bytes or text through it.
 */
namespace DSCCertificateWebService
{
    public class DSCRequestModel
    {
        public string SerialNo { get; set; }
        public string DSCPosition { get; set; }
        public string UnsingedPDF { get; set; }
        public string StringBodyContent { get; set; }
    }
}
