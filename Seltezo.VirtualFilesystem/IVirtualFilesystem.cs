using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System;
namespace Seltezo.VirtualFilesystem
{
    /// <summary>
    /// The contract that each backing store implements. Paths are always virtual UnixPath values.
    /// Most operations come as a sync method and an async method that takes an optional
    /// CancellationToken. EntryPointer and its subclasses only forward to these members, so their
    /// behaviour follows from the implementation: for example, FilePointer.Name calls MoveFile,
    /// SymlinkPointer renames call ReadLink, DeleteFile and CreateSymlink in that order, and
    /// EntryPointer.Up calls UpPath. The UnixPath values passed in can be mutated later by their
    /// callers, so copy them before keeping them. The enumerate methods return paths, not handles.
    /// DirectoryPointer turns them into handles, and for mixed entries it uses OpenEntry to pick
    /// the kind.
    /// </summary>
    public interface IVirtualFilesystem : IDisposable
    {
        /// <summary>
        /// Gets a filesystem that is a folder containing this filesystem.
        /// </summary>
        /// <param name="path">Path of the filesystem in the base filesystem</param>
        IVirtualFilesystem GetSubdirFilesystem(UnixPath path);

        /// <summary>
        /// Returns an EntryPointer for the filesystem entry given
        /// </summary>
        /// <param name="path">The path to the entry</param>
        /// <returns>A pointer to an entry</returns>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="UnauthorizedAccessException"></exception>
        EntryPointer OpenEntry(UnixPath path);

		/// <summary>
		/// Returns an FilePointer to the filesystem entry given
		/// </summary>
		/// <param name="path">The path to the entry</param>
		/// <returns>A pointer to an entry</returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		FilePointer OpenFile(UnixPath path);

		/// <summary>
		/// Returns an DirectoryPointer to the filesystem entry given
		/// </summary>
		/// <param name="path">The path to the entry</param>
		/// <returns>A pointer to an entry</returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		DirectoryPointer OpenDirectory();

		/// <summary>
		/// Returns an DirectoryPointer to the filesystem entry given
		/// </summary>
		/// <param name="path">The path to the entry</param>
		/// <returns>A pointer to an entry</returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		DirectoryPointer OpenDirectory(UnixPath path);

		/// <summary>
		/// Returns an SymlinkPointer to the filesystem entry given
		/// </summary>
		/// <param name="path">The path to the entry</param>
		/// <returns>A pointer to an entry</returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="UnauthorizedAccessException"></exception>
		SymlinkPointer OpenSymlink(UnixPath path);
		/// <summary>
		/// Returns the path of the "parent" directory of the given path
		/// </summary>
		/// <param name="path">A path on this file system</param>
		UnixPath UpPath(UnixPath path);
        /// <summary>
        /// This function converts a path used on this file system to the path used to access it locally.
        /// </summary>
        UnixPath ConvertPathToUnixPath(string path);
        /// <summary>
        /// This function converts a path used on this file system to the path used to access it locally.
        /// </summary>
        string ConvertPathFromUnixPath(UnixPath path);
        /// <summary>
        /// This function opens the given file in the current write/read access levels.
        /// </summary>
        /// <param name="path">The to open inside the current virtual mount point</param>
        /// <param name="mode">The mode to open the file in</param>
        /// <param name="access">How the stream is used</param>
        /// <param name="share">How the stream is shared</param>
        /// <returns>The stream that was opened</returns>
        Stream Open(UnixPath path, FileMode mode, FileAccess access, FileShare share);
        /// <summary>
        /// This function opens the given file in the current write/read access levels.
        /// </summary>
        /// <param name="path">The to open inside the current virtual mount point</param>
        /// <param name="mode">The mode to open the file in</param>
        /// <param name="access">How the stream is used</param>
        /// <param name="share">How the stream is shared</param>
        /// <returns>The stream that was opened</returns>
        Task<Stream> OpenAsync(UnixPath path, FileMode mode, FileAccess access, FileShare share, CancellationToken token = default);

