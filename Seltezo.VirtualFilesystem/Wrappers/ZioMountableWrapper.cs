/*
 * Builds one tree out of several virtual filesystems using Zio's MountFileSystem.
 * ZioMountableWrapper turns UnixPath calls into calls on the mount table with Zio paths. The mount
 * table reaches each mounted filesystem through a ZioFileSystemWrapper, which turns the Zio calls
 * back into calls on the wrapped virtual filesystem. Paths cross each boundary as full path
 * strings, through FromZio one way and UnixPath.Path the other. Disposal runs from the outer
 * wrapper through the mount table to the wrapped filesystems when the table owns them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seltezo.VirtualFilesystem.Extensions;
using Zio;
using Zio.FileSystems;

namespace Seltezo.VirtualFilesystem.Wrappers
{
    /// <summary>
    /// A Zio MountFileSystem seen as a virtual filesystem: virtual filesystems mounted at paths,
    /// over an optional root. Links stay links, as far as the mounted filesystems keep them.
    /// </summary>
    public class ZioMountableWrapper : SyncFileSystem
    {
        readonly MountFileSystem _mounts;

        /// <summary>
        /// Private: instances come only from Create, which also builds the mount table.
        /// </summary>
        ZioMountableWrapper(MountFileSystem mounts)
        {
            _mounts = mounts;
        }

        /// <summary>
        /// With owned true, disposing this also disposes the mounted filesystems.
        /// </summary>
        public static ZioMountableWrapper Create(bool owned) => new ZioMountableWrapper(new MountFileSystem(owned));

        /// <summary>
        /// Paths that no mount covers are looked up in root.
        /// </summary>
        public static ZioMountableWrapper Create(IVirtualFilesystem root, bool owned) => new ZioMountableWrapper(new MountFileSystem(new ZioFileSystemWrapper(root), owned));

        /// <summary>
        /// Each mount gets its own ZioFileSystemWrapper, which the mount table then holds.
        /// </summary>
        public void Mount(UnixPath at, IVirtualFilesystem fs) => _mounts.Mount(at.Path, new ZioFileSystemWrapper(fs));

        /// <summary>
        /// A Zio path's FullName, such as /a/b, becomes the UnixPath /a/b; both classes here use
        /// this one conversion.
        /// </summary>
        internal static UnixPath FromZio(UPath path) => new UnixPath(path.FullName);

        public override void CreateDirectory(UnixPath directory) => _mounts.CreateDirectory(directory.Path);
        /// <summary>
        /// Never recursive here, unlike the inner wrapper, which passes its flag through.
        /// </summary>
        public override void DeleteDirectory(UnixPath path) => _mounts.DeleteDirectory(path.Path, false);
        public override void DeleteFile(UnixPath path) => _mounts.DeleteFile(path.Path);
        /// <summary>
        /// A folder that holds a mount point exists, even where the root has no such folder.
        /// </summary>
        public override bool DirectoryExists(UnixPath path)
            => _mounts.DirectoryExists(path.Path) || _mounts.GetMounts().Keys.Any(at => at.IsInDirectory(path.Path, true));
        public override bool FileExists(UnixPath path) => _mounts.FileExists(path.Path);
        public override IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path)
            => _mounts.EnumeratePaths(path.Path, "*", SearchOption.TopDirectoryOnly, SearchTarget.Both).Select(FromZio);
        public override DateTime GetCreationTime(UnixPath path) => _mounts.GetCreationTime(path.Path);
        public override DateTime GetLastAccessTime(UnixPath path) => _mounts.GetLastAccessTime(path.Path);
        public override DateTime GetLastWriteTime(UnixPath path) => _mounts.GetLastWriteTime(path.Path);
        public override void SetCreationTime(UnixPath path, DateTime time) => _mounts.SetCreationTime(path.Path, time);
        public override void SetLastAccessTime(UnixPath path, DateTime time) => _mounts.SetLastAccessTime(path.Path, time);
        public override void SetLastWriteTime(UnixPath path, DateTime time) => _mounts.SetLastWriteTime(path.Path, time);
        public override void MoveDirectory(UnixPath src, UnixPath dest) => _mounts.MoveDirectory(src.Path, dest.Path);
        public override void MoveFile(UnixPath src, UnixPath dest) => _mounts.MoveFile(src.Path, dest.Path);
        public override Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share) => _mounts.OpenFile(path.Path, mode, access, share);
        /// <summary>
        /// Claims link support for every path; whether a link survives depends on the filesystem
        /// mounted there.
        /// </summary>
        public override bool CanHandleSymlinks(UnixPath path) => true;
        /// <summary>
        /// A path counts as a link exactly when Zio can resolve a target for it; the target itself
        /// is dropped.
        /// </summary>
        public override bool SymlinkExists(UnixPath file) => _mounts.TryResolveLinkTarget(file.Path, out _);
        /// <summary>
        /// The target as the link holds it: Zio would put the mount's path before it.
        /// </summary>
        public override UnixPath ReadLink(UnixPath file)
        {
            // TryGetMount splits the path into the mounted filesystem and the path inside it;
            // asking that filesystem directly returns the target without the mount's prefix.
            if (_mounts.TryGetMount(file.Path, out _, out var fs, out var inMount) && fs.TryResolveLinkTarget(inMount.Value, out var target)) return FromZio(target);
            // Paths outside every mount fall back to the mount table, and a path that is no link
            // is returned as it is.
            return _mounts.TryResolveLinkTarget(file.Path, out target) ? FromZio(target) : file;
        }
        /// <summary>
        /// src is the target and dest the new link, the reverse of Zio's argument order.
        /// </summary>
        public override void CreateSymlink(UnixPath src, UnixPath dest) => _mounts.CreateSymbolicLink(dest.Path, src.Path);
        public override void Dispose() => _mounts.Dispose();
    }

    /// <summary>
    /// A virtual filesystem seen as a Zio file system, so that it can be mounted.
    /// </summary>
    class ZioFileSystemWrapper : FileSystem
    {
        readonly IVirtualFilesystem _fs;

        public ZioFileSystemWrapper(IVirtualFilesystem fs)
        {
            _fs = fs;
        }

        /// <summary>
        /// Short form of the shared conversion, used on every path below.
        /// </summary>
        static UnixPath P(UPath path) => ZioMountableWrapper.FromZio(path);

        protected override void Dispose(bool disposing)
        {
            // Disposes the wrapped filesystem, so an owning mount table takes the mounted
            // filesystems with it when disposed.
            if (disposing) _fs.Dispose();
        }

        protected override void CreateDirectoryImpl(UPath path) => _fs.CreateDirectory(P(path));
        protected override bool DirectoryExistsImpl(UPath path) => _fs.DirectoryExists(P(path));
        protected override void MoveDirectoryImpl(UPath srcPath, UPath destPath) => _fs.MoveDirectory(P(srcPath), P(destPath));
        protected override void DeleteDirectoryImpl(UPath path, bool isRecursive) => _fs.DeleteDirectory(P(path), isRecursive);
        protected override void CopyFileImpl(UPath srcPath, UPath destPath, bool overwrite) => _fs.CopyFile(P(srcPath), P(destPath));
        protected override void ReplaceFileImpl(UPath srcPath, UPath destPath, UPath destBackupPath, bool ignoreMetadataErrors) => throw new NotSupportedException();
        protected override long GetFileLengthImpl(UPath path)
        {
            // The length comes from opening the file for reading and asking the stream.
            using (var strm = _fs.OpenRead(P(path))) return strm.Length;
        }
        protected override bool FileExistsImpl(UPath path) => _fs.FileExists(P(path));
        protected override void MoveFileImpl(UPath srcPath, UPath destPath) => _fs.MoveFile(P(srcPath), P(destPath));
        protected override void DeleteFileImpl(UPath path) => _fs.DeleteFile(P(path));
        protected override Stream OpenFileImpl(UPath path, FileMode mode, FileAccess access, FileShare share) => _fs.Open(P(path), mode, access, share);
        protected override FileAttributes GetAttributesImpl(UPath path) => _fs.GetAttributes(P(path));
        protected override void SetAttributesImpl(UPath path, FileAttributes attributes) => _fs.SetAttributes(P(path), attributes);
        protected override DateTime GetCreationTimeImpl(UPath path) => _fs.GetCreationTime(P(path));
        protected override void SetCreationTimeImpl(UPath path, DateTime time) => _fs.SetCreationTime(P(path), time);
        protected override DateTime GetLastAccessTimeImpl(UPath path) => _fs.GetLastAccessTime(P(path));
        protected override void SetLastAccessTimeImpl(UPath path, DateTime time) => _fs.SetLastAccessTime(P(path), time);
        protected override DateTime GetLastWriteTimeImpl(UPath path) => _fs.GetLastWriteTime(P(path));
        protected override void SetLastWriteTimeImpl(UPath path, DateTime time) => _fs.SetLastWriteTime(P(path), time);
        /// <summary>
        /// Zio passes the link first and its target second; the virtual call takes them the other
        /// way round.
        /// </summary>
        protected override void CreateSymbolicLinkImpl(UPath path, UPath pathToTarget) => _fs.CreateSymlink(P(pathToTarget), P(path));
        protected override bool TryResolveLinkTargetImpl(UPath linkPath, out UPath resolvedPath)
        {
            var isLink = _fs.SymlinkExists(P(linkPath));
            // When the entry is no link, resolvedPath is default and the result is false.
            resolvedPath = isLink ? _fs.ReadLink(P(linkPath)).Path : default;
            return isLink;
        }
        protected override IEnumerable<UPath> EnumeratePathsImpl(UPath path, string searchPattern, SearchOption searchOption, SearchTarget searchTarget)
        {
            // Parse takes path and pattern by reference and may adjust both before any entry is
            // matched.
            var search = SearchPattern.Parse(ref path, ref searchPattern);
            foreach (var entry in _fs.EnumerateFileSystemEntries(P(path)))
            {
                // A link to a folder does not count as a folder, so it is never recursed into and
                // a looping link can't recurse forever.
                var isDirectory = _fs.DirectoryExists(entry) && !_fs.SymlinkExists(entry);
                // Both returns every matching entry; Directory returns folders only, and File
                // everything else, links to folders included.
                if (search.Match(entry.Name) && (searchTarget == SearchTarget.Both || (searchTarget == SearchTarget.Directory) == isDirectory))
                    yield return entry.Path;
                // Recursion passes the same pattern and options down. Being an iterator, it only
                // walks a subfolder when the caller reads that far.
                if (isDirectory && searchOption == SearchOption.AllDirectories)
                    foreach (var sub in EnumeratePathsImpl(entry.Path, searchPattern, searchOption, searchTarget))
                        yield return sub;
            }
        }
        protected override IEnumerable<FileSystemItem> EnumerateItemsImpl(UPath path, SearchOption searchOption, SearchPredicate searchPredicate) => throw new NotSupportedException();
        protected override IFileSystemWatcher WatchImpl(UPath path) => throw new NotSupportedException();
        /// <summary>
        /// Path conversion is handed to the wrapped filesystem in both directions.
        /// </summary>
        protected override string ConvertPathToInternalImpl(UPath path) => _fs.ConvertPathFromUnixPath(P(path));
        protected override UPath ConvertPathFromInternalImpl(string innerPath) => _fs.ConvertPathToUnixPath(innerPath).Path;
    }
}
