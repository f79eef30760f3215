/*
 * Points at a single file and opens streams through its IVirtualFilesystem. Whole-file text and
 * byte reads and writes are built on StreamHelper, each opening and disposing its own stream.
 */
using System.IO;
namespace Seltezo.VirtualFilesystem
{
    public sealed class FilePointer : EntryPointer
    {
		public override bool IsFilePointer => true;
		public FilePointer(IVirtualFilesystem fs, UnixPath path) : base(fs, path)
        {
        }

        /// <summary>
        /// FileMode.Create empties an existing file, so every WriteAll call replaces the old
        /// content, unlike OpenWrite, whose OpenOrCreate keeps any bytes past what is written.
        /// </summary>
        public Stream Create() { return _fs.Open(Path, System.IO.FileMode.Create, FileAccess.Write, System.IO.FileShare.Inheritable); }
        public Stream OpenRead() { return _fs.Open(Path, System.IO.FileMode.Open, FileAccess.Read, System.IO.FileShare.Read); }

        public Stream OpenWrite() { return _fs.Open(Path, System.IO.FileMode.OpenOrCreate, FileAccess.Write, System.IO.FileShare.Inheritable); }

        public void WriteAllText(string text, System.Text.Encoding encoding)
        {
            using (var strm = Create())
            {
                StreamHelper.WriteAllText(strm, text, encoding);
            }
        }
        public void WriteAllText(string text)
        {
            WriteAllText(text, System.Text.Encoding.UTF8);
        }
        /// <summary>
        /// StreamReader still honours a byte-order mark at the start of the file, which takes
        /// precedence over the encoding given.
        /// </summary>
        public string ReadAllText(System.Text.Encoding encoding) { using (var strm = OpenRead()){ return StreamHelper.ReadAllText(strm, encoding); } }
        public override bool Exists => _fs.FileExists(Path);
        public void WriteAllBytes(byte[] data) { using (var strm = Create()) { StreamHelper.WriteAllBytes(strm, data); } }
        public byte[] ReadAllBytes() { using (var strm = OpenRead()) { return StreamHelper.ReadAllBytes(strm); } }
        public override void Delete()
        {
            _fs.DeleteFile(Path);
        }

        public override string Name { get => Path.Name; set
            {
                // Copied first, as Path.Name changes the stored path in place before MoveFile
                // needs the old one.
                var oldPath = new UnixPath(Path);
                Path.Name = value;
                _fs.MoveFile(oldPath, Path);
            }
        }
    }
}
