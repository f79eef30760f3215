using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Extensions;

namespace BraleRia
{
    /// <summary>
    /// The block store: each block is kept once, in the storage filesystem, under its hash.
    /// </summary>
    public class DedupStorage
    {
        readonly IVirtualFilesystem fs;

        public DedupStorage(IVirtualFilesystem fs)
        {
            this.fs = fs;
        }

        /// <summary>
        /// SHA-512 of the whole buffer as lowercase hex.
        /// </summary>
        public static string Sha512Hash(byte[] buffer)
        {
            return Convert.ToHexStringLower(SHA512.HashData(buffer));
        }

        /// <summary>
        /// Only a hash names a block, so no other name reaches a file outside the store.
        /// </summary>
        static bool IsHash(string hash)
        {
            return hash != null && hash.Length == 128 && hash.All(Uri.IsHexDigit);
        }

        public bool HasBlock(string hash)
        {
            return IsHash(hash) && fs.FileExists(hash);
        }

        /// <summary>
        /// Stores the block unless it is stored already, and returns its hash.
        /// </summary>
        public string WriteBlock(byte[] block)
        {
            string hash = Sha512Hash(block);
            if (!HasBlock(hash))
            {
                fs.WriteAllBytes(hash, block);
            }
            return hash;
        }

        public Stream OpenBlock(string hash)
        {
            if (!IsHash(hash)) throw new FileNotFoundException(hash);
            return fs.OpenRead(hash);
        }
    }
}
