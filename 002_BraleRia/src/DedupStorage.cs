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
        /// Only a hash names a block, so no other name can reach a file outside the store.
        /// </summary>
        static UnixPath BlockPath(string hash)
        {
            if (hash == null || hash.Length != 128 || !hash.All(Uri.IsHexDigit)) throw new FileNotFoundException(hash);
            return new UnixPath(hash);
        }

        public bool HasBlock(string hash)
        {
            return fs.FileExists(BlockPath(hash));
        }

        /// <summary>
        /// Stores the block unless it is stored already, and returns its hash.
        /// </summary>
        public string WriteBlock(byte[] block)
        {
            string hash = Sha512Hash(block);
            if (!HasBlock(hash))
            {
                fs.WriteAllBytes(BlockPath(hash), block);
            }
            return hash;
        }

        public Stream OpenBlock(string hash)
        {
            return fs.OpenRead(BlockPath(hash));
        }
    }
}
