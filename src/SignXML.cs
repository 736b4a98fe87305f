/*
 * Runs the same encrypted request and response flow as the text signer, but under the /SignXML/
 * prefix. The decrypted payload is an XML document, which is returned with an enveloped XML-DSig
 * signature added. The prefixes differ, so both listeners can share port 23121. ProcessRequest
 * checks the certificate's key, DigitalSignXml builds the signature with SHA-256 digest and
 * signing, and the signed document travels back in the encrypted reply. Start has to be called
 * before any request is served.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using DSCSelectorApplication;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace DSCCertificateWebService
{
    public class SignXML
    {
        /// <summary>
        /// Registered with the /SignXML/ prefix in the constructor and not started until Start is
        /// called.
        /// </summary>
        private HttpListener listener;
        public CryptHelper cryptHelper = new CryptHelper();
        public SignXML()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:23121/SignXML/");
        }

        public void Start()
        {
            listener.Start();
            Console.WriteLine("DSC Certificate Web Service is running.");
            // Start returns without waiting. The loop runs on the thread pool until the listener
            // stops listening.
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
                var context = await listener.GetContextAsync();
                try
                {
                    // Exceptions rethrown by ProcessRequest or DigitalSignXml reach this catch and
                    // become a 500.
                    ProcessRequest(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                // Preflight requests get only the CORS headers and an empty 200 body.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                    context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                    context.Response.StatusCode = 200;
                    context.Response.OutputStream.Close();
                    return;
                }
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");

                string requestData = new StreamReader(context.Request.InputStream).ReadToEnd();

                DSCResponseModel dSCResponse = new DSCResponseModel();
                RequestModel request = JsonConvert.DeserializeObject<RequestModel>(requestData);
                // An empty or whitespace result from Decrypt gives the "Invalid encrypted file"
                // reply with status 400.
                string decryptedString = cryptHelper.Decrypt(request.InputRequest);
                string DSCResponsemsg = "";
                if (string.IsNullOrEmpty(decryptedString) || string.IsNullOrWhiteSpace(decryptedString))
                {
                    DSCResponsemsg = "Invalid encrypted file";
                    dSCResponse.DSCReponse = DSCResponsemsg;
                    dSCResponse.Status = "Failure";
                    string responsejsondata = JsonConvert.SerializeObject(dSCResponse);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 400;
                    ResponseModel Response = new ResponseModel();
                    Response.Response = cryptHelper.Encrypt(responsejsondata);
                    string responsedata = JsonConvert.SerializeObject(Response);
                    using (var responseWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                    {
                        responseWriter.Write(responsedata);
                    }
                    return;
                }

                DSCRequestModel dscRequest = JsonConvert.DeserializeObject<DSCRequestModel>(decryptedString);
                X509Certificate2 certPFX = cryptHelper.GetDSCCertificateDetails();
                // This check still requires a CryptoServiceProvider RSA key, even though
                // DigitalSignXml itself signs through GetRSAPrivateKey.
                RSACryptoServiceProvider csp = certPFX.PrivateKey as RSACryptoServiceProvider;
                if (csp != null)
                {
                    DSCResponsemsg = DigitalSignXml(dscRequest.StringBodyContent, certPFX);
                    if (!string.IsNullOrEmpty(DSCResponsemsg) && !string.IsNullOrWhiteSpace(DSCResponsemsg))
                    {
                        // Unlike the text signer, the signed XML goes in SignedContent, and
                        // DSCReponse carries only a fixed message.
                        dSCResponse.SignedContent = DSCResponsemsg;
                        dSCResponse.DSCReponse = "Signed Successfully";
                        dSCResponse.Status = "Success";
                        string responsejsondata = JsonConvert.SerializeObject(dSCResponse);
                        context.Response.ContentType = "application/json";
                        context.Response.StatusCode = 200;
                        ResponseModel Response = new ResponseModel();
                        Response.Response = cryptHelper.Encrypt(responsejsondata);
                        string responsedata = JsonConvert.SerializeObject(Response);
                        // The writer closes the output stream when disposed, which ends the
                        // response, so the headers and status must already be set.
                        using (var responseWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                        {
                            responseWriter.Write(responsedata);
                        }
                    }
                    else
                    {
                        DSCResponsemsg = "Failure to Sign";
                        dSCResponse.DSCReponse = DSCResponsemsg;
                        dSCResponse.Status = "Failure";
                        string responsejsondata = JsonConvert.SerializeObject(dSCResponse);
                        context.Response.ContentType = "application/json";
                        context.Response.StatusCode = 400;
                        ResponseModel Response = new ResponseModel();
                        Response.Response = cryptHelper.Encrypt(responsejsondata);
                        string responsedata = JsonConvert.SerializeObject(Response);
                        using (var responseWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                        {
                            responseWriter.Write(responsedata);
                        }
                    }
                }
                else
                {
                    DSCResponsemsg = "Invalid DSC";
                    dSCResponse.DSCReponse = DSCResponsemsg;
                    dSCResponse.Status = "Failure";
                    string responsejsondata = JsonConvert.SerializeObject(dSCResponse);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 400;
                    ResponseModel Response = new ResponseModel();
                    Response.Response = cryptHelper.Encrypt(responsejsondata);
                    string responsedata = JsonConvert.SerializeObject(Response);
                    using (var responseWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                    {
                        responseWriter.Write(responsedata);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        private byte[] SerializeCertificates(X509Certificate2 certificates)
        {
            string jsonData = JsonConvert.SerializeObject(certificates);
            return Encoding.UTF8.GetBytes(jsonData);
        }

        /// <summary>
        /// This method is public and static, so it can sign XML without a running listener. It
        /// throws on XML that does not parse and on a certificate that has no private key.
        /// </summary>
        public static string DigitalSignXml(string xmlContent, X509Certificate2 certPFX)
        {
            try
            {
                var PublicKey = "Public key of certificate";
                // Need to add type of XmlDsigC14NTransform.
                CryptoConfig.AddAlgorithm(typeof(XmlDsigC14NTransform), "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
                // Load the XML document
                XmlDocument xmlDoc = new XmlDocument();
                // A default XmlReader prohibits DTDs, so input with a DOCTYPE throws. XmlDocument
                // does not preserve whitespace by default, so the signature covers the document as
                // loaded, and only the returned string verifies.
                using (XmlReader reader = XmlReader.Create(new StringReader(xmlContent)))
                {
                    xmlDoc.Load(reader);
                }

                // ProcessRequest has already rejected keyless certificates, so this check matters
                // mainly for direct callers.
                if (certPFX.PrivateKey == null)
                {
                    throw new Exception("The certificate does not contain a private key.");
                }

                // Create the SignedXml object and sign the XML document
                SignedXml signedXml = new SignedXml(xmlDoc)
                {
                    SigningKey = certPFX.GetRSAPrivateKey()
                };

                // Both the signature method and the reference digest are set to SHA-256 instead of
                // relying on library defaults.
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                // Create a reference to the entire document
                Reference reference = new Reference
                {
                    Uri = ""
                };
                // An empty Uri references the whole containing document.
                reference.DigestMethod = EncryptedXml.XmlEncSHA256Url; // SHA256
                // The enveloped transform removes the Signature element before digesting, so
                // appending the signature afterwards does not change the digest. It must come
                // before canonicalization.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);

                // Include the public key of the certificate in the signature
                KeyInfo keyInfo = new KeyInfo();
                RSA pvtKey = certPFX.GetRSAPrivateKey();
                // RSAKeyValue writes only the modulus and exponent, even though it is built from
                // the private key object.
                keyInfo.AddClause(new RSAKeyValue(pvtKey));
                // This embeds the certificate, so a verifier can find the key without a separate
                // lookup.
                keyInfo.AddClause(new KeyInfoX509Data(certPFX));

                var keyName = xmlDoc.CreateElement("KeyName");
                // The KeyName element carries the literal text of PublicKey exactly as set above.
                keyName.InnerText = PublicKey;
                keyInfo.AddClause(new KeyInfoNode(keyName));

                signedXml.KeyInfo = keyInfo;

                // Compute the signature
                signedXml.ComputeSignature();

                // Get the signed XML element
                XmlElement signature = signedXml.GetXml();

                // Append the signature to the XML document
                xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(signature, true));

                // Return the signed XML
                return xmlDoc.OuterXml;
            }
            catch (Exception)
            {

                // Rethrowing keeps the original stack, and the exception reaches HandleRequests
                // through ProcessRequest.
                throw;
            }
        }
    }
}
