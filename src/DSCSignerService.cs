/*
 * Runs a second local HTTP endpoint that signs a base64 PDF, sent as JSON, with a certificate the
 * interactive user picks from their personal store. ProcessRequest parses the body into a
 * DSCRequestModel and asks for a certificate. It then reports an expired certificate, reports a
 * serial mismatch, or signs through DSCSignPDF (box at the bottom right) or CounterDSCSignPDF (box
 * at the bottom left) according to DSCPosition. Both signing methods add one visible detached CMS
 * signature per page, rewriting a working file once per page. They return a JObject holding
 * DSCReponse and, on success, the base64 signed PDF. Requests are served one at a time, and any
 * uncaught exception becomes a bare 500.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using System.Web.Script.Serialization;


using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;



using Newtonsoft.Json;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json.Linq;

namespace DSCCertificateWebService
{
    public class DSCSignerService
    {
        private HttpListener listener;

        public DSCSignerService()
        {
            listener = new HttpListener();
            // Shares port 23121 with the certificate service. Only the path prefix tells the two
            // listeners apart.
            listener.Prefixes.Add("http://localhost:23121/DSCSignerService/");
        }

        public void Start()
        {
            listener.Start();
            Console.WriteLine("DSC Certificate Web Service is running.");
            Task.Run(() => HandleRequests());
        }
        public void Stop()
        {
            listener.Stop();
            Console.WriteLine("DSC Certificate Web Service has stopped.");
        }
        private async Task HandleRequests()
        {
            while (listener.IsListening)
            {
                // Signing runs synchronously inside this loop, so signing a long multi-page PDF
                // delays the next request.
                var context = await listener.GetContextAsync();
                try
                {
                    ProcessRequest(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                    // Any exception from ProcessRequest becomes a bare 500. Examples are a body
                    // that is not valid JSON, a null request model, or a null certificate.
                    context.Response.Close();
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            // The body is read and parsed before the method is checked, so this work also happens
            // for preflight requests.
            string inputData = new StreamReader(context.Request.InputStream).ReadToEnd();

            DSCRequestModel request = Newtonsoft.Json.JsonConvert.DeserializeObject<DSCRequestModel>(inputData);

            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                context.Response.StatusCode = 200;
                // The preflight reply carries the CORS headers and an empty body.
                context.Response.OutputStream.Close();
            }
            else
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");

                // Shows the selection dialog. A null result (empty store or dialog dismissed)
                // makes the NotAfter access throw, which ends in the 500 reply.
                X509Certificate2 certificate = GetDSCCertificateDetails();

                string responseData = "";
                DSCResponseModel response = new DSCResponseModel();
                // Expiry is judged by calendar date in local time: a certificate whose NotAfter
                // falls today still passes, and only one that ended on an earlier day is refused.
                // This check runs before the serial comparison, so an expired certificate gets
                // this message even when its serial matches.
                if (certificate.NotAfter.Date < DateTime.Now.Date)
                {
                    response = new DSCResponseModel();
                    response.DSCReponse = "DSC Expired";
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // The message is carried as JSON text so that all three branches feed the same
                    // parse below.
                    responseData = serializer.Serialize(response);
                }
                else if (request.SerialNo == certificate.SerialNumber)
                {
                    // Reached only when the request's serial equals SerialNumber under ordinal
                    // comparison, so case and leading zeros must match. Any DSCPosition other than
                    // exactly "Right", null included, selects the bottom-left countersign
                    // placement.
                    if (request.DSCPosition == "Right")
                    {
                        // JObject.ToString renders the JSON built by the signing method, so this
                        // branch also leaves JSON text of a DSCResponseModel in responseData.
                        responseData = DSCSignPDF(certificate, request.UnsingedPDF).ToString();
                    }
                    else
                    {
                        responseData = CounterDSCSignPDF(certificate, request.UnsingedPDF).ToString();
                    }
                }
                else
                {
                    response = new DSCResponseModel();
                    response.DSCReponse = "Invalid DSC details";
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    responseData = serializer.Serialize(response);
                }

                // Parsing into DSCResponseModel and serializing again with Newtonsoft makes every
                // branch reply with compact JSON, whichever serializer produced responseData.
                DSCResponseModel signResult = Newtonsoft.Json.JsonConvert.DeserializeObject<DSCResponseModel>(responseData);

                string serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(signResult);

                context.Response.ContentType = "application/json";
                context.Response.StatusCode = 200;

                using (var writer = new StreamWriter(context.Response.OutputStream, System.Text.Encoding.UTF8))
                {
                    writer.Write(serializedData);
                }
            }
        }

        /// <summary>
        /// Returns the UTF-8 bytes of the certificate's Newtonsoft JSON form.
        /// </summary>
        private byte[] SerializeCertificates(X509Certificate2 certificates)
        {
            string serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(certificates);
            return System.Text.Encoding.UTF8.GetBytes(serializedData);
        }

        /// <summary>
        /// Same store query and single-choice dialog as in DSCCertificateService. It returns null
        /// when nothing is available or chosen.
        /// </summary>
        private X509Certificate2 GetDSCCertificateDetails()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certificates = store.Certificates;

            X509Certificate2 selectedCertificate = null;

            if (certificates.Count > 0)
            {
                // Display a certificate selection dialog to the user
                X509Certificate2Collection selectedCertificates = X509Certificate2UI.SelectFromCollection(
                    certificates, "Select Certificate", "Select a certificate to use", X509SelectionFlag.SingleSelection);

                if (selectedCertificates.Count > 0)
                {
                    // Retrieve the selected certificate
                    selectedCertificate = selectedCertificates[0];
                }
            }

            store.Close();
            return selectedCertificate;
        }

        #region DSC Sign

        /// <summary>
        /// Signs every page of the base64 PDF with one visible signature each, in a 100 by 50 point
        /// box placed 5 points from the right and bottom edges. It works through a GUID-named file
        /// under PDFOutput in the current directory and deletes that file before returning. Page 1
        /// signs the original bytes; each later page re-reads the file, appends a revision and
        /// overwrites the file. The result is DSCReponse "Success" with the base64 result in
        /// SignedContent, or "Failure" alone if anything throws.
        /// </summary>
        public JObject DSCSignPDF(X509Certificate2 certificate, string pdfDoc)
        {
            string serializedData = "";
            var response = new DSCResponseModel();
            string tempFilePath = null;
            try
            {
                // A fresh GUID per call keeps repeated calls from sharing a working file name.
                var signGuid = Guid.NewGuid();
                string tempFile = @"PDFOutput";
                string DSCTempImage = @"Image";

                string currentDirectory = Directory.GetCurrentDirectory();
                string folderPath = Path.Combine(currentDirectory, tempFile);
                tempFilePath = Path.Combine(folderPath, signGuid + ".pdf");
                Directory.CreateDirectory(folderPath);
                // tick.png is resolved against the current working directory, so the Image folder
                // must be there when the process runs.
                string DSCTempImagePath = Path.Combine(currentDirectory, DSCTempImage);

                var parser = new X509CertificateParser();
                // Convert the .NET X509Certificate2 to Bouncy Castle X509Certificate
                X509Certificate2Collection collection = new X509Certificate2Collection(certificate);

                Org.BouncyCastle.X509.X509Certificate[] certificates = new Org.BouncyCastle.X509.X509Certificate[collection.Count];

                for (int i = 0; i < collection.Count; i++)
                {
                    certificates[i] = parser.ReadCertificate(collection[i].RawData);
                }

                // Text that is not valid base64 throws FormatException here, which the catch turns
                // into a Failure reply.
                byte[] pdfBytes = Convert.FromBase64String(pdfDoc);
                // This reader serves the page count and page lookups. Each signing pass opens its
                // own reader over the current bytes.
                PdfReader reader = new PdfReader(pdfBytes);

                float width = 100;
                float height = 50;
                float margin = 5;
                //Add DSC Signer logo for all pages
                for (int PageNumber = 1; PageNumber < reader.NumberOfPages + 1; PageNumber++)
                {
                    // Pages are 1-based, so the loop covers 1 through NumberOfPages. Example: a
                    // 3-page PDF gets three passes and ends with three signatures, one per page.
                    if (PageNumber == 1)
                    {
                        //Stamp the DSC Signer logo
                        using (PdfReader r = new PdfReader(pdfBytes))
                        {
                            using (FileStream fs = new FileStream(tempFilePath, FileMode.Create))
                            {
                                // Without the append flag, this first pass writes the whole
                                // document anew and adds the first signature. The '\0' argument
                                // keeps the PDF version of the input.
                                using (PdfStamper pdfStamper = PdfStamper.CreateSignature(r, fs, '\0'))
                                {
                                    PdfDictionary pg = reader.GetPageN(PageNumber);

                                    int pagecount = r.NumberOfPages;
                                    PdfSignatureAppearance appearance = pdfStamper.SignatureAppearance;
                                    appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                    Image img = Image.GetInstance(DSCTempImagePath + "/tick.png");
                                    appearance.Image = img;

                                    // Formatting to minutes and parsing back drops the seconds, so
                                    // the recorded signing time is truncated to the minute.
                                    // ParseExact with a null provider uses the current culture,
                                    // the same one that formatted the string.
                                    string sigTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                    appearance.SignDate = DateTime.ParseExact(sigTime, "MM/dd/yyyy hh:mm tt", null);

                                    // Helvetica Bold at 6 points for the description text. It is
                                    // set only in this first pass, so later passes use the
                                    // library's default layer-2 font.
                                    BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);
                                    iTextSharp.text.Font font = new iTextSharp.text.Font(baseFont, 6, iTextSharp.text.Font.NORMAL);
                                    appearance.Layer2Font = font;

                                    float pageWidth = r.GetPageSize(PageNumber).Width;
                                    float pageHeight = r.GetPageSize(PageNumber).Height;

                                    // Calculate the x-coordinate of the right bottom corner
                                    float x = pageWidth - width - margin;
                                    float y = margin;

                                    int c = r.NumberOfPages;

                                    // Example: on a page 595 points wide, x = 595 - 100 - 5 = 490
                                    // and y = 5, so the box spans (490,5) to (590,55).
                                    Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                    // A null field name makes the library generate a fresh
                                    // signature field name on each pass, so the fields on
                                    // different pages don't clash.
                                    appearance.SetVisibleSignature(rect, PageNumber, null);

                                    IExternalSignature pks = new CustomExternalSignature(certificate);
                                    // Produces a detached CMS signature through
                                    // CustomExternalSignature with the selected certificate. Size
                                    // 0 lets the library choose the reserved space, and no CRL,
                                    // OCSP or timestamp is embedded. This call completes the
                                    // output written to fs.
                                    MakeSignature.SignDetached(appearance, pks, certificates, null, null, null, 0, CryptoStandard.CMS);

                                }
                                fs.Dispose();
                            }

                            r.Dispose();
                        }
                    }
                    else
                    {
                        //Second time onwards stamping the DSC Signer logo
                        byte[] arrOverlay = System.IO.File.ReadAllBytes(tempFilePath);
                        string tempbase64Str = Convert.ToBase64String(arrOverlay);

                        // The file is loaded fully into memory before the FileStream below
                        // truncates the same path with FileMode.Create. Reading from memory is
                        // what lets one pass read and overwrite a single file.
                        using (MemoryStream memstream = new MemoryStream(arrOverlay))
                        {
                            using (PdfReader r = new PdfReader(memstream))
                            {
                                using (FileStream fs = new FileStream(tempFilePath, FileMode.Create))
                                {
                                    // The append flag writes this signature as an incremental
                                    // update after the existing bytes. This keeps the signatures
                                    // from earlier pages valid, which rewriting the file would
                                    // break.
                                    using (PdfStamper pdfStamper = PdfStamper.CreateSignature(r, fs, '\0', null, true))
                                    {
                                        PdfDictionary pg = reader.GetPageN(PageNumber);

                                        int pagecount = r.NumberOfPages;
                                        PdfSignatureAppearance appearance = pdfStamper.SignatureAppearance;
                                        appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                        Image img = Image.GetInstance(DSCTempImagePath + "/tick.png");
                                        appearance.Image = img;

                                        string sigTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                        appearance.SignDate = DateTime.ParseExact(sigTime, "MM/dd/yyyy hh:mm tt", null);

                                        float pageWidth = r.GetPageSize(PageNumber).Width;
                                        float pageHeight = r.GetPageSize(PageNumber).Height;

                                        // Calculate the x-coordinate of the right bottom corner
                                        float x = pageWidth - width - margin;
                                        float y = margin;

                                        int c = r.NumberOfPages;


                                        Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                        appearance.SetVisibleSignature(rect, PageNumber, null);

                                        IExternalSignature pks = new CustomExternalSignature(certificate);
                                        MakeSignature.SignDetached(appearance, pks, certificates, null, null, null, 0, CryptoStandard.CMS);

                                    }

                                    fs.Dispose();
                                }

                                r.Dispose();
                            }
                        }

                    }
                }

                response.DSCReponse = "Success";
                // After the last pass, the file holds every page's signature. It is read back,
                // base64-encoded into SignedContent and then deleted.
                byte[] arrPDFinfo = System.IO.File.ReadAllBytes(tempFilePath);
                string base64StrDataAfter = Convert.ToBase64String(arrPDFinfo);
                response.SignedContent = base64StrDataAfter;

                // Serialized indented and parsed into a JObject for the caller. ProcessRequest
                // later turns it back into text.
                serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(response, Formatting.Indented);

                File.Delete(tempFilePath);
                JObject json_data = JObject.Parse(serializedData);
                return json_data;
            }
            catch (Exception)
            {
                // Any failure (missing tick.png, bad base64, a signing error) yields DSCReponse
                // "Failure" with no SignedContent, and any partial working file is removed.
                // File.Exists returns false for a null path, so an early failure skips the delete.
                response.DSCReponse = "Failure";
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
                serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(response, Formatting.Indented);
                JObject json_data = JObject.Parse(serializedData);
                return json_data;
            }
        }
        #endregion

        #region DSC Countersign

        /// <summary>
        /// Same per-page signing flow as DSCSignPDF, but the box sits 5 points from the left and
        /// bottom edges. The working file is the fixed path temp under the application's startup
        /// folder, so every call uses the same file. The first pass writes the document anew and
        /// later passes append. The result or Failure comes back in the same JObject shape.
        /// </summary>
        public JObject CounterDSCSignPDF(X509Certificate2 certificate, string pdfDoc)
        {
            string serializedData = "";
            var response = new DSCResponseModel();
            string tempFilePath = null;
            try
            {
                string tempDirectoryPath = "temp";

                // Application.StartupPath is the executable's folder, while tick.png below is
                // looked up under the current working directory. The two differ when the process
                // starts elsewhere.
                tempFilePath = Path.Combine(System.Windows.Forms.Application.StartupPath, tempDirectoryPath);


                var parser = new X509CertificateParser();
                // Convert the .NET X509Certificate2 to Bouncy Castle X509Certificate
                X509Certificate2Collection collection = new X509Certificate2Collection(certificate);

                // Same DER-based conversion as in DSCSignPDF, giving a one-element chain.
                Org.BouncyCastle.X509.X509Certificate[] certificates = new Org.BouncyCastle.X509.X509Certificate[collection.Count];

                for (int i = 0; i < collection.Count; i++)
                {
                    certificates[i] = parser.ReadCertificate(collection[i].RawData);
                }

                byte[] pdfBytes = Convert.FromBase64String(pdfDoc);
                PdfReader reader = new PdfReader(pdfBytes);

                float width = 100;
                float height = 50;
                float margin = 5;
                //Add DSC Signer logo for all pages
                for (int PageNumber = 1; PageNumber < reader.NumberOfPages + 1; PageNumber++)
                {
                    // The first page signs the decoded input bytes, and every later page re-signs
                    // the file written by the pass before it.
                    if (PageNumber == 1)
                    {
                        //Stamp the DSC Signer logo
                        using (PdfReader r = new PdfReader(pdfBytes))
                        {
                            // FileMode.Create creates the file at the fixed temp path, or
                            // truncates whatever a previous call left there.
                            using (FileStream fs = new FileStream(tempFilePath, FileMode.Create))
                            {
                                using (PdfStamper pdfStamper = PdfStamper.CreateSignature(r, fs, '\0'))
                                {
                                    PdfDictionary pg = reader.GetPageN(PageNumber);

                                    int pagecount = r.NumberOfPages;
                                    PdfSignatureAppearance appearance = pdfStamper.SignatureAppearance;
                                    appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                    // Builds the path to Image/tick.png under the working
                                    // directory, the same file DSCSignPDF loads.
                                    Image img = Image.GetInstance(Path.Combine(Directory.GetCurrentDirectory(), "Image", "tick.png"));
                                    appearance.Image = img;

                                    string sigTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                    appearance.SignDate = DateTime.ParseExact(sigTime, "MM/dd/yyyy hh:mm tt", null);

                                    BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);
                                    iTextSharp.text.Font font = new iTextSharp.text.Font(baseFont, 6, iTextSharp.text.Font.NORMAL);
                                    appearance.Layer2Font = font;

                                    float pageWidth = r.GetPageSize(r.NumberOfPages).Width;
                                    float pageHeight = r.GetPageSize(r.NumberOfPages).Height;

                                    // Calculate the x-coordinate of the left bottom corner
                                    float x = margin;
                                    float y = margin;

                                    int c = r.NumberOfPages;

                                    // The placement needs no page size: x and y both equal the
                                    // margin, so the box spans (5,5) to (105,55) on every page,
                                    // whatever its size.
                                    Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                    appearance.SetVisibleSignature(rect, PageNumber, null);

                                    IExternalSignature pks = new CustomExternalSignature(certificate);
                                    MakeSignature.SignDetached(appearance, pks, certificates, null, null, null, 0, CryptoStandard.CMS);

                                }
                                fs.Dispose();
                            }

                            r.Dispose();
                        }
                    }
                    else
                    {
                        //Second time onwards stamping the DSC Signer logo
                        byte[] arrOverlay = System.IO.File.ReadAllBytes(tempFilePath);
                        string tempbase64Str = Convert.ToBase64String(arrOverlay);

                        // As in DSCSignPDF, the file is held in memory so the same path can be
                        // overwritten in this pass.
                        using (MemoryStream memstream = new MemoryStream(arrOverlay))
                        {
                            using (PdfReader r = new PdfReader(memstream))
                            {
                                using (FileStream fs = new FileStream(tempFilePath, FileMode.Create))
                                {
                                    // Appending keeps the signatures already in the file, from the
                                    // first pass and from every earlier page.
                                    using (PdfStamper pdfStamper = PdfStamper.CreateSignature(r, fs, '\0', null, true))
                                    {
                                        PdfDictionary pg = reader.GetPageN(PageNumber);

                                        int pagecount = r.NumberOfPages;
                                        PdfSignatureAppearance appearance = pdfStamper.SignatureAppearance;
                                        appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                        Image img = Image.GetInstance(Path.Combine(Directory.GetCurrentDirectory(), "Image", "tick.png"));
                                        appearance.Image = img;

                                        string sigTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                        appearance.SignDate = DateTime.ParseExact(sigTime, "MM/dd/yyyy hh:mm tt", null);

                                        float pageWidth = r.GetPageSize(r.NumberOfPages).Width;
                                        float pageHeight = r.GetPageSize(r.NumberOfPages).Height;

                                        // Calculate the x-coordinate of the left bottom corner
                                        float x = margin;
                                        float y = margin;

                                        int c = r.NumberOfPages;


                                        Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                        appearance.SetVisibleSignature(rect, PageNumber, null);

                                        IExternalSignature pks = new CustomExternalSignature(certificate);
                                        MakeSignature.SignDetached(appearance, pks, certificates, null, null, null, 0, CryptoStandard.CMS);

                                    }

                                    fs.Dispose();
                                }

                                r.Dispose();
                            }
                        }

                    }
                }

                response.DSCReponse = "Success";
                // The file left by the last pass holds all the page signatures. It is returned
                // base64-encoded and then deleted.
                byte[] arrPDFinfo = System.IO.File.ReadAllBytes(tempFilePath);
                string base64StrDataAfter = Convert.ToBase64String(arrPDFinfo);
                response.SignedContent = base64StrDataAfter;

                serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(response, Formatting.Indented);

                File.Delete(tempFilePath);
                JObject json_data = JObject.Parse(serializedData);
                return json_data;
            }
            catch (Exception)
            {
                // Failure handling matches DSCSignPDF: DSCReponse "Failure", no content, and the
                // working file removed if it exists.
                response.DSCReponse = "Failure";
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
                serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(response, Formatting.Indented);
                JObject json_data = JObject.Parse(serializedData);
                return json_data;

            }
        }
        #endregion

    }
}
