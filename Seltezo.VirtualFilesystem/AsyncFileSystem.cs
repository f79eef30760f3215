/*
 * Builds a full virtual filesystem on top of a small set of abstract async operations that a
 * subclass supplies: create, delete, existence checks, timestamps, move, open and raw entry
 * listing. Most synchronous members run their async counterpart on the thread pool through
 * Task.Run and block for the result, so both call styles share one implementation. File, directory
 * and symlink listings all filter the raw stream from EnumerateFileSystemEntriesAsync by running
 * existence checks on each entry. Symlink, attribute, hard link and watch support default to no-op
 * or negative answers that a subclass can override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltezo.VirtualFilesystem.Extensions;

namespace Seltezo.VirtualFilesystem
{
    public abstract class AsyncFileSystem : IVirtualFilesystem
    {
        public abstract Task CreateDirectoryAsync(UnixPath directory, CancellationToken token = default);

        public abstract Task DeleteDirectoryAsync(UnixPath path, CancellationToken token = default);

        public abstract Task DeleteFileAsync(UnixPath path, CancellationToken token = default);

        public abstract Task<bool> DirectoryExistsAsync(UnixPath path, CancellationToken token = default);

        public abstract Task<bool> FileExistsAsync(UnixPath path, CancellationToken token = default);

        public abstract Task<DateTime> GetCreationTimeAsync(UnixPath path, CancellationToken token = default);

        public abstract Task<DateTime> GetLastAccessTimeAsync(UnixPath path, CancellationToken token = default);

        public abstract Task<DateTime> GetLastWriteTimeAsync(UnixPath path, CancellationToken token = default);

        public abstract Task MoveDirectoryAsync(UnixPath src, UnixPath dest);

        public abstract Task MoveFileAsync(UnixPath src, UnixPath dest);

        public abstract Task<Stream> OpenAsync(UnixPath path, FileMode mode, FileAccess access, FileShare share, CancellationToken token = default);

        public abstract Task SetCreationTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);

        public abstract Task SetLastAccessTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);

        public abstract Task SetLastWriteTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);

        /// <summary>
        /// The pointer is built without checking that the path exists or what kind of entry it is;
        /// OpenEntry does that classification.
        /// </summary>
        public SymlinkPointer OpenSymlink(UnixPath path)
            => new SymlinkPointer(this, path);

        public FilePointer OpenFile(UnixPath path)
            => new FilePointer(this, path);

        public EntryPointer OpenEntry(UnixPath path)
        {
            // The symlink check runs first, so an entry for which SymlinkExists and also
            // FileExists or DirectoryExists return true becomes a SymlinkPointer. With the default
            // SymlinkExists, which always returns false, only the file and directory checks
            // decide. A path matching none of them yields a NonExistantPointer rather than null.
            if (SymlinkExists(path))
                return new SymlinkPointer(this, path);
            else if (FileExists(path))
                return new FilePointer(this, path);
            else if (DirectoryExists(path))
                return new DirectoryPointer(this, path);
            else
                return new NonExistantPointer(this, path);
        }

        public virtual void DeleteDirectory(UnixPath path, bool recursive)
        {
            // Children are removed depth-first so that the directory is already emptied when the
            // final non-recursive call runs. A link to a folder is removed itself, never followed.
            if (recursive)
            {
                foreach (var g in EnumerateFileSystemEntries(path))
                {
                    if (DirectoryExists(g) && !SymlinkExists(g))
                        DeleteDirectory(g, true);
                    else
                        DeleteFile(g);
                }
            }
            // Runs whether or not recursive is set; with recursive false, what happens to a
            // non-empty directory is left to the subclass's DeleteDirectoryAsync.
            DeleteDirectory(path);
        }

        public virtual async Task DeleteDirectoryAsync(UnixPath path, bool recursive, CancellationToken token = default)
        {
            if (recursive)
            {
                await foreach (var g in EnumerateFileSystemEntriesAsync(path, token))
                {
                    // Cancellation returns quietly without throwing, so the entries handled so far
                    // are gone while the rest of the tree and the directory itself remain.
                    if (token.IsCancellationRequested) return;
                    // As above, a link to a folder is removed itself, never followed.
                    if (await DirectoryExistsAsync(g, token) && !await SymlinkExistsAsync(g, token))
                        await DeleteDirectoryAsync(g, true, token);
                    else
                        await DeleteFileAsync(g, token);
                }
            }
            // With a token argument this call binds to the abstract two-parameter overload, not
            // back to this method, so recursion stops here.
            await DeleteDirectoryAsync(path, token);
        }


        /// <summary>
        /// The returned filesystem wraps this instance rather than copying it, so its operations
        /// act on this filesystem below the given path.
        /// </summary>
        public IVirtualFilesystem GetSubdirFilesystem(UnixPath path) =>
            new SubdirFilesystem(this, path);

        public DirectoryPointer OpenDirectory()
            => new DirectoryPointer(this);

        public DirectoryPointer OpenDirectory(UnixPath path)
            => new DirectoryPointer(this, path);

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// The parent is taken from UnixPath.Parent, with no check against this filesystem's
        /// contents.
        /// </summary>
        public virtual UnixPath UpPath(UnixPath path)
            => path.Parent;

        /// <summary>
        /// Relies on the conversion from string to UnixPath; subclasses with a different native
        /// path form override this and its counterpart.
        /// </summary>
        public virtual UnixPath ConvertPathToUnixPath(string path)
            => path;

        public virtual string ConvertPathFromUnixPath(UnixPath path)
            => path.ToString();

        public virtual bool CanWatch(UnixPath path)
            => false;

        public virtual void CreateDirectory(UnixPath directory)
        {
            // Running the async call inside Task.Run means its continuations do not need the
            // caller's synchronization context, so blocking here with Wait does not wait on a
            // thread it is holding. Wait wraps any failure in an AggregateException, whereas the
            // GetAwaiter().GetResult() wrappers below rethrow the original exception.
            Task.Run(async () => await CreateDirectoryAsync(directory)).Wait();
        }

        public virtual void CreateHardlink(UnixPath src, UnixPath dest)
        {
            Task.Run(async () => await CreateHardlinkAsync(src, dest)).Wait();
        }

        /// <summary>
        /// By default a hard link is emulated by copying src to dest through the CopyFileAsync
        /// extension.
        /// </summary>
        public virtual async Task CreateHardlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
        {
            await this.CopyFileAsync(src, dest, token);
        }

        public virtual void CreateSymlink(UnixPath src, UnixPath dest)
        {
            Task.Run(async () => await CreateSymlinkAsync(src, dest)).Wait();
        }

        /// <summary>
        /// Completes without creating anything; CanHandleSymlinks reports false to match.
        /// </summary>
        public virtual async Task CreateSymlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
        {
            await Task.FromResult(0);
        }

        public virtual bool CanHandleSymlinks(UnixPath path)
            => false;

        public virtual void DeleteDirectory(UnixPath path)
        {
            Task.Run(async () => await DeleteDirectoryAsync(path)).Wait();
        }

        public virtual void DeleteFile(UnixPath path)
        {
            Task.Run(async () => await DeleteFileAsync(path)).Wait();
        }

        public virtual bool DirectoryExists(UnixPath path)
        {
            var res = false;
            // The lambda assigns the captured local, and Wait returns only after that assignment,
            // so res holds the answer when it is returned.
            Task.Run(async () => res = await DirectoryExistsAsync(path)).Wait();
            return res;
        }

        public virtual IEnumerable<UnixPath> EnumerateDirectories(UnixPath path)
        {
            // MoveNextAsync is driven one item at a time, so the async source is only advanced as
            // far as the caller enumerates. DisposeAsync runs once the source reports no more
            // items, the caller stops early or an error ends the listing.
            var enumerator = EnumerateDirectoriesAsync(path).GetAsyncEnumerator();
            try
            {
                // GetResult rethrows the original exception from the source, and the finally block
                // still disposes the enumerator.
                while (Task.Run(async () => await enumerator.MoveNextAsync()).GetAwaiter().GetResult())
                    yield return enumerator.Current;
            }
            finally
            {
                Task.Run(async () => await enumerator.DisposeAsync()).Wait();
            }
        }

        public virtual IEnumerable<UnixPath> EnumerateFiles(UnixPath path)
        {
            var enumerator = EnumerateFilesAsync(path).GetAsyncEnumerator();
            try
            {
                while (Task.Run(async () => await enumerator.MoveNextAsync()).GetAwaiter().GetResult())
                    yield return enumerator.Current;
            }
            finally
            {
                Task.Run(async () => await enumerator.DisposeAsync()).Wait();
            }
        }

        /// <summary>
        /// Yields only entries that are files and not symlinks, so each entry costs one or two
        /// extra async checks. Cancellation ends the sequence with yield break instead of throwing.
        /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation
        /// reach this method.
        /// </summary>
        public virtual async IAsyncEnumerable<UnixPath> EnumerateFilesAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken token = default)
        {
            await foreach (var i in EnumerateFileSystemEntriesAsync(path, token))
            {
                if (token.IsCancellationRequested) yield break;
                if (await FileExistsAsync(i, token))
                    if (!await SymlinkExistsAsync(i, token))
                        yield return i;
            }
        }

        /// <summary>
        /// Same filter as EnumerateFilesAsync but for directories, which means a link to a folder
        /// is never listed here.
        /// </summary>
        public virtual async IAsyncEnumerable<UnixPath> EnumerateDirectoriesAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken token = default)
        {
            await foreach (var i in EnumerateFileSystemEntriesAsync(path, token))
            {
                if (token.IsCancellationRequested) yield break;
                if (await DirectoryExistsAsync(i, token))
                    if (!await SymlinkExistsAsync(i, token))
                        yield return i;
            }
        }

        /// <summary>
        /// With the default SymlinkExistsAsync this yields nothing, although every entry is still
        /// fetched and checked.
        /// </summary>
        public virtual async IAsyncEnumerable<UnixPath> EnumerateSymlinksAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken token = default)
        {
            await foreach (var i in EnumerateFileSystemEntriesAsync(path, token))
            {
                if (token.IsCancellationRequested) yield break;
                if (await SymlinkExistsAsync(i, token))
                    yield return i;
            }
        }

        public virtual bool FileExists(UnixPath path)
            => Task.Run(async () => await FileExistsAsync(path)).GetAwaiter().GetResult();

        public virtual FileAttributes GetAttributes(UnixPath path)
            => Task.Run(async () => await GetAttributesAsync(path)).GetAwaiter().GetResult();

        /// <summary>
        /// Reports Normal for every path, including paths that do not exist.
        /// </summary>
        public virtual Task<FileAttributes> GetAttributesAsync(UnixPath path, CancellationToken token = default)
            => Task.FromResult(FileAttributes.Normal);


        public virtual DateTime GetCreationTime(UnixPath path)
            => Task.Run(async () => await GetCreationTimeAsync(path)).GetAwaiter().GetResult();

        public virtual DateTime GetLastAccessTime(UnixPath path)
            => Task.Run(async () => await GetLastAccessTimeAsync(path)).GetAwaiter().GetResult();
        public virtual DateTime GetLastWriteTime(UnixPath path)
            => Task.Run(async () => await GetLastWriteTimeAsync(path)).GetAwaiter().GetResult();

        public virtual void MoveDirectory(UnixPath src, UnixPath dest)
        {
            Task.Run(async () => await MoveDirectoryAsync(src, dest)).Wait();
        }

        public virtual void MoveFile(UnixPath src, UnixPath dest)
        {
            Task.Run(async () => await MoveFileAsync(src, dest)).Wait();
        }

        /// <summary>
        /// Not virtual, so a subclass changes opening behavior only through OpenAsync.
        /// </summary>
        public Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share)
            => Task.Run(async () => await OpenAsync(path, mode, access, share)).GetAwaiter().GetResult();

        public virtual UnixPath ReadLink(UnixPath file)
            => Task.Run(async () => await ReadLinkAsync(file)).GetAwaiter().GetResult();

        /// <summary>
        /// Default treats every path as its own link target; for example, ReadLink("/a/b") returns
        /// "/a/b".
        /// </summary>
        public virtual async Task<UnixPath> ReadLinkAsync(UnixPath file, CancellationToken token = default)
            => await Task.FromResult(file);

        /// <summary>
        /// Default answer is false for every pair of paths.
        /// </summary>
        public virtual async Task<bool> SameFileSystemAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
            => await Task.FromResult(false);


        public virtual bool SameFileSystem(UnixPath src, UnixPath dest)
            => Task.Run(async () => await SameFileSystemAsync(src, dest)).GetAwaiter().GetResult();

        public virtual void SetAttributes(UnixPath path, FileAttributes attributes)
        {
            Task.Run(async () => await SetAttributesAsync(path, attributes)).Wait();
        }

        /// <summary>
        /// Completes without storing anything, so GetAttributesAsync still returns Normal
        /// afterwards.
        /// </summary>
        public virtual async Task SetAttributesAsync(UnixPath path, FileAttributes attributes, CancellationToken token = default)
        {
            await Task.FromResult(0);
        }

        public virtual void SetCreationTime(UnixPath path, DateTime time)
        {
            Task.Run(async () => await SetCreationTimeAsync(path, time)).Wait();
        }

        public virtual void SetLastAccessTime(UnixPath path, DateTime time)
        {
            Task.Run(async () => await SetLastAccessTimeAsync(path, time)).Wait();
        }

        public virtual void SetLastWriteTime(UnixPath path, DateTime time)
        {
            Task.Run(async () => await SetLastWriteTimeAsync(path, time)).Wait();
        }

        /// <summary>
        /// Default answer is false for every path, so the symlink exclusions in the file and
        /// directory listings and in recursive delete never exclude anything.
        /// </summary>
        public virtual async Task<bool> SymlinkExistsAsync(UnixPath file, CancellationToken token = default)
            => await Task.FromResult(false);

        public virtual bool SymlinkExists(UnixPath file)
            => Task.Run(async () => await SymlinkExistsAsync(file)).GetAwaiter().GetResult();

        /// <summary>
        /// Returns null rather than a watcher, consistent with CanWatch returning false.
        /// </summary>
        public virtual IVirtualWatcher WatchDirectory(UnixPath dir)
            => null;
        /// <summary>
        /// Not virtual; the sync listing always goes through the abstract async source.
        /// </summary>
        public IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path)
        {
            var enumerator = EnumerateFileSystemEntriesAsync(path).GetAsyncEnumerator();
            try
            {
                while (Task.Run(async () => await enumerator.MoveNextAsync()).GetAwaiter().GetResult())
                    yield return enumerator.Current;
            }
            finally
            {
                Task.Run(async () => await enumerator.DisposeAsync()).Wait();
            }
        }
        public IEnumerable<UnixPath> EnumerateSymlinks(UnixPath path)
        {
            var enumerator = EnumerateSymlinksAsync(path).GetAsyncEnumerator();
            try
            {
                while (Task.Run(async () => await enumerator.MoveNextAsync()).GetAwaiter().GetResult())
                    yield return enumerator.Current;
            }
            finally
            {
                Task.Run(async () => await enumerator.DisposeAsync()).Wait();
            }
        }
        /// <summary>
        /// Raw directory listing that every other listing and the recursive DeleteDirectory
        /// overloads draw their entries from; its token is passed on by the filtering enumerators.
        /// </summary>
        public abstract IAsyncEnumerable<UnixPath> EnumerateFileSystemEntriesAsync(UnixPath path, CancellationToken token = default);
    }
}
