using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The upload program run as its users run it, a mono process, against the stand-in COS
    /// service hosted here on 127.0.0.1.
    /// </summary>
    public class CosTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string status;
        private readonly int port = FreePort();
        private readonly HttpListener service;

        public CosTests()
        {
            // The bucket must exist as a folder under root, or the service answers 404
            // NoSuchBucket.
            Directory.CreateDirectory(Path.Combine(root, "BUCKET_NAME-APPID"));
            status = Path.Combine(root, "status.json");
            service = CosServer.Program.Start(port, root);
        }

        public void Dispose()
        {
            service.Close();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read and then released. The
        /// third test also uses it to get a port with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Run(int servicePort, params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces stay one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "COS.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["COS_ENDPOINT"] = "http://127.0.0.1:" + servicePort;
            using (Process process = Process.Start(start))
            {
                // Standard input is closed at once, so the program gets end-of-input rather than
                // waiting. Output is read to the end before WaitForExit so that a full pipe cannot
                // block the child. Running past 30 seconds fails the test.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void UploadStoresTheFileAndEndsAt100()
        {
            // Random(1) gives the same 9000 bytes on every run. The stub client writes them in
            // chunks of 4096, 4096 and 808, and 4096 of 9000 is 45.51%.
            byte[] content = new byte[9000];
            new Random(1).NextBytes(content);
            string local = Path.Combine(root, "local.bin");
            File.WriteAllBytes(local, content);

            // The key's "folder/" prefix becomes a subfolder of the bucket, which the service
            // creates.
            string output = Run(port, "folder/object.bin", local, status);

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "BUCKET_NAME-APPID", "folder", "object.bin")));
            Assert.Contains("progress = 45.51%", output);
            Assert.Equal("{\"status\":0,\"progress\":100.0,\"errorMsg\":null}", File.ReadAllText(status));
        }

        [Fact]
        public void FailedUploadsLeaveStatus2WithTheReason()
        {
            string local = Path.Combine(root, "local.txt");
            Run(port, "object.txt", local, status);
            // Without a local file the upload fails before any request is sent; backslashes in the
            // path are doubled because JSON escapes them.
            Assert.Equal("{\"status\":2,\"progress\":0.0,\"errorMsg\":\"local file does not exist: " + local.Replace("\\", "\\\\") + "\"}", File.ReadAllText(status));

            File.WriteAllText(local, "hello");
            // A freshly freed port has no listener, so the PUT gets no answer and the status
            // carries the connection error.
            Run(FreePort(), "object.txt", local, status);
            Assert.StartsWith("{\"status\":2,\"progress\":0.0,\"errorMsg\":\"Error: ConnectFailure", File.ReadAllText(status));

            // Removing the bucket folder makes the service answer 404, whose code reaches the
            // status through CosServerException's message.
            Directory.Delete(Path.Combine(root, "BUCKET_NAME-APPID"));
            Run(port, "object.txt", local, status);
            Assert.Contains("\"status\":2,", File.ReadAllText(status));
            Assert.Contains("ErrorCode = NoSuchBucket", File.ReadAllText(status));
        }

        [Fact]
        public void OtherArgumentCountsWriteNothing()
        {
            // Two arguments instead of three: the program prints nothing and writes no status
            // file.
            Assert.Equal("", Run(port, "object.txt", status));
            Assert.False(File.Exists(status));
        }
    }
}
