// Stand-in for the COS .NET SDK (COSXML): the put-object request and the results.
namespace COSXML.Model
{
    public class CosResult
    {
    }
}

namespace COSXML.Model.Object
{
    public delegate void OnProgressCallback(long completed, long total);

    public class PutObjectRequest
    {
        public PutObjectRequest(string bucket, string key, string localPath)
        {
            Bucket = bucket;
            Key = key;
            LocalPath = localPath;
        }

        public string Bucket { get; }
        public string Key { get; }
        public string LocalPath { get; }
        public long SignStartSeconds { get; private set; }
        public long SignDurationSeconds { get; private set; }
        public OnProgressCallback ProgressCallback { get; private set; }

        /// <summary>
        /// The signature is valid from startSeconds (Unix time) for durationSeconds.
        /// </summary>
        public void SetSign(long startSeconds, long durationSeconds)
        {
            SignStartSeconds = startSeconds;
            SignDurationSeconds = durationSeconds;
        }

        public void SetCosProgressCallback(OnProgressCallback progressCallback)
        {
            ProgressCallback = progressCallback;
        }
    }

    public class PutObjectResult : COSXML.Model.CosResult
    {
    }
}
