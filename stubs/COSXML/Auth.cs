// Stand-in for the COS .NET SDK (COSXML), which no package registry here serves: only the members
// that 001_part calls, written from those calls. It uploads for real, over HTTP.
namespace COSXML.Auth
{
    public class QCloudCredentials
    {
        public QCloudCredentials(string secretId, string secretKey, string token)
        {
            SecretId = secretId;
        }

        /// <summary>
        /// The key and token are not kept: the stand-in sends the secret id and signs nothing.
        /// </summary>
        public string SecretId { get; }
    }

    public abstract class QCloudCredentialProvider
    {
        public abstract QCloudCredentials GetQCloudCredentials();

        public abstract void Refresh();
    }

    /// <summary>
    /// Hands out fixed credentials; the request's own sign window (PutObjectRequest.SetSign) is the
    /// one sent, so durationSeconds is not kept.
    /// </summary>
    public class DefaultQCloudCredentialProvider : QCloudCredentialProvider
    {
        private readonly QCloudCredentials credentials;

        public DefaultQCloudCredentialProvider(string secretId, string secretKey, long durationSeconds)
        {
            credentials = new QCloudCredentials(secretId, secretKey, null);
        }

        public override QCloudCredentials GetQCloudCredentials()
        {
            return credentials;
        }

        public override void Refresh()
        {
        }
    }
}
