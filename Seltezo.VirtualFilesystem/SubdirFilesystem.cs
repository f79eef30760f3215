/*
 * Presents one directory of another IVirtualFilesystem as if it were the root of its own
 * filesystem. Most members forward to the wrapped filesystem after combining the stored base path
 * with the caller's path through UnixPath's / operator. Enumeration members also work in reverse:
 * each path returned by the wrapped filesystem goes through ChopOff, which drops as many leading
 * parts as the base path has, so callers get paths relative to the subdirectory. Both fields are
 * set once in the constructor and never reassigned. Wrappers can be stacked, because
 * GetSubdirFilesystem wraps this instance and each layer adds and removes its own prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Seltezo.VirtualFilesystem;
using System.Collections.Generic;
using System.Threading;

namespace Seltezo.VirtualFilesystem
{

    /// <summary>
    /// Holds no state beyond the wrapped filesystem and the base path, so calls on one instance
    /// share nothing else.
    /// </summary>
    public class SubdirFilesystem : IVirtualFilesystem
    {
        /// <summary>
        /// Filesystem that receives every forwarded call; it may itself be another
        /// SubdirFilesystem.
        /// </summary>
        IVirtualFilesystem _fs;
        /// <summary>
        /// Base path placed in front of incoming paths; its part count is also what ChopOff strips
        /// from returned paths.
        /// </summary>
        UnixPath _path;
        /// <summary>
        /// Stores both arguments as given, with no check that the directory exists or that either
        /// argument is non-null.
        /// </summary>
        public SubdirFilesystem(IVirtualFilesystem fs, UnixPath path)
        {
            _fs = fs;
            _path = path;
        }
        public bool CanHandleSymlinks(UnixPath path)
            => _fs.CanHandleSymlinks(_path / path);

        public bool CanWatch(UnixPath path)
            => _fs.CanWatch(_path / path);

        /// <summary>
        /// Turns a path from the wrapped filesystem into one relative to _path by skipping the
        /// first _path.Parts.Length parts. It compares only counts, not the parts themselves. For
        /// example, with _path parts [data, logs] and an item with parts [data, logs, a.txt],
        /// Skip(2) leaves [a.txt].
        /// </summary>
        UnixPath ChopOff(UnixPath path){
            // Strictly greater is required, so a path exactly as long as _path (the subdirectory
            // itself) does not take this branch.
            if(path.Parts.Length > _path.Parts.Length)
                return new UnixPath(path.Parts.Skip(_path.Parts.Length));
            // Paths with as many parts as _path or fewer come back as a new UnixPath built with no
            // parts; with _path [data, logs], both [data, logs] and [data] end up here.
            return new UnixPath();
        }

        /// <summary>
        /// Unlike most members, the path is passed through unchanged and is not combined with
        /// _path, so conversions follow the wrapped filesystem's own layout.
        /// </summary>
        public string ConvertPathFromUnixPath(UnixPath path)
            => _fs.ConvertPathFromUnixPath(path);

        /// <summary>
        /// Also forwards the string unchanged, so the returned UnixPath is neither prefixed nor
        /// passed through ChopOff.
        /// </summary>
        public UnixPath ConvertPathToUnixPath(string path)
            => _fs.ConvertPathToUnixPath(path);

        public void CreateDirectory(UnixPath directory)
            =>_fs.CreateDirectory(_path / directory);

        public async Task CreateDirectoryAsync(UnixPath directory, CancellationToken token = default)
            => await _fs.CreateDirectoryAsync(_path / directory, token);

        public void CreateHardlink(UnixPath src, UnixPath dest)
                    =>_fs.CreateHardlink(_path / src, _path / dest);

        public async Task CreateHardlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
            => await _fs.CreateHardlinkAsync(_path / src, _path / dest, token);

        public void CreateSymlink(UnixPath src, UnixPath dest)
                    =>_fs.CreateSymlink(_path / src, _path / dest);
                
        public async Task CreateSymlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
            => await _fs.CreateSymlinkAsync(_path / src, _path / dest, token);

        public void DeleteDirectory(UnixPath path)            
            => _fs.DeleteDirectory(_path / path);

        public async Task DeleteDirectoryAsync(UnixPath path, CancellationToken token = default)
            => await _fs.DeleteDirectoryAsync(_path / path, token);

        public void DeleteFile(UnixPath path)            
            => _fs.DeleteFile(_path / path);

        public async Task DeleteFileAsync(UnixPath path, CancellationToken token = default)
            => await _fs.DeleteFileAsync(_path / path, token);

        public bool DirectoryExists(UnixPath path)
            => _fs.DirectoryExists(_path / path);

        public async Task<bool> DirectoryExistsAsync(UnixPath path, CancellationToken token = default)
            => await _fs.DirectoryExistsAsync(_path / path, token);

        /// <summary>
        /// Does nothing, so disposing this wrapper leaves _fs open; whoever supplied _fs stays
        /// responsible for disposing it.
        /// </summary>
        public void Dispose(){

        }

        /// <summary>
        /// Lazy iterator: nothing runs against _fs until the caller starts enumerating, and each
        /// item is converted by ChopOff as it is yielded.
        /// </summary>
        public IEnumerable<UnixPath> EnumerateDirectories(UnixPath path)
        {
            foreach (var item in _fs.EnumerateDirectories(_path / path))
                yield return ChopOff(item);
        }

        /// <summary>
        /// The EnumeratorCancellation attribute lets a token passed through WithCancellation reach
        /// this parameter; the same token is also forwarded to the inner enumeration.
        /// </summary>
        public async IAsyncEnumerable<UnixPath> EnumerateDirectoriesAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach(var item in _fs.EnumerateDirectoriesAsync(_path / path, token)){
                // Cancellation checked between items ends the sequence quietly with a break
                // instead of throwing; the same pattern appears in the other async enumerations
                // below.
                if(token.IsCancellationRequested)
                    break;
                yield return ChopOff(item);
            }
        }

        public IEnumerable<UnixPath> EnumerateFiles(UnixPath path)
        {
            foreach (var item in _fs.EnumerateFiles(_path / path))
                yield return ChopOff(item);
        }

        public async IAsyncEnumerable<UnixPath> EnumerateFilesAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach(var item in _fs.EnumerateFilesAsync(_path / path, token)){
                if(token.IsCancellationRequested)
                    break;
                yield return ChopOff(item);
            }
        }

        public bool FileExists(UnixPath path)
            => _fs.FileExists(_path / path);

        public async Task<bool> FileExistsAsync(UnixPath path, CancellationToken token = default)
            => await _fs.FileExistsAsync(_path / path, token);

        public FileAttributes GetAttributes(UnixPath path)
            => _fs.GetAttributes(_path / path);

        public async Task<FileAttributes> GetAttributesAsync(UnixPath path, CancellationToken token = default)
            => await _fs.GetAttributesAsync(_path / path, token);

        public DateTime GetCreationTime(UnixPath path)
            => _fs.GetCreationTime(_path / path);

        public async Task<DateTime> GetCreationTimeAsync(UnixPath path, CancellationToken token = default)
            => await _fs.GetCreationTimeAsync(_path / path, token);

        public DateTime GetLastAccessTime(UnixPath path)
            => _fs.GetLastAccessTime(_path / path);

        public async Task<DateTime> GetLastAccessTimeAsync(UnixPath path, CancellationToken token = default)
            => await _fs.GetLastAccessTimeAsync(_path / path, token);

        public DateTime GetLastWriteTime(UnixPath path)
            => _fs.GetLastWriteTime(_path / path);

        public async Task<DateTime> GetLastWriteTimeAsync(UnixPath path, CancellationToken token = default)
            => await _fs.GetLastWriteTimeAsync(_path / path, token);

        /// <summary>
        /// Wraps this instance rather than _fs, so a call on the nested wrapper passes through both
        /// layers, and each layer adds its own prefix on the way in and removes it on the way out.
        /// </summary>
        public IVirtualFilesystem GetSubdirFilesystem(UnixPath path)
            => new SubdirFilesystem(this, path);

        public void MoveDirectory(UnixPath src, UnixPath dest)
            => _fs.MoveDirectory(_path / src, _path / dest);

        /// <summary>
        /// Takes no cancellation token, so none reaches _fs; MoveFileAsync below is the same.
        /// </summary>
        public async Task MoveDirectoryAsync(UnixPath src, UnixPath dest)
            => await _fs.MoveDirectoryAsync(_path / src, _path / dest);

        public void MoveFile(UnixPath src, UnixPath dest)
            => _fs.MoveFile(_path / src, _path / dest);

        public async Task MoveFileAsync(UnixPath src, UnixPath dest)
            => await _fs.MoveFileAsync(_path / src, _path / dest);

        public Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share)
            => _fs.Open(_path / path, mode, access, share);

        public async Task<Stream> OpenAsync(UnixPath path, FileMode mode, FileAccess access, FileShare share, CancellationToken token = default)
            => await _fs.OpenAsync(_path /path, mode, access, share, token);

        /// <summary>
        /// The pointer is bound to this wrapper, not to _fs, so any operations it performs go
        /// through the prefixing here.
        /// </summary>
        public DirectoryPointer OpenDirectory()
            => new DirectoryPointer(this);

        /// <summary>
        /// Keeps the relative path and this wrapper, unlike OpenEntry, OpenFile and OpenSymlink
        /// below, which return whatever _fs builds for the prefixed path.
        /// </summary>
        public DirectoryPointer OpenDirectory(UnixPath path)
            => new DirectoryPointer(this, path);

        public UnixPath ReadLink(UnixPath file)
            => _fs.ReadLink(_path / file);

        public async Task<UnixPath> ReadLinkAsync(UnixPath file, CancellationToken token = default)
            => await _fs.ReadLinkAsync(_path / file, token);

        public bool SameFileSystem(UnixPath src, UnixPath dest)
            => _fs.SameFileSystem(_path / src, _path / dest);

        public async Task<bool> SameFileSystemAsync(UnixPath src, UnixPath dest, CancellationToken token = default)
            => await _fs.SameFileSystemAsync(_path / src, _path / dest, token);

        public void SetAttributes(UnixPath path, FileAttributes attributes)
            => _fs.SetAttributes(_path / path, attributes);

        public async Task SetAttributesAsync(UnixPath path, FileAttributes attributes, CancellationToken token = default)
            => await _fs.SetAttributesAsync(_path / path, attributes, token);

        public void SetCreationTime(UnixPath path, DateTime time)
            => _fs.SetCreationTime(_path / path, time);

        public async Task SetCreationTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
            => await _fs.SetCreationTimeAsync(_path / path, time, token);

        public void SetLastAccessTime(UnixPath path, DateTime time)
            => _fs.SetLastAccessTime(_path / path, time);

        public async Task SetLastAccessTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
            => await _fs.SetLastAccessTimeAsync(_path / path, time, token);

        public void SetLastWriteTime(UnixPath path, DateTime time)
            => _fs.SetLastWriteTime(_path / path, time);

        public async Task SetLastWriteTimeAsync(UnixPath path, DateTime time, CancellationToken token = default)
            => await _fs.SetLastWriteTimeAsync(_path / path, time, token);

        public bool SymlinkExists(UnixPath file)
            => _fs.SymlinkExists(_path / file);

        public async Task<bool> SymlinkExistsAsync(UnixPath file, CancellationToken token = default)
            => await _fs.SymlinkExistsAsync(_path / file, token);

        /// <summary>
        /// Computed from the path alone through Parent, without consulting _fs or _path.
        /// </summary>
        public UnixPath UpPath(UnixPath path)
            => path.Parent;

        public IVirtualWatcher WatchDirectory(UnixPath dir)
            => _fs.WatchDirectory(_path / dir);

        /// <summary>
        /// The returned pointer comes straight from _fs for the combined path, so it belongs to the
        /// wrapped filesystem, not to this wrapper.
        /// </summary>
        public EntryPointer OpenEntry(UnixPath path)
            => _fs.OpenEntry(_path / path);

        public FilePointer OpenFile(UnixPath path)
            => _fs.OpenFile(_path / path);

        public SymlinkPointer OpenSymlink(UnixPath path)
            => _fs.OpenSymlink(_path / path);

        /// <summary>
        /// Same lazy, ChopOff-per-item pattern as EnumerateDirectories, applied to all entry kinds
        /// reported by _fs.
        /// </summary>
        public IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path)
        {
            foreach (var item in _fs.EnumerateFileSystemEntries(_path / path))
                yield return ChopOff(item);
        }

        public IEnumerable<UnixPath> EnumerateSymlinks(UnixPath path)
        {
            foreach (var item in _fs.EnumerateSymlinks(_path / path))
                yield return ChopOff(item);
        }

        public async IAsyncEnumerable<UnixPath> EnumerateSymlinksAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach(var item in _fs.EnumerateSymlinksAsync(_path / path, token)){
                if(token.IsCancellationRequested)
                    break;
                yield return ChopOff(item);
            }
        }

        public async IAsyncEnumerable<UnixPath> EnumerateFileSystemEntriesAsync(UnixPath path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            await foreach(var item in _fs.EnumerateFileSystemEntriesAsync(_path / path, token)){
                if(token.IsCancellationRequested)
                    break;
                yield return ChopOff(item);
            }
        }

        /// <summary>
        /// Overload with an explicit recursive flag; the single-argument DeleteDirectory above
        /// forwards to the wrapped filesystem's one-argument overload, so its behaviour is decided
        /// there.
        /// </summary>
        public void DeleteDirectory(UnixPath path, bool recursive)
            => _fs.DeleteDirectory(_path / path, recursive);

        public async Task DeleteDirectoryAsync(UnixPath path, bool recursive, CancellationToken token = default)       
            => await _fs.DeleteDirectoryAsync(_path / path, recursive, token);
    }
}
