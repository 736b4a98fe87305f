using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace DSCSelectorApplication.Tests
{
    // Starts the program as a user does, in the output folder that the build fills with it and its Image folder,
    // and ends it after the tests.
    public class ProgramFixture : IDisposable
    {
        private readonly Process program;

        public ProgramFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            program = Process.Start(new ProcessStartInfo("mono", "DSCSelectorApplication.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true
            });

            using (HttpClient client = new HttpClient())
            {
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    try
                    {
                        client.GetAsync("http://localhost:23121/DSCCertificateService/").Result.EnsureSuccessStatusCode();
                        return;
                    }
                    catch (AggregateException)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            throw new TimeoutException("The program did not answer on http://localhost:23121/");
        }

        public void Dispose()
        {
            program.StandardInput.WriteLine();
            if (!program.WaitForExit(5000))
            {
                program.Kill();
            }
        }
    }
}
