// Stand-in for the COS service. It is not the cloud: it is a small HTTP server on 127.0.0.1 that
// keeps the objects in a folder, so that the upload program can run without the service.
// Usage: mono CosServer.exe <port> <root folder>
//   PUT /{bucket}/{key}: stores the body as <root>/{bucket}/{key} and answers 200 with an ETag, the
//   body's MD5; where the folder <root>/{bucket} does not exist, 404 with the error NoSuchBucket.
// It prints one line for each request.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CosServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: CosServer.exe <port> <root folder>");
                return;
            }
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("listening on http://127.0.0.1:{0}/, objects in {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string root)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext(), root);
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is IOException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(HttpListenerContext context, string root)
        {
            HttpListenerResponse response = context.Response;
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }
            string[] path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Split(new[] { '/' }, 2);
            string bucket = Path.Combine(root, path[0]);
            string answer = "";
            if (context.Request.HttpMethod != "PUT" || path.Length < 2 || path[1] == "")
            {
                response.StatusCode = 400;
                answer = Error("InvalidRequest", "Only PUT /{bucket}/{key} is served.");
            }
            else if (!Directory.Exists(bucket))
            {
                response.StatusCode = 404;
                answer = Error("NoSuchBucket", "The specified bucket does not exist.");
            }
            else
            {
                string file = Path.Combine(bucket, path[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, body);
                using (MD5 md5 = MD5.Create())
                {
                    response.Headers["ETag"] = "\"" + BitConverter.ToString(md5.ComputeHash(body)).Replace("-", "").ToLowerInvariant() + "\"";
                }
            }
            Console.WriteLine("{0} {1}: {2} ({3} bytes)", context.Request.HttpMethod, context.Request.Url.AbsolutePath, response.StatusCode, body.Length);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = "application/xml";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static string Error(string code, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>" + code + "</Code><Message>" + message + "</Message></Error>";
        }
    }
}
