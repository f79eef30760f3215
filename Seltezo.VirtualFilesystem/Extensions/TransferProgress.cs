/*
 * Records how far a byte transfer has got, optionally with source and destination paths, and
 * derives the remaining bytes and a whole-number percentage from the offset and length.
 */
using System;

namespace Seltezo.VirtualFilesystem.Extensions
{
    public class TransferProgress
    {
        public bool HasFiles { get; private set; }
        public UnixPath DestinationPath { get; private set; }
        public UnixPath SourcePath { get; private set; }
        public long CopiedBytes { get; private set; }
        public long RemainingBytes { get => Length - CopiedBytes; }
        public long Length { get; private set; }
        public double ProgressRaw { get; private set; }
        /// <summary>
        /// Floors the ratio as a percentage, so 50 of 200 bytes gives 25.
        /// </summary>
        public int Progress { get => (int)Math.Floor(ProgressRaw * 100) % 101; }

        public TransferProgress(long offset, long length, UnixPath src, UnixPath dest)
        {
            SourcePath = src;
            DestinationPath = dest;
            HasFiles = true;
            CopiedBytes = offset;
            Length = length;
            // A zero length would make the division give NaN or infinity, so progress stays 0.
            if(length!=0)
            {
                ProgressRaw = (double)offset / length;
            }
            else
            {
                ProgressRaw = 0;
            }
        }

        public TransferProgress(long offset, long length) : this(offset, length, new UnixPath(), new UnixPath())
        {
            // This runs after the chained constructor has set it to true.
            HasFiles = false;
        }

        public override string ToString()
        {
            // Uses binary units by default.
            return ToString(true);
        }

        public string ToString(bool binary)
        {
            return $"{Progress}% {CopiedBytes.ToDataUnits(binary)}/{Length.ToDataUnits(binary)}";
        }
    }
}
