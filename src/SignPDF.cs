/*
 * Runs a local HTTP endpoint that takes an encrypted JSON request carrying a base64 PDF, signs
 * every page with a certificate obtained from CryptHelper, and returns the signed PDF inside an
 * encrypted JSON reply. Start opens the listener and hands off to a background loop that takes one
 * request at a time and passes it to ProcessRequest. Stop closes the listener, which ends that
 * loop. ProcessRequest decrypts and parses the body, checks the certificate's expiry and calls
 * DSCSignPDF, whose JObject result is re-serialized, encrypted and written back. DSCSignPDF stages
 * the PDF in a GUID-named file, adds one visible detached CMS signature per page in successive
 * append-mode passes, then reads and deletes that file.
 */
using DSCSelectorApplication;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace DSCCertificateWebService
{
    /// <summary>
    /// Holds one HttpListener bound in the constructor and one CryptHelper shared by every request,
    /// for decrypting input, encrypting replies and fetching the signing certificate.
    /// </summary>
    public class SignPDF
    {

        /// <summary>
        /// Created with its prefix in the constructor and shared by Start, Stop and the request
        /// loop.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Public and shared across requests. The loop below handles requests one at a time, so
        /// this class never uses it from two requests at once.
        /// </summary>
        public CryptHelper cryptHelper = new CryptHelper();

        public SignPDF()
        {
            listener = new HttpListener();
            // Only requests whose URL falls under this prefix (localhost, port 23121, path
            // /SignPDF/) reach the listener. HttpListener requires a prefix to end with a slash.
            listener.Prefixes.Add("http://localhost:23121/SignPDF/");
        }

        public void Start()
        {
            // The listener must be started before the loop begins, because the loop exits as soon
            // as IsListening is false.
            listener.Start();
            Console.WriteLine("DSC Certificate Web Service is running.");
            // Task.Run returns at once, so Start does not block. The task is neither awaited nor
            // stored, so an exception escaping HandleRequests is not observed by Start.
            Task.Run(() => HandleRequests());
        }

        public void Stop()
        {
            // Once stopped, IsListening turns false and a pending GetContextAsync fails, so the
            // request loop ends.
            listener.Stop();
            Console.WriteLine("DSC Certificate Web Service has stopped.");
        }

        private async Task HandleRequests()
        {
            // Requests are served one after another. ProcessRequest runs to completion before the
            // next GetContextAsync, so one slow signing job delays every request queued behind it.
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                try
                {
                    ProcessRequest(context);
                }
                catch (Exception)
                {
                    // Any exception from ProcessRequest becomes a bare 500 with no body, and CORS
                    // headers already added stay on the response. An empty body is one such case:
                    // it deserializes to null and fails on reading InputRequest.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "OPTIONS")
            {
                // Address CORS preflight requests

                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                context.Response.StatusCode = 200;
                // Closing the output stream sends the empty 200 reply that completes the
                // preflight.
                context.Response.OutputStream.Close();
            }
            else
            {
                // The real response also needs these headers, or the browser withholds the reply
                // from the calling page even though it was processed.
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");

                string jsonString;

                // StreamReader decodes as UTF-8 by default, whatever charset the client declares.
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    jsonString = reader.ReadToEnd();
                }

                DSCResponseModel dSCResponse = new DSCResponseModel();

                // The outer envelope carries only InputRequest, an encrypted string. Its decrypted
                // text is itself JSON, parsed below as DSCRequestModel.
                RequestModel requestmodel = JsonConvert.DeserializeObject<RequestModel>(jsonString);
                string requestdata = cryptHelper.Decrypt(requestmodel.InputRequest);

                string responseString = "";
                string outputString = "";
                ResponseModel responsemodel = new ResponseModel();
                string dsigfailureencryptedresponse = "";

                // An empty or whitespace result from Decrypt counts as a bad payload. The reply is
                // a 400 carrying a Failure model that is encrypted and wrapped in ResponseModel
                // exactly like a normal reply, so the client decodes both paths the same way.
                if (String.IsNullOrEmpty(requestdata) || String.IsNullOrWhiteSpace(requestdata))
                {
                    responseString = "Invalid encrypted file";
                    dSCResponse.DSCReponse = responseString;
                    dSCResponse.Status = "Failure";
                    outputString = JsonConvert.SerializeObject(dSCResponse);

                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 400;
                    responsemodel.Response = cryptHelper.Encrypt(outputString);
                    dsigfailureencryptedresponse = JsonConvert.SerializeObject(responsemodel);
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                    {
                        writer.Write(dsigfailureencryptedresponse);
                    }
                    return;
                }


                // UnsingedPDF from this model is the base64 PDF handed to DSCSignPDF.
                DSCRequestModel request = JsonConvert.DeserializeObject<DSCRequestModel>(requestdata);

                // The signing certificate is fetched from CryptHelper on every request and never
                // taken from the request body.
                X509Certificate2 certificate = cryptHelper.GetDSCCertificateDetails();
                string response = "";
                dSCResponse = new DSCResponseModel();
                // Only the calendar dates are compared, and the test is strictly less-than. A
                // certificate whose NotAfter falls on today is therefore still used. One that
                // ended before today yields 'DSC Expired' without setting Status and without any
                // signing.
                if (certificate.NotAfter.Date < DateTime.Now.Date)
                {
                    dSCResponse = new DSCResponseModel();
                    dSCResponse.DSCReponse = "DSC Expired";
                    // Both branches produce JSON text, so the Newtonsoft parse below handles the
                    // expiry message and the signing result alike.
                    response = new JavaScriptSerializer().Serialize(dSCResponse);
                }
                else
                {
                    response = DSCSignPDF(certificate, request.UnsingedPDF).ToString();
                }
                // The round trip through DSCResponseModel keeps only the properties that model
                // declares and re-serializes them unindented before encryption.
                DSCResponseModel signResult = JsonConvert.DeserializeObject<DSCResponseModel>(response);
                responseString = JsonConvert.SerializeObject(signResult);

                context.Response.ContentType = "application/json";
                // The status is 200 for a successful signing, a signing Failure and 'DSC Expired'
                // alike. Clients must read DSCReponse or Status inside the decrypted payload to
                // tell them apart.
                context.Response.StatusCode = 200;
                ResponseModel newresponsemodel = new ResponseModel();
                newresponsemodel.Response = cryptHelper.Encrypt(responseString);
                outputString = JsonConvert.SerializeObject(newresponsemodel);
                // Disposing the writer flushes it and closes the response stream, which completes
                // the reply.
                using (StreamWriter writer = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                {
                    writer.Write(outputString);
                }

            }
        }
        /// <summary>
        /// Serializes the certificate's public properties with Newtonsoft's default reflection and
        /// returns that JSON as UTF-8 bytes.
        /// </summary>
        private byte[] SerializeCertificates(X509Certificate2 certificates)
        {
            string jsonString = JsonConvert.SerializeObject(certificates);
            return Encoding.UTF8.GetBytes(jsonString);
        }
        /// <summary>
        /// On success, returns a JObject with DSCReponse and Status set to 'Success', plus
        /// SignedContent (the signed PDF in base64) and DSCSignature. Any exception anywhere
        /// instead yields a JObject with DSCReponse and Status set to 'Failure'.
        /// </summary>
        public JObject DSCSignPDF(X509Certificate2 certificate, string pdfDoc)
        {
            string outputString = "";
            DSCResponseModel dSCResponse = new DSCResponseModel();
            // Overwritten on every page's pass, so the value returned is the signature captured
            // while signing the last page.
            string actualSignature = "";
            // Declared outside the try so the catch can delete a partly written file. It stays
            // null if an exception occurs before the path is built, and File.Exists returns false
            // for null.
            string outputPath = null;
            try
            {
                // A fresh GUID per call gives each request its own file in PDFOutput, so
                // concurrent or repeated calls never share a staging file.
                Guid signGuid = Guid.NewGuid();
                string outputFile = "PDFOutput";
                string imageFile = "Image";
                // Both folders are resolved from the process's current directory, not the
                // executable's folder. The tick image must therefore sit under Image relative to
                // wherever the process was started.
                string currentDirectory = Directory.GetCurrentDirectory();
                string folderPath = Path.Combine(currentDirectory, outputFile);
                string imageFilePath = Path.Combine(currentDirectory, imageFile);

                string outputFileName = signGuid.ToString() + ".pdf";
                outputPath = System.IO.Path.Combine(folderPath, outputFileName);
                Directory.CreateDirectory(folderPath);

                // Parse certificate chain
                X509CertificateParser parser = new X509CertificateParser();
                // The collection holds only this one certificate, so the chain passed to the
                // signer has a single entry and no issuer certificates.
                X509Certificate2Collection certs = new X509Certificate2Collection(certificate);
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[certs.Count];
                for (int i = 0; i < certs.Count; i++)
                {
                    chain[i] = parser.ReadCertificate(certs[i].RawData);
                }


                // Invalid base64 throws FormatException here, which the outer catch turns into a
                // Failure result.
                byte[] pdfBytes = Convert.FromBase64String(pdfDoc);
                // This reader supplies the page count that drives the loop. Each signing pass
                // opens its own reader.
                using (PdfReader pdfReader = new PdfReader(pdfBytes))
                {
                    // Size of the signature box and its gap from the page edges, in PDF points: a
                    // 100 by 50 box placed 5 points from the right and bottom edges.
                    float width = 100;
                    float height = 50;
                    float margin = 5;
                    // Pages are numbered from 1. Page 1 is signed from the original bytes. Each
                    // later page re-reads the file written by the previous pass and adds one more
                    // signature, so a 3-page PDF goes through three passes and ends with three
                    // signatures. If no pages are reported, no file is written and reading it
                    // afterwards throws, giving Failure.
                    for (int i = 1; i < pdfReader.NumberOfPages + 1; i++)
                    {
                        if (i == 1)
                        {
                            try
                            {
                                if (pdfBytes == null || pdfBytes.Length == 0)
                                    throw new ArgumentException("PDF byte array is null or empty.");
                                if (string.IsNullOrEmpty(outputPath))
                                    throw new ArgumentException("Output file path is null or empty.");

                                // Validate the image file path
                                string imagePath = Path.Combine(imageFilePath, "tick.png");
                                // A missing tick.png aborts the whole call with Failure before any
                                // output file is created.
                                if (!File.Exists(imagePath))
                                    throw new FileNotFoundException("Tick image not found.", imagePath);

                                using (PdfReader reader = new PdfReader(pdfBytes))
                                {
                                    using (FileStream stream = new FileStream(outputPath, FileMode.Create))
                                    {
                                        try
                                        {
                                            // The final true selects append mode, so the signature
                                            // is written as an incremental update after the
                                            // existing bytes. '\0' keeps the PDF version
                                            // unchanged, and null means no temporary file is used.
                                            using (PdfStamper stamper = PdfStamper.CreateSignature(reader, stream, '\0', null, true))
                                            {
                                                int pageCount = reader.NumberOfPages;

                                                // Validate the page number
                                                if (i < 1 || i > pageCount)
                                                    throw new ArgumentOutOfRangeException("i", $"Page number {i} is out of bounds. PDF has {pageCount} pages.");

                                                PdfDictionary page = reader.GetPageN(i);
                                                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                                                // DESCRIPTION mode draws the text description in the
                                                // field. The tick image assigned next becomes the
                                                // field's background behind that text.
                                                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                                // Add the image
                                                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(imagePath);
                                                sap.Image = img;

                                                // Set the signing date
                                                string formattedDate = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                                // Formatting to the minute and parsing back drops
                                                // seconds and fractions, so 3:47:29 PM is recorded
                                                // as 3:47:00 PM. Both calls use the current culture,
                                                // so the AM/PM text round-trips.
                                                sap.SignDate = DateTime.ParseExact(formattedDate, "MM/dd/yyyy hh:mm tt", null);
                                                // Non-embedded Helvetica Bold at size 6 is used for
                                                // the description text on page 1 only. The bold
                                                // comes from the base font, hence the NORMAL style.
                                                BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                                                Font font = new Font(baseFont, 6, Font.NORMAL);
                                                sap.Layer2Font = font;
                                                // Set the signature position on the page
                                                float pageWidth = reader.GetPageSize(i).Width;
                                                float pageHeight = reader.GetPageSize(i).Height;
                                                // Places the box at the bottom-right corner. On a
                                                // 612-point-wide page, x = 612 - 100 - 5 = 507, so
                                                // the rectangle runs from (507, 5) to (607, 55).
                                                float x = pageWidth - width - margin; ; // Calculate X-coordinate for the signature field
                                                float y = margin; // Calculate Y-coordinate for the signature field

                                                // Create the signature field
                                                Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                                // A null field name lets iText generate a new
                                                // signature field name on each pass, so the per-page
                                                // signature fields do not collide.
                                                sap.SetVisibleSignature(rect, i, null); // Set the signature position and size

                                                // Create the signature using the custom signing mechanism
                                                CustomExternalSignature signature = new CustomExternalSignature(certificate);

                                                // Sign the document with the certificate chain
                                                MakeSignature.SignDetached(sap, signature, chain, null, null, null, 0, CryptoStandard.CMS);

                                                // SignDetached hashes the document, calls the custom
                                                // signature to sign the hash, embeds the CMS
                                                // container and writes the result to the stream. The
                                                // nulls mean no CRL, OCSP or timestamp data, and 0
                                                // lets iText pick the reserved size.
                                                // CapturedSignature is read only after that call has
                                                // run.
                                                actualSignature = Convert.ToBase64String(signature.CapturedSignature);

                                            }
                                        }
                                        catch (Exception e1)
                                        {
                                            throw e1;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The message is logged and the exception rethrown, so the outer
                                // catch still returns Failure and removes the partial file.
                                Console.WriteLine("Error signing PDF: " + ex.Message);
                                throw;
                            }
                        }
                        else
                        {
                            // The whole file from the previous pass is loaded into memory first,
                            // because the same path is then reopened with FileMode.Create, which
                            // truncates it.
                            byte[] existingPdfBytes = File.ReadAllBytes(outputPath);
                            string base64String = Convert.ToBase64String(existingPdfBytes);

                            using (MemoryStream memoryStream = new MemoryStream(existingPdfBytes))
                            using (PdfReader reader = new PdfReader(memoryStream))
                            {
                                using (FileStream stream1 = new FileStream(outputPath, FileMode.Create))
                                {
                                    // Append mode keeps the earlier signatures intact. The new one
                                    // is added after the bytes those signatures cover instead of
                                    // rewriting the file.
                                    using (PdfStamper stamper = PdfStamper.CreateSignature(reader, stream1, '\0', null, true))
                                    {

                                        PdfDictionary page = pdfReader.GetPageN(i);
                                        int totalPages = reader.NumberOfPages;
                                        PdfSignatureAppearance sap = stamper.SignatureAppearance;
                                        sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                        // Add the image
                                        iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(imageFilePath + "/tick.png");
                                        // The tick image is the same one whose existence was
                                        // checked on page 1.
                                        sap.Image = img;


                                        // Set the signing date
                                        string formattedDate = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                        // Same minute-level truncation as on page 1. Unlike page
                                        // 1, no Layer2Font is set, so text on later pages keeps
                                        // the appearance's default font.
                                        sap.SignDate = DateTime.ParseExact(formattedDate, "MM/dd/yyyy hh:mm tt", null);



                                        // Set the signature position on the page
                                        float pageWidth = reader.GetPageSize(i).Width;
                                        float pageHeight = reader.GetPageSize(i).Height;
                                        // Uses this page's own width, so pages of different sizes
                                        // each get the box at their own bottom-right corner.
                                        float x = pageWidth - width - margin; ; // Calculate X-coordinate for the signature field
                                        float y = margin;     // Position: Bottom

                                        int npages = reader.NumberOfPages;
                                        Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                        sap.SetVisibleSignature(rect, i, null); // Set the signature position and size

                                        // Create the signature using the custom signing mechanism
                                        CustomExternalSignature signature = new CustomExternalSignature(certificate);

                                        // Sign the document with the certificate chain
                                        MakeSignature.SignDetached(sap, signature, chain, null, null, null, 0, CryptoStandard.CMS);
                                        // After this pass the stamper closes and writes the file
                                        // that the next page's pass will read back.
                                        actualSignature = Convert.ToBase64String(signature.CapturedSignature);
                                    }
                                    stream1.Dispose();
                                }
                                reader.Dispose();
                            }
                        }
                    }



                }
                // Reached only when every page was signed. The file now holds the original bytes
                // plus one incremental signature per page.
                dSCResponse.DSCReponse = "Success";
                dSCResponse.Status = "Success";
                // Read the PDF file into a byte array
                byte[] fileBytes = File.ReadAllBytes(outputPath);

                // Convert the byte array to a base64 string
                string base64String1 = Convert.ToBase64String(fileBytes);
                dSCResponse.SignedContent = base64String1;
                dSCResponse.DSCSignature = actualSignature;
                outputString = JsonConvert.SerializeObject(dSCResponse, Formatting.Indented);
                // The staging file is deleted once its bytes are in the response, so nothing stays
                // in PDFOutput after a successful call.
                File.Delete(outputPath);


                // The indented formatting does not carry into the JObject. ProcessRequest later
                // turns this object back into text.
                JObject json1 = JObject.Parse(outputString);

                return json1;
            }
            catch (Exception)
            {
                // Any exception from any page, such as a missing image or bad base64, lands here.
                // The partial file is removed, and only DSCReponse and Status are assigned, so
                // SignedContent and DSCSignature are left unset.
                dSCResponse.DSCReponse = "Failure";
                dSCResponse.Status = "Failure";
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                outputString = JsonConvert.SerializeObject(dSCResponse, Formatting.Indented);
                JObject json1 = JObject.Parse(outputString);

                return json1;
            }
        }
        #region currently not using

        /// <summary>
        /// Follows the same per-page pattern as DSCSignPDF but places each box at the bottom-left
        /// corner. It stamps without the append argument and returns only DSCReponse and
        /// SignedContent.
        /// </summary>
        public JObject CounterDSCSignPDF(X509Certificate2 certificate, string pdfDoc)
        {
            DSCResponseModel dSCResponse = new DSCResponseModel();
            try
            {
                // A single 'temp' path under the Windows Forms startup folder is shared by every
                // call rather than made unique per request.
                string outputFile = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "temp");

                // Parse certificate chain
                X509CertificateParser parser = new X509CertificateParser();
                // As in DSCSignPDF, the chain holds just the given certificate.
                X509Certificate2Collection certs = new X509Certificate2Collection(certificate);
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[certs.Count];
                for (int i = 0; i < certs.Count; i++)
                {
                    chain[i] = parser.ReadCertificate(certs[i].RawData);
                }
                if (!Directory.Exists(outputFile))
                {
                    Directory.CreateDirectory(outputFile);
                }


                byte[] pdfBytes = Convert.FromBase64String(pdfDoc);
                using (PdfReader pdfReader = new PdfReader(pdfBytes))
                {
                    float width = 100;
                    float height = 50;
                    float margin = 5;
                    for (int i = 1; i < pdfReader.NumberOfPages + 1; i++)
                    {
                        if (i == 1)
                        {
                            // This CreateSignature overload takes no append flag, unlike the calls
                            // in DSCSignPDF.
                            using (PdfReader reader = new PdfReader(pdfBytes))
                            using (FileStream stream = new FileStream(outputFile, FileMode.Create))
                            using (PdfStamper stamper = PdfStamper.CreateSignature(reader, stream, '\0'))
                            {

                                PdfDictionary page = pdfReader.GetPageN(i);
                                int totalPages = reader.NumberOfPages;
                                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                // Add the image
                                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(outputFile + "/tick.png");
                                sap.Image = img;

                                // Set the signing date
                                string formattedDate = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                sap.SignDate = DateTime.ParseExact(formattedDate, "MM/dd/yyyy hh:mm tt", null);
                                BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                                Font font = new Font(baseFont, 6, Font.NORMAL);
                                sap.Layer2Font = font;
                                // Set the signature position on the page
                                float pageWidth = reader.GetPageSize(reader.NumberOfPages).Width;
                                // Page size is read from the last page while the field goes on
                                // page i. With x and y both equal to margin, the box spans (5, 5)
                                // to (105, 55) at the bottom-left.
                                float pageHeight = reader.GetPageSize(reader.NumberOfPages).Height;
                                float x = margin; ; // Calculate X-coordinate for the signature field
                                float y = margin;     // Position: Bottom

                                int npages = reader.NumberOfPages;
                                Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                sap.SetVisibleSignature(rect, i, null); // Set the signature position and size

                                // Create the signature using the custom signing mechanism
                                IExternalSignature signature = new CustomExternalSignature(certificate);

                                // Sign the document with the certificate chain
                                MakeSignature.SignDetached(sap, signature, chain, null, null, null, 0, CryptoStandard.CMS);

                            }
                        }
                        else
                        {
                            // The previous pass's output is read fully before the same path is
                            // reopened with FileMode.Create and truncated.
                            byte[] existingPdfBytes = File.ReadAllBytes(outputFile);
                            string base64String = Convert.ToBase64String(existingPdfBytes);

                            using (MemoryStream memoryStream = new MemoryStream(existingPdfBytes))
                            using (PdfReader reader = new PdfReader(memoryStream))
                            using (FileStream stream1 = new FileStream(outputFile, FileMode.Create))
                            using (PdfStamper stamper = PdfStamper.CreateSignature(reader, stream1, '\0'))
                            {

                                PdfDictionary page = pdfReader.GetPageN(i);
                                int totalPages = reader.NumberOfPages;
                                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                                sap.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                                // Add the image
                                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(outputFile + "/tick.png");
                                sap.Image = img;


                                // Set the signing date
                                string formattedDate = DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
                                sap.SignDate = DateTime.ParseExact(formattedDate, "MM/dd/yyyy hh:mm tt", null);



                                // Set the signature position on the page
                                float pageWidth = reader.GetPageSize(reader.NumberOfPages).Width;
                                float pageHeight = reader.GetPageSize(reader.NumberOfPages).Height;
                                float x = margin; ; // Calculate X-coordinate for the signature field
                                float y = margin;     // Position: Bottom

                                int npages = reader.NumberOfPages;
                                Rectangle rect = new Rectangle(x, y, x + width, y + height);
                                sap.SetVisibleSignature(rect, i, null); // Set the signature position and size

                                // Create the signature using the custom signing mechanism
                                IExternalSignature signature = new CustomExternalSignature(certificate);

                                // Sign the document with the certificate chain
                                MakeSignature.SignDetached(sap, signature, chain, null, null, null, 0, CryptoStandard.CMS);
                            }
                        }
                    }



                }
                // Status and DSCSignature are not set here, unlike the success result of
                // DSCSignPDF.
                dSCResponse.DSCReponse = "Success";
                // Read the PDF file into a byte array
                byte[] fileBytes = File.ReadAllBytes(outputFile);

                // Convert the byte array to a base64 string
                string base64String1 = Convert.ToBase64String(fileBytes);
                dSCResponse.SignedContent = base64String1;
                string outputString = JsonConvert.SerializeObject(dSCResponse, Formatting.Indented);
                // The shared temp path is removed after its contents are copied into
                // SignedContent.
                File.Delete(outputFile);


                JObject json1 = JObject.Parse(outputString);

                return json1;
            }
            catch (Exception)
            {
                // The failure result sets only DSCReponse, and no file written before the error is
                // removed.
                dSCResponse.DSCReponse = "Failure";
                string outputString = JsonConvert.SerializeObject(dSCResponse, Formatting.Indented);
                JObject json1 = JObject.Parse(outputString);

                return json1;
            }
        }
        #endregion

    }
}
