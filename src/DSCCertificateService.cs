/*
 * Runs a local HTTP endpoint that, for each request other than OPTIONS, asks the interactive user
 * to pick a certificate from their personal store and replies with JSON describing it. Start opens
 * the listener and hands a background loop the job of accepting contexts. Each context goes
 * through ProcessRequest synchronously, so the next request waits until the user has closed the
 * selection dialog for the current one. OPTIONS requests get only CORS headers and an empty 200,
 * and any exception in processing becomes a bare 500.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace DSCCertificateWebService
{
    public class DSCCertificateService
    {
        /// <summary>
        /// Bound to one prefix in the constructor. Start and Stop act on this same instance, and
        /// Stop makes IsListening false, which ends the accept loop's condition.
        /// </summary>
        private HttpListener listener;
        public DSCCertificateService()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:23121/DSCCertificateService/");
        }

        public void Start()
        {
            listener.Start();
            Console.WriteLine("DSC Certificate Web Service is running.");
            // The accept loop runs on a thread-pool task, so Start returns at once. Nothing keeps
            // a handle on the returned task.
            Task.Run(() => HandleRequests());
        }
        public void Stop()
        {
            listener.Stop();
            Console.WriteLine("DSC Certificate Web Service has stopped.");
        }
        private async Task HandleRequests()
        {
            // The next context is accepted only after ProcessRequest returns, so requests are
            // handled strictly one after another.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    ProcessRequest(context);
                }
                catch (Exception)
                {
                    // Reached when processing throws. Examples are a null certificate after the
                    // dialog is dismissed, or a name with no CN= piece.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            // Preflight requests get the CORS headers alone, so a browser page can follow up with
            // the real call. No certificate dialog is shown for them.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                context.Response.StatusCode = 200;
                context.Response.OutputStream.Close();
            }
            else
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");

                // Blocks until the user chooses. It returns null if the store is empty or nothing
                // was chosen, which makes the calls below throw and ends in the 500 reply.
                X509Certificate2 certificate = GetDSCCertificateDetails();


                string dscJsondata = Newtonsoft.Json.JsonConvert.SerializeObject(certificate);
                var privateKey = certificate.GetRSAPrivateKey();
                var dscModel = new DSCModel();

                // Takes the issuer's common name by splitting the distinguished name on commas,
                // picking the first piece containing CN=, and keeping the text after its first
                // equals sign. Example: "CN=Example CA, O=Org" gives ["CN=Example CA", " O=Org"],
                // index 0, and the name "Example CA". With no CN= piece, FindIndex gives -1 and
                // the indexing throws.
                string name = certificate.IssuerName.Name;
                string[] values = name.Split(',');
                int cnIndex = Array.FindIndex(values, element => element.Contains("CN="));
                string[] cnParts = values[cnIndex].Split('=');
                string authorityName = cnParts[1];


                dscModel.AuthorityName = authorityName;
                dscModel.PublicKey = certificate.PublicKey.ToString();
                dscModel.SerialNo = certificate.SerialNumber;
                // Day-month-year followed by a 12-hour time and an AM/PM designator, formatted
                // with the current culture.
                dscModel.IssueDate =certificate.NotBefore.ToString("dd-MM-yyyy hh:mm:ss tt");
                dscModel.ExpiryDate = certificate.NotAfter.ToString("dd-MM-yyyy hh:mm:ss tt");

                // Same CN extraction as for the issuer, applied to the subject to get the
                // signatory name.
                string signName = certificate.SubjectName.Name;
                string[] sValues = signName.Split(',');
                int signCnIndex = Array.FindIndex(sValues, element => element.Contains("CN="));
                string[] signCnParts = sValues[signCnIndex].Split('=');
                string signatoryName = signCnParts[1];

                dscModel.SignatoryName = signatoryName;
                // Assigned a second time, so the reply's PublicKey carries the JSON form of the
                // whole certificate rather than the PublicKey.ToString() text set above.
                dscModel.PublicKey = dscJsondata;
                dscModel.privateKey = privateKey;
                string dscSerializedData = Newtonsoft.Json.JsonConvert.SerializeObject(dscModel);

                context.Response.ContentType = "application/json";
                context.Response.StatusCode = 200;

                // Disposing the writer flushes it and closes the response output stream, which
                // completes the reply.
                using (var writer = new StreamWriter(context.Response.OutputStream, System.Text.Encoding.UTF8))
                {
                    writer.Write(dscSerializedData);
                }
            }
        }
        private byte[] SerializeCertificates(X509Certificate2 certificates)
        {
            string serializedData = Newtonsoft.Json.JsonConvert.SerializeObject(certificates);
            return System.Text.Encoding.UTF8.GetBytes(serializedData);
        }

        /// <summary>
        /// Opens the current user's personal (My) store read-only and, if it holds any certificate,
        /// shows the Windows selection dialog limited to one choice. It returns the first selected
        /// item, or null if the store is empty or the dialog is dismissed.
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

      
    }
}
