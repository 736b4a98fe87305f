using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSCSelectorApplication.Tests
{
    // Starts the program as a user does, in the output folder that the build fills with it and its Image folder,
    // and ends it after the tests. Given a folder, the program reads its certificate store from there instead
    // (Mono keeps the current user's store under XDG_CONFIG_HOME).
    public class ProgramFixture : IDisposable
    {
        private readonly Process program;

        public ProgramFixture() : this(null)
        {
        }

        internal ProgramFixture(string storeFolder)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo start = new ProcessStartInfo("mono", "DSCSelectorApplication.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            if (storeFolder != null)
            {
                start.EnvironmentVariables["XDG_CONFIG_HOME"] = storeFolder;
            }
            program = Process.Start(start);

            using (HttpClient client = new HttpClient())
            {
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    try
                    {
                        client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://localhost:23121/DSCCertificateService/")).Result.EnsureSuccessStatusCode();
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