        /// <summary>
        /// This function creates a directory. If the Directory already exists noting happens.
        /// </summary>
        /// <param name="directory">The directory to create</param>
        void CreateDirectory(UnixPath directory);

        /// <summary>
        /// This function creates a directory. If the Directory already exists noting happens.
        /// </summary>
        /// <param name="directory">The directory to create</param>
        Task CreateDirectoryAsync(UnixPath directory, CancellationToken token = default);

        /// <summary>
        /// This function gets all of the entries inside a Directory
        /// </summary>
        /// <param name="path">The directory to get the entries from</param>
        /// <returns>All of the entries inside it</returns>
        IEnumerable<UnixPath> EnumerateFileSystemEntries(UnixPath path);
        /// <summary>
        /// This function gets all of the files inside a Directory
        /// </summary>
        /// <param name="path">The directory to get the entries from</param>
        /// <returns>All of the entries inside it</returns>
        IEnumerable<UnixPath> EnumerateFiles(UnixPath path);
        /// <summary>
        /// This function gets all of the directories inside a Directory
        /// </summary>
        /// <param name="path">The directory to get the entries from</param>
        /// <returns>All of the entries inside it</returns>
        IEnumerable<UnixPath> EnumerateDirectories(UnixPath path);
        /// <summary>
        /// This function gets all of the symlinks inside a Directory
        /// </summary>
        /// <param name="path">The directory to get the entries from</param>
        /// <returns>All of the entries inside it</returns>
        IEnumerable<UnixPath> EnumerateSymlinks(UnixPath path);

        /// <summary>
        /// The async version of EnumerateFiles. Results are streamed, so cancelling stops further
        /// items.
        /// </summary>
        IAsyncEnumerable<UnixPath> EnumerateFilesAsync(UnixPath path, CancellationToken token = default);

        /// <summary>
        /// The async version of EnumerateDirectories. Results are streamed and can be cancelled.
        /// </summary>
        IAsyncEnumerable<UnixPath> EnumerateDirectoriesAsync(UnixPath path, CancellationToken token = default);

        /// <summary>
        /// The async version of EnumerateSymlinks. Results are streamed and can be cancelled.
        /// </summary>
        IAsyncEnumerable<UnixPath> EnumerateSymlinksAsync(UnixPath path, CancellationToken token = default);

        /// <summary>
        /// The async version of EnumerateFileSystemEntries. It yields paths of every kind.
        /// </summary>
        IAsyncEnumerable<UnixPath> EnumerateFileSystemEntriesAsync(UnixPath path, CancellationToken token = default);

        /// <summary>
        /// This function checks if a directory exists.
        /// </summary>
        /// <param name="path">The directory to check if exists</param>
        /// <returns>If the directory exists or not</returns>
        bool DirectoryExists(UnixPath path);
        /// <summary>
        /// This function checks if a directory exists.
        /// </summary>
        /// <param name="path">The directory to check if exists</param>
        /// <returns>If the directory exists or not</returns>
        Task<bool> DirectoryExistsAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// This function checks if a file exists.
        /// </summary>
        /// <param name="path">The file to check if exists</param>
        /// <returns>If the file exists or not</returns>
        bool FileExists(UnixPath path);
        /// <summary>
        /// This function checks if a file exists.
        /// </summary>
        /// <param name="path">The file to check if exists</param>
        /// <returns>If the file exists or not</returns>
        Task<bool> FileExistsAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// This function deletes the given file.
        /// </summary>
        /// <param name="path">The file to delete</param>
        void DeleteFile(UnixPath path);
        /// <summary>
        /// This function deletes the given directory.
        /// </summary>
        /// <param name="path">The directory to delete</param>
        void DeleteDirectory(UnixPath path);
        /// <summary>
        /// This function deletes the given directory
        /// </summary>
        /// <param name="path">The directory to delete</param>
        /// <param name="recursive">If the directory is not empty, it will only delete it if this is set to true</param>
        void DeleteDirectory(UnixPath path, bool recursive);
        /// <summary>
        /// This function creates a Symlink that links the src to dest
        /// </summary>
        /// <param name="src">The source path to symlink</param>
        /// <param name="dest">The destipath location of the symlink</param>
        void CreateSymlink(UnixPath src, UnixPath dest);
        /// <summary>
        /// This function creates a hardlink that links the src to the dest
        /// </summary>
        /// <param name="src">The source path to hardlink</param>
        /// <param name="dest">The path of where to render the 2nd</param>
        void CreateHardlink(UnixPath src, UnixPath dest);
        /// <summary>
        /// This function gets the path a symlink is referring to
        /// </summary>
        /// <param name="file">The path of the symlink to read</param>
        /// <returns>The path referred to by the symlink</returns>
        UnixPath ReadLink(UnixPath file);
        /// <summary>
        /// This function gets the path a symlink is referring to
        /// </summary>
        /// <param name="file">The path of the symlink to read</param>
        /// <returns>The path referred to by the symlink</returns>
        Task<UnixPath> ReadLinkAsync(UnixPath file, CancellationToken token = default);

