// Stand-in for the COS .NET SDK (COSXML): regions, time and the SDK's exceptions.
using System;

namespace COSXML.Common
{
    /// <summary>
    /// Region names; EnumUtils.GetValue turns AP_Shanghai into "ap-shanghai".
    /// </summary>
    public enum CosRegion
    {
        AP_Beijing_1,
        AP_Beijing,
        AP_Shanghai,
        AP_Guangzhou,
        AP_Chengdu,
        AP_Chongqing,
        AP_Nanjing,
        AP_Hongkong,
        AP_Singapore
    }
}

namespace COSXML.Utils
{
    public static class EnumUtils
    {
        public static string GetValue(Enum value)
        {
            return value.ToString().ToLowerInvariant().Replace('_', '-');
        }
    }

    public enum TimeUnit
    {
        SECONDS,
        MILLISECONDS
    }

    public static class TimeUtils
    {
        /// <summary>
        /// Unix time in the unit asked for.
        /// </summary>
        public static long GetCurrentTime(TimeUnit unit)
        {
            long milliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return unit == TimeUnit.SECONDS ? milliseconds / 1000 : milliseconds;
        }
    }
}

namespace COSXML.CosException
{
    /// <summary>
    /// A failure on this side: a missing local file, or a service that does not answer.
    /// </summary>
    public class CosClientException : Exception
    {
        public CosClientException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The service's answer to a request it refused.
    /// </summary>
    public class CosServerException : Exception
    {
        public CosServerException(int statusCode, string errorCode, string errorMessage)
            : base(string.Format("StatusCode = {0}, ErrorCode = {1}, ErrorMessage = {2}", statusCode, errorCode, errorMessage))
        {
        }

        public string GetInfo()
        {
            return Message;
        }
    }
}
