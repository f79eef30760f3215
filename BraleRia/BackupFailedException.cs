/*
 * Defines an exception for failed backups, with one constructor that builds its message from a
 * mismatched pair of server and client hashes.
 */
using System;
using System.Runtime.Serialization;

namespace BraleRia
{
    [Serializable]
    class BackupFailedException : Exception
    {
        public BackupFailedException()
        {
        }

        public BackupFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// This is the only overload that formats its own text; the server hash comes first, then
        /// the client hash.
        /// </summary>
        public BackupFailedException(string server_hash, string hash) : base($"The server hash \"{server_hash}\" does not match client hash \"{hash}\"")
        {
        }

        public BackupFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected BackupFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
