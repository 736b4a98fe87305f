/*
 * Drives each service of the running program over local HTTP, with ProgramFixture starting one
 * program for the whole class and ending it afterwards. SignPDF, SignText and SignXML take a
 * RequestModel whose InputRequest is the CryptHelper ciphertext of a DSCRequestModel's JSON, and
 * their ResponseModel is decrypted the same way. DSCSignerService takes and returns plain JSON.
 * Assertions compare results against the certificate GetDSCCertificateDetails picks in the test
 * process, so the service must report and sign with that same certificate. Signed PDFs are read
 * back and each signature is verified page by page.
 */
extern alias lgpl;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using DSCCertificateWebService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Pdf = lgpl::iTextSharp.text.pdf;

namespace DSCSelectorApplication.Tests
{
    public class EndpointTests : IClassFixture<ProgramFixture>
    {
        private const string Url = "http://localhost:23121/";
        private static readonly HttpClient Client = new HttpClient();
        private static readonly CryptHelper cryptHelper = new CryptHelper();
        /// <summary>
        /// xUnit builds a new instance for each test, so the store is opened and a certificate
        /// picked for every test.
        /// </summary>
        private readonly X509Certificate2 dsc = new CryptHelper().GetDSCCertificateDetails();

        public EndpointTests()
        {
            // The PDF endpoints write their files into this folder; that it is there must not stop them.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFOutput"));
        }

        [Fact]
        public void CertificateServiceReturnsTheDSCDetails()
        {
            JObject details = JObject.Parse(Client.GetStringAsync(Url + "DSCCertificateService/").Result);
            Assert.Equal("Test Signer", (string)details["SignatoryName"]);
            Assert.Equal("Test CA", (string)details["AuthorityName"]);
            Assert.Equal(dsc.SerialNumber, (string)details["SerialNo"]);

            // A browser preflight request must get 200 with a wildcard allow-origin header, or
            // pages on other origins could not call the service.
            HttpResponseMessage preflight = Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url + "DSCCertificateService/")).Result;
            Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
            Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        /// <summary>
        /// The position picks the signature box's lower-left x: 490 for Right and 5 for Left, with
        /// y 5 in both cases.
        /// </summary>
        [Theory]
        [InlineData("Right", 490f)]
        [InlineData("Left", 5f)]
        public void SignerServiceSignsEveryPage(string position, float left)
        {
            DSCResponseModel response = SignerService(dsc.SerialNumber, position);
            Assert.Equal("Success", response.DSCReponse);
            AssertSignedOnEveryPage(response.SignedContent, left);
        }

        [Fact]
        public void SignerServiceRefusesAnotherDSC()
        {
            // A serial that is not the store's DSC is refused with this message rather than a
            // signed PDF.
            Assert.Equal("Invalid DSC details", SignerService("01", "Right").DSCReponse);
        }

        [Fact]
        public void SignPDFSignsEveryPage()
        {
            // No DSCPosition is given here, and the expected x of 490 matches the Right placement.
            DSCResponseModel response = PostEncrypted("SignPDF/", new DSCRequestModel { UnsingedPDF = Convert.ToBase64String(TwoPagePdf()) }, HttpStatusCode.OK);
            Assert.Equal("Success", response.Status);
            AssertSignedOnEveryPage(response.SignedContent, 490f);
            Assert.NotEmpty(Convert.FromBase64String(response.DSCSignature));
        }

