/*
 * Uploads one local file to a cloud storage bucket from the command line and reports its state in
 * a JSON file. Main takes the object key, the local file path and the JSON path, builds a client
 * config and a signing credential provider, then issues a put request. The progress callback and
 * the failure callback both update the shared static Model and rewrite the whole JSON file from
 * it, so a reader sees only the latest state.
 */
using COSXML;
using COSXML.Auth;
using COSXML.Common;
using COSXML.CosException;
using COSXML.Model;
using COSXML.Model.Object;
using COSXML.Utils;
using System;
using System.IO;
using Newtonsoft.Json;


namespace 测试调用
{
    /// <summary>
    /// Returns the same fixed id, key and token on every call, and Refresh changes nothing.
    /// </summary>
    class MyQCloudCredentialProvider : QCloudCredentialProvider
    {
        public override QCloudCredentials GetQCloudCredentials()
        {
            String secretId = "COS_SECRETID";  //此处的明文秘钥仅供临时调用接口放置，近期会切换为临时密钥生成，请勿将永久密钥正式上线
            String secretKey = "COS_SECRETKEY";
            String qCloudSTSToken = "密钥 有效期间";
            return new QCloudCredentials(secretId, secretKey, qCloudSTSToken);
        }

        public override void Refresh()
        {
        }
    }
    class COS
    {
        /// <summary>
        /// Shared by both callbacks: status 0 during upload, 2 after a failure.
        /// </summary>
        static Model model = new Model();
        static void Main(string[] args)
        {
            // With any argument count other than three, Main returns before any request is made.
            if (args == null || args.Length != 3)
            {
                return;
            }
            string cloudPath = args[0];
            string localPath = args[1];
            string jsonPath = args[2];

            //Domain name for requesting.
            string host = "BUCKET_NAME-APPID";

            //Appid
            string appid = "APPID";

            /**
            * The region of the container created. You can refer to: https://cloud.tencent.com/document/product/436/6224 .
            */
            string region = EnumUtils.GetValue((CosRegion)2);  //region 可以在控制台选择域名前缀查看

            CosXmlConfig config = new CosXmlConfig.Builder()
              .SetConnectionTimeoutMs(60000) //设置连接超时时间，单位毫秒，默认45000ms
              .SetReadWriteTimeoutMs(40000) //设置读写超时时间，单位毫秒，默认45000ms
              .IsHttps(true) //使用 HTTPS 请求, 默认为HTTP请求
              .SetAppid(appid) //设置账户 APPID
              .SetRegion(region) //设置默认地域, 可以到控制台上查看存储桶所在的地域简称
              .SetDebugLog(true)
            .Build();  //创建 CosXmlConfig 对象

            QCloudCredentialProvider myCredentialProvider = null;
            string secretId = "COS_SECRETID";   //"云 API 密钥 SecretId";
            string secretKey = "COS_SECRETKEY";  //"云 API 密钥 SecretKey";
            long durationSecond = 600;  //每次请求签名有效时长，单位为秒

            myCredentialProvider = new DefaultQCloudCredentialProvider(secretId, secretKey, durationSecond);
            

            CosXml cosXml = new CosXmlServer(config, myCredentialProvider);
            PutObjectRequest putObjectRequest = new PutObjectRequest(host, cloudPath, localPath);
            // The signature starts at the current time in seconds and stays valid for
            // durationSecond, here 600 seconds.
            putObjectRequest.SetSign(TimeUtils.GetCurrentTime(TimeUnit.SECONDS), durationSecond);
            putObjectRequest.SetCosProgressCallback(delegate (long completed, long total) {
                model.status = 0;
                // Example: 512 of 2048 bytes completed gives 25.0.
                model.progress = (float)(completed * 100.0 / total);
                var jsonStr = JsonConvert.SerializeObject(model);
                File.WriteAllText(jsonPath, jsonStr);
                Console.WriteLine(String.Format("progress = {0:##.##}%", completed * 100.0 / total));
            });
            cosXml.PutObject(putObjectRequest,
              delegate (CosResult result)
              {
                  // Nothing is written on success, so the JSON keeps the last progress entry with
                  // status 0.
                  PutObjectResult putObjectResult = result as PutObjectResult;
              },
              delegate (CosClientException clientEx, CosServerException serverEx)
              {
                  model.status = 2;
                  // When both exceptions are set, the client message wins.
                  if (clientEx != null)
                  {
                      model.errorMsg = clientEx.Message;
                  }
                  else if (serverEx != null)
                  {
                      model.errorMsg = serverEx.GetInfo();
                  }
                  var jsonStr = JsonConvert.SerializeObject(model);
                  File.WriteAllText(jsonPath, jsonStr);
                  // The exit code is 0 here too, so status 2 in the JSON is what marks the
                  // failure.
                  Environment.Exit(0);
              });

            // Blocks until a key is pressed, keeping the process alive after PutObject returns.
            Console.ReadKey();
        }
        /// <summary>
        /// Encodes content with the platform default encoding and writes it at the position
        /// fileMode gives.
        /// </summary>
        static void WriteFile(string content, string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            FileStream fileStream = new FileStream(path, fileMode, fileAccess, fileShare);
            byte[] contentByte = System.Text.Encoding.Default.GetBytes(content);
            fileStream.Write(contentByte, 0, contentByte.Length);
            fileStream.Flush();
        }
    }
    /// <summary>
    /// Json.NET serializes these public fields under their own names.
    /// </summary>
    public class Model
    {
        public int status;
        public float progress;
        public string errorMsg;
    }
}
