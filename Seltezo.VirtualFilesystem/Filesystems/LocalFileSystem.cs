using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Seltezo.VirtualFilesystem.Filesystems
{
    /// <summary>
    /// This machine's own disk. Virtual paths map to local ones through UnixPath.ToLocal and back
    /// through UnixPath.FromLocal, so listed entries come back as full virtual paths.
    /// </summary>
    public class LocalFileSystem : SyncFileSystem
    {
        public override void CreateDirectory(UnixPath directory) => Directory.CreateDirectory(directory.ToLocal());

        public override void DeleteDirectory(UnixPath path) => Directory.Delete(path.ToLocal());

        public override void DeleteFile(UnixPath path) => File.Delete(path.ToLocal());

        public override bool DirectoryExists(UnixPath path) => Directory.Exists(path.ToLocal());

        public override bool FileExists(UnixPath path) => File.Exists(path.ToLocal());

        public override IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path)
            => Directory.EnumerateFileSystemEntries(path.ToLocal()).Select(UnixPath.FromLocal);

        public override DateTime GetCreationTime(UnixPath path) => File.GetCreationTime(path.ToLocal());

        public override DateTime GetLastAccessTime(UnixPath path) => File.GetLastAccessTime(path.ToLocal());

        public override DateTime GetLastWriteTime(UnixPath path) => File.GetLastWriteTime(path.ToLocal());

        public override void SetCreationTime(UnixPath path, DateTime time) => File.SetCreationTime(path.ToLocal(), time);

        public override void SetLastAccessTime(UnixPath path, DateTime time) => File.SetLastAccessTime(path.ToLocal(), time);

        public override void SetLastWriteTime(UnixPath path, DateTime time) => File.SetLastWriteTime(path.ToLocal(), time);

        public override void MoveDirectory(UnixPath src, UnixPath dest) => Directory.Move(src.ToLocal(), dest.ToLocal());

        public override void MoveFile(UnixPath src, UnixPath dest) => File.Move(src.ToLocal(), dest.ToLocal());

        public override Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share)
            => new FileStream(path.ToLocal(), mode, access, share);

        public override bool CanHandleSymlinks(UnixPath path) => true;

        /// <summary>
        /// A link is seen as a link even when its target is missing.
        /// </summary>
        public override bool SymlinkExists(UnixPath file) => new FileInfo(file.ToLocal()).LinkTarget != null;

        /// <summary>
        /// The target as the link holds it, not resolved.
        /// </summary>
        public override UnixPath ReadLink(UnixPath file) => UnixPath.FromLocal(new FileInfo(file.ToLocal()).LinkTarget);

        /// <summary>
        /// Makes dest a link that points to src.
        /// </summary>
        public override void CreateSymlink(UnixPath src, UnixPath dest) => File.CreateSymbolicLink(dest.ToLocal(), src.ToLocal());

        public override bool CanWatch(UnixPath path) => DirectoryExists(path);

        /// <summary>
        /// Like a FileSystemWatcher, the watcher raises events once EnableRaisingEvents is set.
        /// </summary>
        public override IVirtualWatcher WatchDirectory(UnixPath dir) => new LocalFileSystemWatcher(this, dir.ToLocal());
    }
}