        [Fact]
        public void SignTextSignsTheText()
        {
            string text = "Pay 100 to Test";
            DSCResponseModel response = PostEncrypted("SignText/", new DSCRequestModel { StringBodyContent = text }, HttpStatusCode.OK);
            Assert.Equal("Success", response.Status);
            // Verification uses UTF-16LE bytes (Encoding.Unicode), SHA-1 and PKCS#1 v1.5, so the
            // service must sign exactly that. On this endpoint DSCReponse carries the base64
            // signature, not a message.
            Assert.True(dsc.GetRSAPublicKey().VerifyData(Encoding.Unicode.GetBytes(text), Convert.FromBase64String(response.DSCReponse),
                HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignXMLSignsTheDocument()
        {
            DSCResponseModel response = PostEncrypted("SignXML/", new DSCRequestModel { StringBodyContent = "<Invoice><Amount>100</Amount></Invoice>" }, HttpStatusCode.OK);
            Assert.Equal("Success", response.Status);
            // Whitespace nodes are part of the canonical form, so dropping them would change the
            // digest and fail CheckSignature.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(response.SignedContent);
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With true, only the signature is checked against the certificate's key; the chain
            // and validity period are not checked.
            Assert.True(signedXml.CheckSignature(dsc, true));
        }

        [Fact]
        public void EncryptedEndpointRefusesPlainText()
        {
            // Plain JSON in InputRequest fails to decrypt; the reply is still encrypted, because
            // Post decrypts it before reading the message.
            DSCResponseModel response = Post("SignText/", new RequestModel { InputRequest = "{\"StringBodyContent\":\"plain\"}" }, HttpStatusCode.BadRequest);
            Assert.Equal("Invalid encrypted file", response.DSCReponse);
        }

        [Theory]
        [InlineData("DSCSignerService/")]
        [InlineData("SignPDF/")]
        [InlineData("SignText/")]
        [InlineData("SignXML/")]
        public void EmptyBodyIsAnsweredAndTheEndpointGoesOn(string endpoint)
        {
            // Returning 500 and then answering the OPTIONS request shows the failed request did
            // not stop that endpoint's listener.
            Assert.Equal(HttpStatusCode.InternalServerError, Client.PostAsync(Url + endpoint, new StringContent("")).Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url + endpoint)).Result.StatusCode);
        }

        private DSCResponseModel SignerService(string serialNo, string position)
        {
            DSCRequestModel request = new DSCRequestModel { SerialNo = serialNo, DSCPosition = position, UnsingedPDF = Convert.ToBase64String(TwoPagePdf()) };
            // This endpoint takes plain JSON, and its status code is not asserted.
            string body = Client.PostAsync(Url + "DSCSignerService/", new StringContent(JsonConvert.SerializeObject(request))).Result.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<DSCResponseModel>(body);
        }

        internal static DSCResponseModel PostEncrypted(string endpoint, DSCRequestModel request, HttpStatusCode expected)
        {
            return Post(endpoint, new RequestModel { InputRequest = cryptHelper.Encrypt(JsonConvert.SerializeObject(request)) }, expected);
        }

        private static DSCResponseModel Post(string endpoint, RequestModel request, HttpStatusCode expected)
        {
            // The status is checked before parsing; a Response that fails to decrypt becomes an
            // empty string in Decrypt.
            HttpResponseMessage message = Client.PostAsync(Url + endpoint, new StringContent(JsonConvert.SerializeObject(request))).Result;
            Assert.Equal(expected, message.StatusCode);
            ResponseModel response = JsonConvert.DeserializeObject<ResponseModel>(message.Content.ReadAsStringAsync().Result);
            return JsonConvert.DeserializeObject<DSCResponseModel>(cryptHelper.Decrypt(response.Response));
        }

        internal static byte[] TwoPagePdf()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                lgpl::iTextSharp.text.Document document = new lgpl::iTextSharp.text.Document(lgpl::iTextSharp.text.PageSize.A4);
                Pdf.PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new lgpl::iTextSharp.text.Paragraph("Page one"));
                document.NewPage();
                document.Add(new lgpl::iTextSharp.text.Paragraph("Page two"));
                document.Close();
                // MemoryStream.ToArray still works after the stream is closed, so document.Close
                // ending the writer does not lose the bytes.
                return stream.ToArray();
            }
        }

        private static void AssertSignedOnEveryPage(string signedPdf, float left)
        {
            Pdf.PdfReader reader = new Pdf.PdfReader(Convert.FromBase64String(signedPdf));
            Pdf.AcroFields fields = reader.AcroFields;
            var names = fields.GetSignatureNames();
            // The first entry of each field position is its page. Sorted pages must be exactly 1
            // and 2, so there is one signature on each page: fields found on pages 2 and 1 sort to
            // {1, 2}.
            Assert.Equal(new float[] { 1, 2 }, names.Select(name => fields.GetFieldPositions(name)[0]).OrderBy(page => page));
            foreach (string name in names)
            {
                float[] position = fields.GetFieldPositions(name);
                // Entries 1 and 2 are the lower-left x and y of the field's first widget.
                Assert.Equal(new float[] { left, 5f }, new[] { position[1], position[2] });
                Pdf.PdfPkcs7 signature = fields.VerifySignature(name);
                // Verify checks the digest over the signed byte ranges and the signature over it.
                Assert.True(signature.Verify(), name + " does not verify");
                Assert.Contains("CN=Test Signer", signature.SigningCertificate.SubjectDN.ToString());
            }
        }
    }
}
