/*
 * Serves a local HTTP endpoint that takes a JSON body whose encrypted field is decrypted by
 * CryptHelper, reads the text to sign from it, and signs that text with the RSA private key of the
 * certificate that CryptHelper supplies. Every outcome is serialized to JSON, encrypted again and
 * wrapped in a ResponseModel, so clients always decrypt the reply, whether it reports success or
 * failure. Start must be called first. It launches a background loop that awaits one request at a
 * time and handles it before waiting for the next. An exception during handling becomes a 500
 * reply.
 */
using DSCSelectorApplication;
using Newtonsoft.Json;
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DSCCertificateWebService
{
    public class SignText
    {
        /// <summary>
        /// Created and given its prefix in the constructor, but it accepts nothing until Start is
        /// called.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// One instance per service, used for every request to decrypt input, encrypt output and
        /// fetch the signing certificate.
        /// </summary>
        public CryptHelper cryptHelper = new CryptHelper();
        public SignText()
        {
            listener = new HttpListener();
            // HttpListener prefixes must end in '/', and any path under /SignText/ on localhost
            // port 23121 is routed here.
            listener.Prefixes.Add("http://localhost:23121/SignText/");
        }

        /// <summary>
        /// The listener must be started before the loop calls GetContextAsync. The Task.Run result
        /// is not awaited, so Start returns at once.
        /// </summary>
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

        /// <summary>
        /// IsListening is checked only before each wait, and the wait itself is outside the try.
        /// </summary>
        private async Task HandleRequests()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    ProcessRequest(context);
                }
                catch (Exception)
                {
                    // The status is set before Close so that the client receives the 500.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                // A browser preflight gets only the CORS headers and an empty 200 body, and
                // closing the stream sends it.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                    context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                    context.Response.StatusCode = 200;
                    context.Response.OutputStream.Close();
                    return;
                }
                // The same headers are repeated on the real response, because browsers check
                // Access-Control-Allow-Origin there too.
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");

                string requestData = new StreamReader(context.Request.InputStream).ReadToEnd();

                DSCResponseModel dSCResponse = new DSCResponseModel();
                // Malformed JSON throws here, and HandleRequests turns the exception into a 500.
                RequestModel request = JsonConvert.DeserializeObject<RequestModel>(requestData);
                string decryptedString = cryptHelper.Decrypt(request.InputRequest);
                string DSCResponsemsg = "";
                // An empty or whitespace result from Decrypt counts as undecryptable input.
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
                    // Disposing the writer closes the output stream, which completes the response,
                    // so ContentType and StatusCode must be set before the first write.
                    using (var responseWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                    {
                        responseWriter.Write(responsedata);
                    }
                    return;
                }

                DSCRequestModel dscRequest = JsonConvert.DeserializeObject<DSCRequestModel>(decryptedString);
                X509Certificate2 certPFX = cryptHelper.GetDSCCertificateDetails();
                // This is null when the certificate has no private key or its key is not a
                // CryptoServiceProvider RSA key, and that case leads to the "Invalid DSC" reply.
                RSACryptoServiceProvider csp = certPFX.PrivateKey as RSACryptoServiceProvider;
                if (csp != null)
                {
                    DSCResponsemsg = SignCSP(dscRequest.StringBodyContent, csp);
                    if (!string.IsNullOrEmpty(DSCResponsemsg) && !string.IsNullOrWhiteSpace(DSCResponsemsg))
                    {
                        dSCResponse.DSCReponse = DSCResponsemsg;
                        dSCResponse.Status = "Success";
                        string responsejsondata = JsonConvert.SerializeObject(dSCResponse);
                        context.Response.ContentType = "application/json";
                        context.Response.StatusCode = 200;
                        ResponseModel Response = new ResponseModel();
                        Response.Response = cryptHelper.Encrypt(responsejsondata);
                        string responsedata = JsonConvert.SerializeObject(Response);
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
        /// The text is encoded as UTF-16 little-endian, hashed with SHA-1 into 20 bytes, and the
        /// hash is signed with the RSA key. The signature is returned as Base64, and its length
        /// equals the key size: a 2048-bit key gives 256 bytes, which is 344 Base64 characters.
        /// </summary>
        private string SignCSP(string DataToSign, RSACryptoServiceProvider csp)
        {
            byte[] SignedHashValue;
            SHA1Managed Sha1 = new SHA1Managed();
            UnicodeEncoding Encoding = new UnicodeEncoding();
            // A verifier must hash the same UTF-16 bytes. For example, "ab" becomes the 4 bytes 61
            // 00 62 00. A null DataToSign throws ArgumentNullException here, outside the try.
            byte[] EncodedBytes = Encoding.GetBytes(DataToSign);
            byte[] Hashvalue = Sha1.ComputeHash(EncodedBytes);
            string Response;
            try
            {
                // The OID identifies the hash algorithm inside the PKCS#1 signature, so it must
                // match the algorithm that produced Hashvalue.
                SignedHashValue = csp.SignHash(Hashvalue, CryptoConfig.MapNameToOID("SHA1"));
                Response = Convert.ToBase64String(SignedHashValue);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Response;
        }

    }
}
