/*
 * Starts a separate program on another certificate store inside each test and ends it before the
 * test returns. With an empty store, two 500 answers in a row show that the failure does not stop
 * the service. With the expired DSC's store, SignPDF still answers 200 but refuses to sign.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using DSCCertificateWebService;
using Xunit;

namespace DSCSelectorApplication.Tests
{
    // Runs the program with another certificate store than the test DSC's.
    public class OtherStoreTests
    {
        [Fact]
        public void EmptyStoreIsAnsweredAndTheServiceGoesOn()
        {
            // A new, empty folder for each run, named by a GUID so that no earlier store can be in
            // it.
            string emptyStore = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (new ProgramFixture(emptyStore))
            using (HttpClient client = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync("http://localhost:23121/DSCCertificateService/").Result.StatusCode);
                // The repeated request must again get 500 and not a refused connection.
                Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync("http://localhost:23121/DSCCertificateService/").Result.StatusCode);
            }
        }

        [Fact]
        public void SignPDFRefusesAnExpiredDSC()
        {
            // stubs/test-dsc.sh puts the expired DSC there
            string expiredStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "expired-dsc");
            using (new ProgramFixture(expiredStore))
            {
                DSCResponseModel response = EndpointTests.PostEncrypted("SignPDF/", new DSCRequestModel { UnsingedPDF = Convert.ToBase64String(EndpointTests.TwoPagePdf()) }, HttpStatusCode.OK);
                Assert.Equal("DSC Expired", response.DSCReponse);
                Assert.Null(response.SignedContent);
            }
        }
    }
}