        /// <summary>
        /// This function checks if a symlink exists.
        /// </summary>
        /// <param name="file">The file to check if exists</param>
        /// <returns>If the symlink exists or not</returns>
        bool SymlinkExists(UnixPath file);
        /// <summary>
        /// This function checks if a symlink exists.
        /// </summary>
        /// <param name="file">The file to check if exists</param>
        /// <returns>If the symlink exists or not</returns>
        Task<bool> SymlinkExistsAsync(UnixPath file, CancellationToken token = default);

        /// <summary>
        /// This function creates a Symlink that links the src to the dest
        /// </summary>
        /// <param name="src">The source path to symlink</param>
        /// <param name="dest">The destipath location of the symlink</param>
        Task CreateSymlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default);
        /// <summary>
        /// This function creates a hardlink that links the src to the dest
        /// </summary>
        /// <param name="src">The source path to hardlink</param>
        /// <param name="dest">The path of where to render the 2nd</param>
        Task CreateHardlinkAsync(UnixPath src, UnixPath dest, CancellationToken token = default);

        /// <summary>
        /// Checks if two paths are on the same filesystem.
        /// </summary>
        /// <param name="src">The first path to check.</param>
        /// <param name="dest">The second path to check.</param>
        /// <returns>If the paths are on the same filesystem.</returns>
        Task<bool> SameFileSystemAsync(UnixPath src, UnixPath dest, CancellationToken token = default);
        /// <summary>
        /// Checks if two paths are on the same filesystem.
        /// </summary>
        /// <param name="src">The first path to check.</param>
        /// <param name="dest">The second path to check.</param>
        /// <returns>If the paths are on the same filesystem.</returns>
        bool SameFileSystem(UnixPath src, UnixPath dest);
        /// <summary>
        /// This function checks if symlinks can be used in the given path.
        /// </summary>
        /// <returns>If symlinks can be used in the path or not</returns>
        bool CanHandleSymlinks(UnixPath path);
        /// <summary>
        /// This function delete the given file.
        /// </summary>
        /// <param name="path">The file to delete</param>
        Task DeleteFileAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// This function deletes the given directory.
        /// </summary>
        /// <param name="path">The directory to delete</param>
        Task DeleteDirectoryAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// This function deletes the given directory
        /// </summary>
        /// <param name="path">The directory to delete</param>
        /// <param name="recursive">If the directory is not empty, it will only delete it if this is set to true</param>
        Task DeleteDirectoryAsync(UnixPath path, bool recursive, CancellationToken token = default);
        /// <summary>
        /// This functions checks if an FSWatcher can be ran on a path.
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>If an FSWatcher can be ran on the path</returns>
        bool CanWatch(UnixPath path);
        /// <summary>
        /// This function creates an FSWatcher for a directory.
        /// </summary>
        /// <param name="dir">The directory to watch</param>
        /// <returns>The watcher for the directory</returns>
        IVirtualWatcher WatchDirectory(UnixPath dir);
        /// <summary>
        /// Moves a file location in the filesystem.
        /// </summary>
        /// <param name="src">The path to the file.</param>
        /// <param name="dest">the path to move the file to.</param>
        void MoveFile(UnixPath src, UnixPath dest);
        /// <summary>
        /// Moves a directory location in the filesystem.
        /// </summary>
        /// <param name="src">The path to the directory</param>
        /// <param name="dest">The path to move the directory to.</param>
        void MoveDirectory(UnixPath src, UnixPath dest);
        /// <summary>
        /// Moves a file location in the filesystem.
        /// </summary>
        /// <param name="src">The path to the file.</param>
        /// <param name="dest">the path to move the file to.</param>
        Task MoveFileAsync(UnixPath src, UnixPath dest);
        /// <summary>
        /// Moves a directory location in the filesystem.
        /// </summary>
        /// <param name="src">The path to the directory</param>
        /// <param name="dest">The path to move the directory to.</param>
        Task MoveDirectoryAsync(UnixPath src, UnixPath dest);
        /// <summary>
        /// Gets the creation time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the creation time of.</param>
        /// <returns>The creation time.</returns>
        DateTime GetCreationTime(UnixPath path);
        /// <summary>
        /// Gets the Last access time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the Last access time of.</param>
        /// <returns>The Last access time.</returns>
        DateTime GetLastAccessTime(UnixPath path);
        /// <summary>
        /// Gets the last write time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the last write time of.</param>
        /// <returns>The last write time.</returns>
        DateTime GetLastWriteTime(UnixPath path);
        /// <summary>
        /// Sets the creation time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the creation time of.</param>
        /// <param name="time">the time to creation time to set to.</param>
        void SetCreationTime(UnixPath path, DateTime time);
        /// <summary>
        /// sets the last access time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the last access time of.</param>
        /// <param name="time">the time to last access time to.</param>
        void SetLastAccessTime(UnixPath path, DateTime time);
        /// <summary>
        /// Sets the last write time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the last write time of.</param>
        /// <param name="time">the time to last write time to.</param>
        void SetLastWriteTime(UnixPath path, DateTime time);
        /// <summary>
        /// Sets the attributes of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the attributes of.</param>
        /// <param name="attributes">The attributes to set it to.</param>
        void SetAttributes(UnixPath path, FileAttributes attributes);
        /// <summary>
        /// Gets the attributes of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the attributes of.</param>
        /// <returns>the attributes of the path.</returns>
        FileAttributes GetAttributes(UnixPath path);
        /// <summary>
        /// Gets the creation time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the creation time of.</param>
        /// <returns>The creation time.</returns>
        Task<DateTime> GetCreationTimeAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// Gets the Last access time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the Last access time of.</param>
        /// <returns>The Last access time.</returns>
        Task<DateTime> GetLastAccessTimeAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// Gets the last write time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the last write time of.</param>
        /// <returns>The last write time.</returns>
        Task<DateTime> GetLastWriteTimeAsync(UnixPath path, CancellationToken token = default);
        /// <summary>
        /// Sets the creation time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the creation time of.</param>
        /// <param name="time">the time to creation time to set to.</param>
        Task SetCreationTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);
        /// <summary>
        /// sets the last access time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the last access time of.</param>
        /// <param name="time">the time to last access time to.</param>
        Task SetLastAccessTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);
        /// <summary>
        /// Sets the last write time of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the last write time of.</param>
        /// <param name="time">the time to last write time to.</param>
        Task SetLastWriteTimeAsync(UnixPath path, DateTime time, CancellationToken token = default);
        /// <summary>
        /// Sets the attributes of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to set the attributes of.</param>
        /// <param name="attributes">The attributes to set it to.</param>
        Task SetAttributesAsync(UnixPath path, FileAttributes attributes, CancellationToken token = default);
        /// <summary>
        /// Gets the attributes of a file/directory.
        /// </summary>
        /// <param name="path">the file/directory to get the attributes of.</param>
        /// <returns>the attributes of the path.</returns>
        Task<FileAttributes> GetAttributesAsync(UnixPath path, CancellationToken token = default);
    }
}
