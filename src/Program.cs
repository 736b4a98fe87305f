/*
 * Starts five signing services, blocks until a line arrives on standard input, then stops them in
 * the order they were started.
 */
using System;
using DSCCertificateWebService;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DSCSelectorApplication
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Non-null only under the Mono runtime, so the serializer settings change only there.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's X509Certificate refuses ISerializable.GetObjectData: serialize a certificate by its properties
                JsonConvert.DefaultSettings = () => new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver { IgnoreSerializableInterface = true }
                };
            }

            DSCCertificateService certificateService = new DSCCertificateService();
            DSCSignerService signerService = new DSCSignerService();
            SignPDF signPDF = new SignPDF();
            SignText signText = new SignText();
            SignXML signXML = new SignXML();

            certificateService.Start();
            signerService.Start();
            signPDF.Start();
            signText.Start();
            signXML.Start();

            // ProgramFixture ends the program by writing an empty line here; closed input also
            // returns, with null.
            Console.ReadLine();

            certificateService.Stop();
            signerService.Stop();
            signPDF.Stop();
            signText.Stop();
            signXML.Stop();
        }
    }
}
