using System;
using System.Security.Cryptography;
using System.Text;

namespace AppVolumes.Common.Logging
{
    public enum eLogLevels
    {
        LOG_LEVEL_OFF = -1
    }

    public static class GlobalLogSettings
    {
        /// <summary>
        /// Any value other than LOG_LEVEL_OFF keeps logging on.
        /// </summary>
        public static int nLogLevel = 0;
    }

    /// <summary>
    /// Keeps a string out of the log: ToString() gives a short hash of it instead of the plain
    /// text, so equal strings can still be matched across log lines.
    /// </summary>
    public class HashedSecureString
    {
        private readonly string strHash;

        public HashedSecureString(string strValue)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(strValue ?? string.Empty));
                strHash = "#" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        public override string ToString()
        {
            return strHash;
        }
    }

    public class PathHashedSecureString : HashedSecureString
    {
        public PathHashedSecureString(string strPath) : base(strPath) { }
    }

    public class AvSpecHashedSecureString : HashedSecureString
    {
        public AvSpecHashedSecureString(string strAvSpec) : base(strAvSpec) { }
    }

    public class ExceptionHashedSecureString : HashedSecureString
    {
        public ExceptionHashedSecureString(string strException) : base(strException) { }
    }
}
