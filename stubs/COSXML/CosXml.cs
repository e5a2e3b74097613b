// Stand-in for the COS .NET SDK (COSXML): the client and its configuration. PutObject uploads for
// real: an HTTP PUT of the file to the bucket's address, or, where the environment variable
// COS_ENDPOINT is set (such as http://127.0.0.1:8900), to {COS_ENDPOINT}/{bucket}/{key}.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using COSXML.Auth;
using COSXML.CosException;
using COSXML.Model;
using COSXML.Model.Object;

namespace COSXML
{
    public delegate void OnSuccessCallback<T>(T result) where T : CosResult;

    public delegate void OnFailedCallback(CosClientException clientEx, CosServerException serverEx);

    public class CosXmlConfig
    {
        public int ConnectionTimeoutMs { get; private set; }
        public int ReadWriteTimeoutMs { get; private set; }
        public bool IsHttps { get; private set; }
        public string Appid { get; private set; }
        public string Region { get; private set; }
        public bool IsDebugLog { get; private set; }

        public class Builder
        {
            private readonly CosXmlConfig config = new CosXmlConfig { ConnectionTimeoutMs = 45000, ReadWriteTimeoutMs = 45000 };

            public Builder SetConnectionTimeoutMs(int connectionTimeoutMs)
            {
                config.ConnectionTimeoutMs = connectionTimeoutMs;
                return this;
            }

            public Builder SetReadWriteTimeoutMs(int readWriteTimeoutMs)
            {
                config.ReadWriteTimeoutMs = readWriteTimeoutMs;
                return this;
            }

            public Builder IsHttps(bool isHttps)
            {
                config.IsHttps = isHttps;
                return this;
            }

            public Builder SetAppid(string appid)
            {
                config.Appid = appid;
                return this;
            }

            public Builder SetRegion(string region)
            {
                config.Region = region;
                return this;
            }

            public Builder SetDebugLog(bool isDebugLog)
            {
                config.IsDebugLog = isDebugLog;
                return this;
            }

            public CosXmlConfig Build()
            {
                return config;
            }
        }
    }

    public interface CosXml
    {
        void PutObject(PutObjectRequest request, OnSuccessCallback<CosResult> onSuccess, OnFailedCallback onFailed);
    }

    public class CosXmlServer : CosXml
    {
        private readonly CosXmlConfig config;
        private readonly QCloudCredentialProvider credentialProvider;

        public CosXmlServer(CosXmlConfig config, QCloudCredentialProvider credentialProvider)
        {
            this.config = config;
            this.credentialProvider = credentialProvider;
        }

        /// <summary>
        /// Returns at once; the upload runs on a new foreground thread, which keeps the process
        /// alive until it ends with onSuccess or onFailed.
        /// </summary>
        public void PutObject(PutObjectRequest request, OnSuccessCallback<CosResult> onSuccess, OnFailedCallback onFailed)
        {
            new Thread(() =>
            {
                CosResult result;
                try
                {
                    result = Upload(request);
                }
                catch (CosClientException e)
                {
                    onFailed(e, null);
                    return;
                }
                catch (CosServerException e)
                {
                    onFailed(null, e);
                    return;
                }
                onSuccess(result);
            }).Start();
        }

        private PutObjectResult Upload(PutObjectRequest request)
        {
            if (!File.Exists(request.LocalPath))
            {
                throw new CosClientException("local file does not exist: " + request.LocalPath);
            }
            string endpoint = Environment.GetEnvironmentVariable("COS_ENDPOINT");
            string url = string.IsNullOrEmpty(endpoint)
                ? string.Format("{0}://{1}.cos.{2}.myqcloud.com/{3}", config.IsHttps ? "https" : "http", request.Bucket, config.Region, request.Key)
                : string.Format("{0}/{1}/{2}", endpoint.TrimEnd('/'), request.Bucket, request.Key);
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "PUT";
            http.Timeout = config.ConnectionTimeoutMs;
            http.ReadWriteTimeout = config.ReadWriteTimeoutMs;
            http.AllowWriteStreamBuffering = false;
            // The Authorization header carries only q-ak and q-sign-time, with no q-signature,
            // whereas the real COS SDK signs each request with the secret key and COS checks that
            // signature.
            http.Headers[HttpRequestHeader.Authorization] = string.Format("q-ak={0}&q-sign-time={1};{2}",
                credentialProvider.GetQCloudCredentials().SecretId, request.SignStartSeconds, request.SignStartSeconds + request.SignDurationSeconds);
            try
            {
                using (FileStream file = File.OpenRead(request.LocalPath))
                {
                    Log("PUT {0} ({1} bytes)", url, file.Length);
                    http.ContentLength = file.Length;
                    using (Stream body = http.GetRequestStream())
                    {
                        byte[] buffer = new byte[4096];
                        long completed = 0;
                        for (int read; (read = file.Read(buffer, 0, buffer.Length)) > 0;)
                        {
                            body.Write(buffer, 0, read);
                            completed += read;
                            request.ProgressCallback?.Invoke(completed, file.Length);
                        }
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    Log("{0} {1}, ETag {2}", (int)response.StatusCode, response.StatusDescription, response.Headers["ETag"]);
                    return new PutObjectResult();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response)
                {
                    XElement error = XElement.Parse(new StreamReader(response.GetResponseStream()).ReadToEnd());
                    string code = (string)error.Element("Code");
                    Log("{0} {1}: {2}", (int)response.StatusCode, response.StatusDescription, code);
                    throw new CosServerException((int)response.StatusCode, code, (string)error.Element("Message"));
                }
            }
            catch (WebException e)
            {
                Log("no answer: {0}", e.Message);
                throw new CosClientException(e.Message, e);
            }
        }

        private void Log(string format, params object[] args)
        {
            if (config.IsDebugLog)
            {
                Console.WriteLine("[COSXML] " + format, args);
            }
        }
    }
}
