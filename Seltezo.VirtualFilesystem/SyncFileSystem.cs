/*
 * Serves as a base for virtual filesystems whose storage is reached through blocking calls.
 * Subclasses implement the synchronous primitives, and most async members check the token once and
 * then run the matching synchronous member through Task.Run. Recursive deletion, the typed
 * enumerators and OpenEntry are all built from EnumerateFileSystemEntries plus the
 * DirectoryExists, FileExists and SymlinkExists probes, so overriding a probe changes how entries
 * are classified everywhere. Link support is off by default: SymlinkExists is false, CreateSymlink
 * does nothing, ReadLink returns its input and hardlinks go through CopyFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Seltezo.VirtualFilesystem.Extensions;

namespace Seltezo.VirtualFilesystem
{
    /// <summary>
    /// Holds no fields; every member reaches storage only through the abstract and virtual
    /// synchronous members, so implementing those is enough to get the async, pointer and
    /// subdirectory members working.
    /// </summary>
    public abstract class SyncFileSystem : IVirtualFilesystem
    {
        public abstract void CreateDirectory(UnixPath directory);
        public virtual async Task CreateDirectoryAsync(UnixPath directory, CancellationToken token = default)
        {
            // The token is checked only before the work is queued. Once Task.Run has started
            // CreateDirectory, the token has no effect, and a cancelled call returns without
            // error, so the caller cannot tell it from success. The other void wrappers here
            // follow the same pattern.
            if (token.IsCancellationRequested) return;
            await Task.Run(() => CreateDirectory(directory)); 
        }

        public virtual void CreateHardlink(UnixPath src, UnixPath dest)
        {
            // Instead of creating a link, the default hands src and dest to the CopyFile
            // extension.
            this.CopyFile(src, dest);
        }

        public virtual async Task CreateHardlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => CreateHardlink(src, dest));
        }

        public virtual void CreateSymlink(UnixPath src, UnixPath dest)
        {
            // The default is a no-op, consistent with SymlinkExists and CanHandleSymlinks both
            // returning false.
            return;
        }

        public virtual async Task CreateSymlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => CreateSymlink(src, dest));
        }

        public abstract void DeleteDirectory(UnixPath path);
        /// <summary>
        /// Children are removed before their parent, so the non-recursive overload always receives
        /// an emptied folder when recursive is true. Entries for which DirectoryExists is false, and
        /// links, are passed to DeleteFile, so a link to a folder is removed and never followed.
        /// </summary>
        public virtual void DeleteDirectory(UnixPath path, bool recursive)
        {
            if (recursive)
            {
                foreach (var entry in EnumerateFileSystemEntries(path))
                {
                    if (DirectoryExists(entry) && !SymlinkExists(entry))
                    {
                        // recursively delete
                        DeleteDirectory(entry, true);
                    }
                    else
                    {
                        DeleteFile(entry);
                    }
                }
            }

            // Runs in both cases; when recursive is false, a non-empty folder goes straight to the
            // subclass's DeleteDirectory, which decides what happens.
            DeleteDirectory(path);
        }

        public virtual async Task DeleteDirectoryAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => DeleteDirectory(path));
        }

        public virtual async Task DeleteDirectoryAsync(UnixPath path, bool recursive, CancellationToken token = default)
        {
            if (recursive)
            {
                // The enumeration gets the default token, so cancellation is seen only by the
                // check at the top of each iteration. Returning there leaves path and the
                // remaining entries in place, with no exception.
                await foreach (var entry in EnumerateFileSystemEntriesAsync(path, default)) 
                {
                    if (token.IsCancellationRequested) return;
                    // As in DeleteDirectory, a link to a folder is removed, never followed.
                    if (await DirectoryExistsAsync(entry) && !await SymlinkExistsAsync(entry))
                    {
                        // recursively delete
                        await DeleteDirectoryAsync(entry, true, token);
                    }
                    else
                    {
                        await DeleteFileAsync(entry, token);
                    }
                }
            }
            // Reached only if the loop was not cancelled; the one-token overload checks the token
            // again before removing path itself.
            await DeleteDirectoryAsync(path, token);
        }

        public abstract void DeleteFile(UnixPath path);
        public virtual async Task DeleteFileAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => DeleteFile(path));
        }

        public abstract bool DirectoryExists(UnixPath path);
        /// <summary>
        /// Not virtual, unlike FileExistsAsync, so the enumerators and the recursive delete always
        /// use this wrapper. A cancelled call returns false, the same as a missing directory.
        /// </summary>
        public async Task<bool> DirectoryExistsAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return false;
            return await Task.Run(() => DirectoryExists(path));
        }

        public IEnumerable<UnixPath> EnumerateDirectories(UnixPath path)
        {
            foreach (var entry in EnumerateFileSystemEntries(path))
            {
                // A symlink to a folder passes DirectoryExists but is skipped, so walks built on
                // this method do not follow links. With the default SymlinkExists of false,
                // nothing is skipped.
                if (DirectoryExists(entry) && !SymlinkExists(entry))
                {
                    yield return entry;
                }
            }
        }
        
        public async IAsyncEnumerable<UnixPath> EnumerateDirectoriesAsync(UnixPath path, [EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach (var entry in EnumerateFileSystemEntriesAsync(path, default)) {
                if (token.IsCancellationRequested) yield break;
                // Each entry costs up to two Task.Run calls, and the probes get no token, so
                // cancellation is seen only between entries, where it ends the sequence silently.
                if (await DirectoryExistsAsync(entry) && !(await SymlinkExistsAsync(entry)))
                {
                    yield return entry;
                }
            }
        }
        public IEnumerable<UnixPath> EnumerateFiles(UnixPath path)
        {
            foreach (var entry in EnumerateFileSystemEntries(path))
            {
                // An entry counts as a file only if FileExists is true and it is not a link. An
                // entry for which neither FileExists nor DirectoryExists is true appears in
                // neither this method nor EnumerateDirectories.
                if (FileExists(entry) && !SymlinkExists(entry))
                {
                    yield return entry;
                }
            }
        }

        public async IAsyncEnumerable<UnixPath> EnumerateFilesAsync(UnixPath path, [EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach (var entry in EnumerateFileSystemEntriesAsync(path, default))
            {
                if (token.IsCancellationRequested) yield break;
                if (await FileExistsAsync(entry) && !(await SymlinkExistsAsync(entry)))
                {
                    yield return entry;
                }
            }
        }

        public abstract IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path);
        // default, enumerates all entries and yields them
        public virtual async IAsyncEnumerable<UnixPath> EnumerateFileSystemEntriesAsync(UnixPath path, [EnumeratorCancellation] CancellationToken token = default) 
        {
            // The synchronous enumerator runs on the caller's thread, and Task.FromResult is
            // already complete, so every step finishes synchronously. Overriding this member gives
            // real async listing to all the async enumerators built on it.
            foreach (var item in EnumerateFileSystemEntries(path))
            {
                if (token.IsCancellationRequested) yield break;
                yield return await Task.FromResult(item);
            }
        }

        public abstract bool FileExists(UnixPath path);
        public virtual async Task<bool> FileExistsAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return false;
            return await Task.Run(() => FileExists(path));
        }

        public virtual FileAttributes GetAttributes(UnixPath path)
        {
            // Returns Normal for every path, including missing ones, and SetAttributes below
            // discards its input, so attributes only round-trip if both are overridden.
            return FileAttributes.Normal;
        }

        public virtual async Task<FileAttributes> GetAttributesAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return FileAttributes.Normal;
            return await Task.Run(() => GetAttributes(path));
        }

        public virtual async Task<DateTime> GetCreationTimeAsync(UnixPath path, CancellationToken token = default)
        {
            // A cancelled call returns the current local time, not a value read from path; the
            // access and write time getters below do the same.
            if (token.IsCancellationRequested) return DateTime.Now;
            return await Task.Run(() => GetCreationTime(path));
        }

        public abstract DateTime GetCreationTime(UnixPath path);

        public virtual async Task<DateTime> GetLastAccessTimeAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return DateTime.Now;
            return await Task.Run(() => GetLastAccessTime(path));
        }

        public abstract DateTime GetLastAccessTime(UnixPath path);

        public virtual async Task<DateTime> GetLastWriteTimeAsync(UnixPath path, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return DateTime.Now;
            return await Task.Run(() => GetLastWriteTime(path));
        }

        public abstract DateTime GetLastWriteTime(UnixPath path);

        /// <summary>
        /// Takes no token, so unlike the other wrappers it cannot be skipped by cancellation;
        /// MoveFileAsync below is the same.
        /// </summary>
        public virtual async Task MoveDirectoryAsync(UnixPath src, UnixPath dest) => await Task.Run(() => MoveDirectory(src, dest));

        public abstract void MoveDirectory(UnixPath src, UnixPath dest);
        public virtual async Task MoveFileAsync(UnixPath src, UnixPath dest) => await Task.Run(() => MoveFile(src, dest));

        public abstract void MoveFile(UnixPath src, UnixPath dest);
        public virtual async Task<Stream> OpenAsync(UnixPath path, FileMode mode, FileAccess access, FileShare share, CancellationToken token = default)
        {
            // A cancelled open returns Stream.Null, which reads as empty and discards writes,
            // instead of throwing, so nothing is opened that the caller would need to release.
            if (token.IsCancellationRequested) return Stream.Null;
            return await Task.Run(() => Open(path, mode, access, share));
        }

        public abstract Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share);

        public virtual void Dispose() { }

        /// <summary>
        /// The default treats every path as its own target, matching SymlinkExists being false
        /// here.
        /// </summary>
        public virtual UnixPath ReadLink(UnixPath file) => file;
        public virtual async Task<UnixPath> ReadLinkAsync(UnixPath file, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return file;
            return await Task.Run(() => ReadLink(file));
        }

        public virtual async Task<bool> SameFileSystemAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return false;
            return await Task.Run(() => SameFileSystem(src, dest));
        }

        public virtual bool SameFileSystem(UnixPath src, UnixPath dest) => false;
        public virtual void SetAttributes(UnixPath path, FileAttributes attributes) { }
        public virtual async Task SetAttributesAsync(UnixPath path, FileAttributes attributes, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => SetAttributes(path, attributes));
        }

        public virtual async Task SetCreationTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => SetCreationTime(path, time));
        }

        public abstract void SetCreationTime(UnixPath path, DateTime time);
        public virtual async Task SetLastAccessTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => SetLastAccessTime(path, time));
        }

        public abstract void SetLastAccessTime(UnixPath path, DateTime time);
        public virtual async Task SetLastWriteTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return;
            await Task.Run(() => SetLastWriteTime(path, time));
        }

        public abstract void SetLastWriteTime(UnixPath path, DateTime time);
        public virtual async Task<bool> SymlinkExistsAsync(UnixPath file, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return false;
            return await Task.Run(() => SymlinkExists(file));
        }

        public virtual bool SymlinkExists(UnixPath file) => false;

        public virtual IVirtualWatcher? WatchDirectory(UnixPath dir) => null;
        public virtual bool CanWatch(UnixPath path) => false;
        public virtual bool CanHandleSymlinks(UnixPath path) => false;
        public virtual UnixPath UpPath(UnixPath path)
        {
            return path.Parent;
        }
        public IVirtualFilesystem GetSubdirFilesystem(UnixPath path)
        {
            // Passes this instance and path to SubdirFilesystem, so the view reaches storage
            // through this object.
            return new SubdirFilesystem(this, path);
        }

        // entry pointer openers
        public SymlinkPointer OpenSymlink(UnixPath path) => new(this, path);
        public FilePointer OpenFile(UnixPath path) => new(this, path);
        public DirectoryPointer OpenDirectory(UnixPath path) => new(this, path);
        public DirectoryPointer OpenDirectory() => new(this);
        public EntryPointer OpenEntry(UnixPath path)
        {
            // Order matters: SymlinkExists is tested first, so a link to a file or folder yields a
            // SymlinkPointer rather than the pointer for its target. FileExists is tested before
            // DirectoryExists, and a path matching none of the three gets a NonExistantPointer
            // rather than null.
            if (SymlinkExists(path))
            {
                return new SymlinkPointer(this, path);
            }
            else if (FileExists(path))
            {
                return new FilePointer(this, path);
            }
            else if (DirectoryExists(path))
            {
                return new DirectoryPointer(this, path);
            }
            return new NonExistantPointer(this, path);
        }
        public virtual UnixPath ConvertPathToUnixPath(string path)
        {
            // Relies on the implicit conversion from string to UnixPath; together with
            // ConvertPathFromUnixPath this is the default identity mapping between native and Unix
            // paths.
            return path;
        }

        public virtual string ConvertPathFromUnixPath(UnixPath path)
        {
            return path.ToString();
        }

        public IEnumerable<UnixPath> EnumerateSymlinks(UnixPath path)
        {
            foreach (var entry in EnumerateFileSystemEntries(path))
            {
                // Unlike EnumerateFiles and EnumerateDirectories, this does not check what a link
                // points to, so links of every kind appear here. With the default SymlinkExists,
                // nothing does.
                if (SymlinkExists(entry))
                {
                    yield return entry;
                }
            }
        }
        public async IAsyncEnumerable<UnixPath> EnumerateSymlinksAsync(UnixPath path, [EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach (var entry in EnumerateFileSystemEntriesAsync(path, default))
            {
                // As in the other async enumerators, cancellation ends the sequence between
                // entries without an exception.
                if (token.IsCancellationRequested) yield break;
                if (await SymlinkExistsAsync(entry))
                {
                    yield return entry;
                }
            }
        }
    }
}
