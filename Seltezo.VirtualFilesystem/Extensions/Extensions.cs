using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Seltezo.VirtualFilesystem.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Opens a file for reading (text).
        /// </summary>
        public static StreamReader OpenText(this IVirtualFilesystem fs, UnixPath path, Encoding encoding) => new StreamReader(OpenRead(fs, path), encoding, false, 4096, false);
        /// <summary>
        /// Opens a file for reading (text).
        /// </summary>
        public static async Task<StreamReader> OpenTextAsync(this IVirtualFilesystem fs, UnixPath path, Encoding encoding) => new StreamReader(await OpenReadAsync(fs, path), encoding, false, 4096, false);
        /// <summary>
        /// Opens a file for reading (text).
        /// </summary>
        public static StreamReader OpenText(this IVirtualFilesystem fs, UnixPath path) => new StreamReader(OpenRead(fs, path), Encoding.UTF8, false, 4096, false);
        /// <summary>
        /// Opens a file for reading (text).
        /// </summary>
        public static async Task<StreamReader> OpenTextAsync(this IVirtualFilesystem fs, UnixPath path) => new StreamReader(await OpenReadAsync(fs, path), Encoding.UTF8, false, 4096, false);
        /// <summary>
        /// Creates a file for writing (text).
        /// </summary>
        public static StreamWriter CreateText(this IVirtualFilesystem fs, UnixPath path, Encoding encoding) => new StreamWriter(Create(fs, path), encoding, 4096, false);
        /// <summary>
        /// Creates a file for writing (text).
        /// </summary>
        public static async Task<StreamWriter> CreateTextAsync(this IVirtualFilesystem fs, UnixPath path, Encoding encoding) => new StreamWriter(await CreateAsync(fs, path), encoding, 4096, false);
        /// <summary>
        /// Creates a file for writing (text).
        /// </summary>
        public static StreamWriter CreateText(this IVirtualFilesystem fs, UnixPath path) => new StreamWriter(Create(fs, path), Encoding.UTF8, 4096, false);
        /// <summary>
        /// Creates a file for writing (text).
        /// </summary>
        public static async Task<StreamWriter> CreateTextAsync(this IVirtualFilesystem fs, UnixPath path) => new StreamWriter(await CreateAsync(fs, path), Encoding.UTF8, 4096, false);
        /// <summary>
        /// Opens a file for writing and dumps the text inside it.
        /// </summary>
        public static void WriteAllText(this IVirtualFilesystem fs, UnixPath path, string text, Encoding encoding)
        {
            // The writer must be disposed before the text is fully in the file, because
            // StreamWriter buffers its output.
            using (var strmWriter = CreateText(fs, path, encoding))
                strmWriter.Write(text);
        }
        /// <summary>
        /// Opens a file for writing and dumps the text inside it.
        /// </summary>
        public static async Task WriteAllTextAsync(this IVirtualFilesystem fs, UnixPath path, string text, Encoding encoding)
        {
            using (var strmWriter = await CreateTextAsync(fs, path, encoding))
                await strmWriter.WriteAsync(text);
        }
        /// <summary>
        /// Opens a file for writing and dumps the text inside it.
        /// </summary>
        public static void WriteAllText(this IVirtualFilesystem fs, UnixPath path, string text)
        {
            using (var strmWriter = CreateText(fs, path, Encoding.UTF8))
                strmWriter.Write(text);
        }
        /// <summary>
        /// Opens a file for writing and dumps the text inside it.
        /// </summary>
        public static async Task WriteAllTextAsync(this IVirtualFilesystem fs, UnixPath path, string text)
        {
            using (var sw = await CreateTextAsync(fs, path,  Encoding.UTF8))
                await sw.WriteAsync(text);
        }

        /// <summary>
        /// Opens a file for reading and returns the text inside it.
        /// </summary>
        public static string ReadAllText(this IVirtualFilesystem fs, UnixPath path, Encoding encoding)
        {
            using (var strmReader = OpenText(fs, path, encoding))
                return strmReader.ReadToEnd();
        }
        /// <summary>
        /// Opens a file for reading and returns the text inside it.
        /// </summary>
        public static async Task<string> ReadAllTextAsync(this IVirtualFilesystem fs, UnixPath path, Encoding encoding)
        {
            using (var sr = await OpenTextAsync(fs,path, encoding))
                return await sr.ReadToEndAsync();
        }
        /// <summary>
        /// Opens a file for reading and returns the text inside it.
        /// </summary>
        public static string ReadAllText(this IVirtualFilesystem fs, UnixPath path)
        {
            using (var strmReader = OpenText(fs, path, Encoding.UTF8))
                return strmReader.ReadToEnd();
        }
        /// <summary>
        /// Opens a file for reading and returns the text inside it.
        /// </summary>
        public static async Task<string> ReadAllTextAsync(this IVirtualFilesystem fs, UnixPath path)
        {
            using (var sr = await OpenTextAsync(fs, path, Encoding.UTF8))
                return await sr.ReadToEndAsync();
        }
        /// <summary>
        /// Writes all bytes to the file.
        /// </summary>
        public static void WriteAllBytes(this IVirtualFilesystem fs, UnixPath path, byte[] data)
        {
            using (Stream strm = Create(fs, path))
                StreamHelper.WriteAllBytes(strm, data);
        }
        /// <summary>
        /// Writes all bytes to the file.
        /// </summary>
        public static async Task WriteAllBytesAsync(this IVirtualFilesystem fs, UnixPath path, byte[] data, CancellationToken token = default)
        {
            // Create truncates the file first, so the result holds exactly the bytes in data.
            using (Stream strm = await CreateAsync(fs, path, token))
            using (MemoryStream ms = new MemoryStream(data))
                await ms.CopyToAsync(strm, 4096, token);
        }
        /// <summary>
        /// Reads all bytes inside the file.
        /// </summary>
        public static byte[] ReadAllBytes(this IVirtualFilesystem fs, UnixPath path)
        {
            using (Stream strm = OpenRead(fs, path))
                return StreamHelper.ReadAllBytes(strm);
        }
        /// <summary>
        /// Reads all bytes inside the file.
        /// </summary>
        public static async Task<byte[]> ReadAllBytesAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default)
        {
            using (Stream strm = await OpenReadAsync(fs, path, token))
            {
                // The whole file is buffered in memory, so its size is limited by what a
                // MemoryStream can hold.
                var ms = new MemoryStream();
                await strm.CopyToAsync(ms, 4096, token);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Opens a file for reading.
        /// </summary>
        public static Stream OpenRead(this IVirtualFilesystem fs, UnixPath path) => fs.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        /// <summary>
        /// Opens a file for reading.
        /// </summary>
        public static async Task<Stream> OpenReadAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default) => await fs.OpenAsync(path, FileMode.Open, FileAccess.Read, FileShare.Read, token);
        /// <summary>
        /// Opens a file for writing and creates it if it doesnt exist.
        /// </summary>
        public static Stream OpenWrite(this IVirtualFilesystem fs, UnixPath path) => fs.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        /// <summary>
        /// Opens a file for writing and creates it if it doesnt exist.
        /// </summary>
        public static async Task<Stream> OpenWriteAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default) => await fs.OpenAsync(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, token);
        /// <summary>
        /// Creates (overwrites) a file for reading and writing.
        /// </summary>
        public static Stream Create(this IVirtualFilesystem fs, UnixPath path) => fs.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        /// <summary>
        /// Creates (overwrites) a file for reading and writing.
        /// </summary>
        public static async Task<Stream> CreateAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default) => await fs.OpenAsync(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, token);
        /// <summary>
        /// Opens a special folder as a DirectoryPointer.
        /// </summary>
        public static DirectoryPointer OpenDirectory(this IVirtualFilesystem fs, Environment.SpecialFolder specialFolder)
        {
            return new DirectoryPointer(fs, UnixPath.FromSpecialDirectory(specialFolder));
        }

        /// <summary>
        /// Moves a file from a filesystem to another.
        /// </summary>
        public static bool MoveFile(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, IProgress<TransferProgress>  progress = null, int bufferLength = 4096, bool deleteDir = true) => MoveFile(srcfs, destfs, path, path, progress, bufferLength);
        /// <summary>
        /// Moves a directory from a filesystem to another.
        /// </summary>
        public static bool MoveDirectory(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, IProgress<TransferProgress>  progress = null, int bufferLength = 4096, bool deleteDir = true) => MoveDirectory(srcfs, destfs, path, path, progress, bufferLength, deleteDir);
        /// <summary>
        /// Moves a file from a filesystem to another.
        /// </summary>
        public static async Task<bool> MoveFileAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, CancellationToken token = default, IProgress<TransferProgress>  progress = null, int bufferLength = 4096, bool deleteDir = true) => await MoveFileAsync(srcfs, destfs, path, path, token, progress, bufferLength);
        /// <summary>
        /// Moves a directory from a filesystem to another.
        /// </summary>
        public static async Task<bool> MoveDirectoryAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, CancellationToken token = default, IProgress<TransferProgress>  progress = null, int bufferLength = 4096, bool deleteDir = true) => await MoveDirectoryAsync(srcfs, destfs, path, path, token, progress, bufferLength, deleteDir);
        /// <summary>
        /// Moves a directory from a filesystem to another.
        /// </summary>
        public static async Task<bool> MoveDirectoryAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096, bool deleteDir = true)
        {
            // These defaults are used only if reading the source times throws, and in that case
            // the catch returns false before they are applied.
            var laccess = DateTime.Now;
            var writeTime = DateTime.Now;
            try
            {
                // The source times are read before any child is moved, because moving children out
                // of the source can change its last access and write times.
                laccess = await srcfs.GetLastAccessTimeAsync(source, token);
                writeTime = await srcfs.GetLastWriteTimeAsync(source, token);

                // An existing destination directory is merged into rather than replaced. Entries
                // already there with other names are kept.
                if (!await destfs.DirectoryExistsAsync(destination, token))
                    await destfs.CreateDirectoryAsync(destination, token);
                
                // Subdirectories are moved before files. The first failure or cancellation returns
                // false at once, so entries moved before that point stay at the destination and
                // are already gone from the source.
                await foreach (var dir in srcfs.EnumerateDirectoriesAsync(source, token))
                {
                    if (token.IsCancellationRequested)
                        return false;
                    var dst = destination / dir.Name;
                    // The recursive call always passes true for deleteDir, so each emptied child
                    // directory is removed from the source even when the caller passed false for
                    // the top level.
                    if (!await MoveDirectoryAsync(srcfs, destfs, dir, dst, token, progress, bufferLength, true))
                        return false;
                    if (token.IsCancellationRequested)
                        return false;
                }
                await foreach (var file in srcfs.EnumerateFilesAsync(source, token))
                {
                    if (token.IsCancellationRequested)
                        return false;
                    var dst = destination / file.Name;
                    if (!await MoveFileAsync(srcfs, destfs, file, dst, token, progress, bufferLength))
                        return false;
                    if (token.IsCancellationRequested)
                        return false;
                }
            } catch (Exception)
            {
                return false;
            }
            if (token.IsCancellationRequested)
                return false;
            // The destination gets a fresh creation time, but its write and access times come from
            // the source as captured before the move.
            await destfs.SetCreationTimeAsync(destination, DateTime.Now, token);
            await destfs.SetLastWriteTimeAsync(destination, writeTime, token);
            await destfs.SetLastAccessTimeAsync(destination, laccess, token);
            
            // The source directory is deleted only after every child has been moved, so by then it
            // should be empty.
            if (deleteDir && !token.IsCancellationRequested) await srcfs.DeleteDirectoryAsync(source, token);
            return true;
        }
        /// <summary>
        /// Moves a file from a filesystem to another.
        /// </summary>
        public static async Task<bool> MoveFileAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination,  CancellationToken token = default, IProgress<TransferProgress>  progress = null, int bufferLength = 4096)
        {
            // The source is deleted only after a complete copy that was not cancelled. A false
            // result or a cancellation leaves the source file in place.
            var success = await CopyFileAsync(srcfs, destfs, source, destination, token, progress, bufferLength);
            if (!token.IsCancellationRequested && success)
            {
                await srcfs.DeleteFileAsync(source, token);
            } 
            return success;
        }
        /// <summary>
        /// Moves a file from a filesystem to another.
        /// </summary>
        public static bool MoveFile(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
        {
            var success = CopyFile(srcfs, destfs, source, destination, progress, bufferLength);
            if (success)
            {
                srcfs.DeleteFile(source);
            } 
            return success;
        }
        /// <summary>
        /// Moves a directory from a filesystem to another.
        /// </summary>
        public static bool MoveDirectory(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, IProgress<TransferProgress> progress = null, int bufferLength = 4096, bool deleteDir = true)
        {
            // These defaults are used only if GetLastAccessTime or GetLastWriteTime throws, and in
            // that case the catch returns false before they are applied.
            DateTime laccess = DateTime.Now;
            DateTime writeTime = DateTime.Now;
            try
            {
                laccess = srcfs.GetLastAccessTime(source);
                writeTime = srcfs.GetLastWriteTime(source);
                if (!destfs.DirectoryExists(destination))
                    destfs.CreateDirectory(destination);
                foreach (var dir in srcfs.EnumerateDirectories(source))
                {
                    var dst = destination / dir.Name;
                    // The first child that fails to move stops the move, and the source is kept.
                    if (!MoveDirectory(srcfs, destfs, dir, dst, progress, bufferLength, true)) return false;

                }
                foreach (var file in srcfs.EnumerateFiles(source))
                {
                    var dst = destination / file.Name;
                    if (!MoveFile(srcfs, destfs, file, dst, progress, bufferLength)) return false;
                }
            } catch (Exception)
            {
                return false;
            }
            destfs.SetCreationTime(destination, DateTime.Now);
            destfs.SetLastWriteTime(destination, writeTime);
            destfs.SetLastAccessTime(destination, laccess);
            if (deleteDir)
                srcfs.DeleteDirectory(source);
            return true;
        }
        /// <summary>
        /// Gets the file paths inside of this directory.
        /// </summary>
        /// <param name="fs">The filesystem</param>
        /// <param name="path">The path of directory whose files will be listed</param>
        public static UnixPath[] GetFiles(this IVirtualFilesystem fs, UnixPath path) => fs.EnumerateFiles(path).ToArray();
        /// <summary>
        /// Gets the directory paths inside of this directory.
        /// </summary>
        /// <param name="fs">The filesystem</param>
        /// <param name="path">The path of directory whose directories will be listed</param>
        public static UnixPath[] GetDirectories(this IVirtualFilesystem fs, UnixPath path) => fs.EnumerateDirectories(path).ToArray();
        /// <summary>
        /// Gets the file paths inside of this directory.
        /// </summary>
        /// <param name="fs">The filesystem</param>
        /// <param name="path">The path of directory whose files will be listed</param>
        public static async Task<UnixPath[]> GetFilesAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default) => await fs.EnumerateFilesAsync(path, token).ToArrayAsync(token);
        /// <summary>
        /// Cancellation returns the items gathered so far instead of throwing. Callers cannot tell
        /// a cancelled result from a short listing.
        /// </summary>
        public static async Task<T[]> ToArrayAsync<T>(this IAsyncEnumerable<T> enumerator, CancellationToken token = default)
        {
            List<T> paths = new List<T>();
            await foreach (var item in enumerator)
            {
                // The token is checked only between items, so a pending MoveNextAsync is not
                // interrupted by this check.
                if (token.IsCancellationRequested) return paths.ToArray();
                paths.Add(item);
            }
            return paths.ToArray();
        }
        /// <summary>
        /// Gets the directory paths inside of this directory.
        /// </summary>
        /// <param name="fs">The filesystem</param>
        /// <param name="path">The path of directory whose directories will be listed</param>
        public static async Task<UnixPath[]> GetDirectoriesAsync(this IVirtualFilesystem fs, UnixPath path, CancellationToken token = default) => await fs.EnumerateDirectoriesAsync(path, token).ToArrayAsync(token);
        /// <summary>
        /// Deletes a directory. If <paramref name="recursive"/> is true, its contents are deleted too.
        /// </summary>
        public static async Task DeleteDirectoryAsync(this IVirtualFilesystem fs, UnixPath path, bool recursive, CancellationToken token = default)
        {
            // If it is recursive, the directory must be emptied first. If it isnt then the underlying filesystem throws if not empty
            if (recursive)
            {
                // Children are removed before the directory itself, because the underlying
                // non-recursive delete expects an empty directory.
                await foreach (var dir in fs.EnumerateDirectoriesAsync(path, token))
                {
                    // A cancellation returns without an exception and leaves the directory and its
                    // remaining contents in place.
                    if (token.IsCancellationRequested) return;
                    await fs.DeleteDirectoryAsync(dir, recursive, token);
                }
                await foreach (var file in fs.EnumerateFilesAsync(path, token))
                {
                    if (token.IsCancellationRequested) return;
                    await fs.DeleteFileAsync(file, token);
                }
            }
            // The one-argument overload on the interface deletes only the directory itself; this
            // call is not recursive.
            await fs.DeleteDirectoryAsync(path, token);
        }
        /// <summary>
        /// Deletes a directory. If <paramref name="recursive"/> is true, its contents are deleted too.
        /// </summary>
        public static void DeleteDirectory(this IVirtualFilesystem fs, UnixPath path, bool recursive)
        {
            // If it is recursive, the directory must be emptied first. If it isnt then the underlying filesystem throws if not empty
            if (recursive)
            {
                // Each subdirectory is emptied depth-first through the recursive overload before
                // its parent is deleted.
                foreach (var dir in fs.EnumerateDirectories(path))
                    fs.DeleteDirectory(dir, true);
                foreach (var file in fs.EnumerateFiles(path))
                    fs.DeleteFile(file);
            }
            fs.DeleteDirectory(path);
        }
        /// <summary>
        /// Copies a directory from a filesystem to another. 
        /// </summary>
        public static async Task<bool> CopyDirectoryAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
            => await CopyDirectoryAsync(srcfs, destfs, path, path, token, progress, bufferLength);
        /// <summary>
        /// Copies a directory to another path.
        /// </summary>
        public static async Task<bool> CopyDirectoryAsync(this IVirtualFilesystem srcfs, UnixPath srcPath, UnixPath destPath, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
            => await CopyDirectoryAsync(srcfs, srcfs, srcPath, destPath, token, progress, bufferLength);
        /// <summary>
        /// Copies a file from a filesystem to another. If the destination filesystem is a directory; It will copy source to destination/source.Filename
        /// </summary>
        public static async Task<bool> CopyFileAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
            => await CopyFileAsync(srcfs, destfs, path, path, token, progress, bufferLength);
        /// <summary>
        /// Copies a file within the current filesystem to another.
        /// </summary>
        public static async Task<bool> CopyFileAsync(this IVirtualFilesystem srcfs, UnixPath source, UnixPath destination, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
            => await CopyFileAsync(srcfs, srcfs, source, destination, token, progress, bufferLength);
        /// <summary>
        /// Copies a directory from a filesystem to another. 
        /// </summary>
        public static async Task<bool> CopyDirectoryAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
        {
            DateTime laccess = DateTime.Now;
            try
            {
                // The access time is read first, because enumerating and reading the source during
                // the copy can update it.
                laccess = await srcfs.GetLastAccessTimeAsync(source, default);
                // An existing destination directory is merged into. Files with the same name are
                // replaced through Create in CopyFileAsync.
                if (!await destfs.DirectoryExistsAsync(destination, token))
                    await destfs.CreateDirectoryAsync(destination, token);
                await foreach (var dir in srcfs.EnumerateDirectoriesAsync(source, token))
                {
                    if (token.IsCancellationRequested) return false;
                    var dst = destination / dir.Name;
                    // The first failing or cancelled child stops the copy. Entries already copied
                    // stay at the destination.
                    if (!await CopyDirectoryAsync(srcfs, destfs, dir, dst, token, progress, bufferLength)) return false;
                }
                await foreach (var file in srcfs.EnumerateFilesAsync(source, token))
                {
                    if (token.IsCancellationRequested) return false;
                    var dst = destination / file.Name;
                    if (!await CopyFileAsync(srcfs, destfs, file, dst, token, progress, bufferLength)) return false;
                }
            } catch (Exception)
            {
                return false;
            }
            // This code runs outside the try, so an exception from the time setters is thrown to
            // the caller rather than turned into false.
            await destfs.SetCreationTimeAsync(destination, DateTime.Now, token);
            await destfs.SetLastWriteTimeAsync(destination, await srcfs.GetLastWriteTimeAsync(source, token), token);
            await destfs.SetLastAccessTimeAsync(destination, laccess, token);
            try
            {
                // The source access time is set to now to record the read. Filesystems that reject
                // this are tolerated, and the copy still counts as a success.
                await srcfs.SetLastAccessTimeAsync(source, DateTime.Now, token);
            }
            catch (Exception) { }
            return true;
        }
        /// <summary>
        /// Copies a file from a filesystem to another. 
        /// </summary>
        public static async Task<bool> CopyFileAsync(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, CancellationToken token = default, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
        {
            DateTime laccess = DateTime.Now;
            try
            {
                laccess = await srcfs.GetLastAccessTimeAsync(source, token);
                // If the destination names an existing directory, the file is placed inside it
                // under the source name. For example, copying /a/x.txt to /b gives /b/x.txt.
                if (await destfs.DirectoryExistsAsync(destination, token))
                    destination /= source.Name;
                using (var src = await srcfs.OpenAsync(source, FileMode.Open, FileAccess.Read, FileShare.Read, token))
                using (var dest = await destfs.OpenAsync(destination, FileMode.Create, FileAccess.Write, FileShare.None, token))
                {
                    byte[] buffer = new byte[bufferLength];
                    int read = 0;
                    long readTotal = 0;
                    // The length is read once before the loop and is used as the total in every
                    // progress report.
                    long length = src.Length;

                    // The loop ends on a read of 0. That last pass writes 0 bytes and sends one
                    // more report with readTotal equal to the final count. An empty file therefore
                    // gives exactly one report, 0 of 0.
                    do
                    {
                        // Cancellation is checked around each read and write, so the copy stops
                        // within one buffer, returning false and keeping what was written so far.
                        if (token.IsCancellationRequested) return false;
                        read = await src.ReadAsync(buffer, 0, buffer.Length, token);
                        readTotal += read;
                        if (token.IsCancellationRequested) return false;
                        await dest.WriteAsync(buffer, 0, read, token);
                        if (token.IsCancellationRequested) return false;
                        progress?.Report(new TransferProgress(readTotal, length, source, destination));
                    } while (read != 0);
                }
            } catch (Exception) {
                return false;
            }
            // These times are set after the streams are closed, so closing the destination stream
            // does not overwrite them.
            await destfs.SetCreationTimeAsync(destination, DateTime.Now,token);
            // The write time comes from the source, so the copy keeps the original modification
            // time while its creation time is now.
            await destfs.SetLastWriteTimeAsync(destination, await srcfs.GetLastWriteTimeAsync(source, token),token);
            // This restores the access time captured before the copy. Reading the source during
            // the copy can change it.
            await destfs.SetLastAccessTimeAsync(destination, laccess, token);
            try
            {
                await srcfs.SetLastAccessTimeAsync(source, DateTime.Now, token);
            }
            catch (Exception) { }
            return true;
        }
        /// <summary>
        /// Copies a file from a filesystem to another. If the destination filesystem is a directory; It will copy source to destination/source.Filename
        /// </summary>
        public static bool CopyFile(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath path, IProgress<TransferProgress> progress = null, int bufferLength = 4096) => CopyFile(srcfs, destfs, path, path, progress, bufferLength);
        /// <summary>
        /// Copies a file from a filesystem to another. If the destination filesystem is a directory; It will copy source to destination/source.Filename
        /// </summary>
        public static bool CopyFile(this IVirtualFilesystem srcfs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
        {
            DateTime laccess = DateTime.Now;
            try
            {
                laccess = srcfs.GetLastAccessTime(source);
                // If the destination names an existing directory, the file goes inside it under
                // the source name.
                if (destfs.DirectoryExists(destination))
                    destination /= source.Name;
                using (var src = srcfs.Open(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dest = destfs.Open(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[bufferLength];
                    int read = 0;
                    long readTotal = 0;
                    long length = src.Length;

                    // The loop ends on a read of 0. That final pass writes nothing and reports the
                    // finished total, so an empty file gives one report of 0 of 0.
                    do
                    {
                        read = src.Read(buffer, 0, buffer.Length);
                        readTotal += read;
                        dest.Write(buffer, 0, read);
                        if (progress != null) progress.Report(new TransferProgress(readTotal, length, source, destination));
                    } while (read != 0);
                }
            }catch (Exception) {
                    return false;
            }



            // This code runs after the streams are closed and outside the try, so an exception
            // here reaches the caller.
            destfs.SetCreationTime(destination, DateTime.Now);
            destfs.SetLastWriteTime(destination,srcfs.GetLastWriteTime(source));
            destfs.SetLastAccessTime(destination, laccess);
            try
            {
                // A failure to update the source access time is ignored, and the copy still
                // returns true.
                srcfs.SetLastAccessTime(source, DateTime.Now);
            }catch (Exception) { }
            return true;
        }
        /// <summary>
        /// Copies a file within the current filesystem.
        /// </summary>
        public static bool CopyFile(this IVirtualFilesystem fs, UnixPath source, UnixPath dest, IProgress<TransferProgress> progress = null, int bufferLength = 4096) => CopyFile(fs, fs, source, dest, progress, bufferLength);
        /// <summary>
        /// Copies a directory from a filesystem to another. If the destination filesystem is a directory; It will copy source to destination/source.Filename
        /// </summary>
        public static bool CopyDirectory(this IVirtualFilesystem fs, IVirtualFilesystem destfs, UnixPath path, IProgress<TransferProgress> progress = null, int bufferLength = 4096) => CopyDirectory(fs, destfs, path, path, progress, bufferLength);
        /// <summary>
        /// Copies a directory from a filesystem to another. If the destination filesystem is a directory; It will copy source to destination/source.Filename
        /// </summary>
        public static bool CopyDirectory(this IVirtualFilesystem fs, IVirtualFilesystem destfs, UnixPath source, UnixPath destination, IProgress<TransferProgress> progress = null, int bufferLength = 4096)
        {
            DateTime laccess = DateTime.Now;
            try
            {
                laccess = fs.GetLastAccessTime(source);
                if (!destfs.DirectoryExists(destination))
                    destfs.CreateDirectory(destination);
                foreach (var dir in fs.EnumerateDirectories(source))
                {
                    var dst = destination / dir.Name;
                    // The first child that fails to copy stops the copy, which then returns false.
                    if (!CopyDirectory(fs, destfs, dir, dst, progress, bufferLength)) return false;

                }
                foreach (var file in fs.EnumerateFiles(source))
                {
                    var dst = destination / file.Name;
                    if (!CopyFile(fs, destfs, file, dst, progress, bufferLength)) return false;
                }
            } catch (Exception)
            {
                return false;
            }
            // The destination directory times are set after its contents are copied, because
            // writing children into it would change its write time.
            destfs.SetCreationTime(destination, DateTime.Now);
            destfs.SetLastWriteTime(destination, fs.GetLastWriteTime(source));
            destfs.SetLastAccessTime(destination, laccess);
            try
            {
                fs.SetLastAccessTime(source, DateTime.Now);
            }
            catch (Exception) { }
            return true;
        }
        /// <summary>
        /// Copies a directory within the current filesystem.
        /// </summary>
        public static bool CopyDirectory(this IVirtualFilesystem fs, UnixPath source, UnixPath destination, IProgress<TransferProgress> progress = null, int bufferLength = 4096) => CopyDirectory(fs, fs, source, destination, progress, bufferLength);
        /// <summary>
        /// Divides the specified value with another with 2 digits representing the fractional part.
        /// </summary>

        public static double DivideByWith2Digits(long value, long divBy)
        {
            // The division is done in double, so a zero divBy gives Infinity or NaN rather than
            // throwing. Results are rounded to 2 places: 1536 / 1024 gives 1.5, and 1000 / 3 gives
            // 333.33.
            return Math.Round((double)value / divBy,2);
        }
        /// <summary>
        /// Same as the above funcion but divBy would be unitSz raised to the power of power.
        /// </summary>

        public static double DivideByPowWith2Digits(long value, int unitSz, int pow)
        {
            // The power is cast to long, and it is exact for the sizes used here. For example,
            // 1024^4 is 1099511627776.
            return DivideByWith2Digits(value, (long)Math.Pow(unitSz, pow));
        }

        /// <summary>
        /// Converts a value to a string to a data unit.
        /// </summary>

        public static string ToDataUnits(this long val, bool binary = true)
        {
            // Binary mode steps by 1024 and labels units kiB, MiB, and so on. Decimal mode steps
            // by 1000 and labels them kB, MB, and so on.
            int unitSz = binary ? 1024 : 1000;
            string unitPostfix = binary ? "iB" : "B";
            // Values below one unit, including zero and negative values, are printed as whole
            // bytes. For example, 999 gives "999 B".
            if (val < unitSz)
            {
                return $"{val} B";
            }
            else if (val < Math.Pow(unitSz,2))
            {
                // For example, 1536 in binary mode gives "1.5 kiB", and 1500 in decimal mode gives
                // "1.5 kB".
                return $"{DivideByPowWith2Digits(val, unitSz, 1)} k{unitPostfix}";
            }
            else if (val < Math.Pow(unitSz, 3))
            {
                return $"{DivideByPowWith2Digits(val, unitSz, 2)} M{unitPostfix}";
            }
            else if (val < Math.Pow(unitSz, 4))
            {
                return $"{DivideByPowWith2Digits(val, unitSz, 3)} G{unitPostfix}";
            } else
            {
                // Terabytes are the largest unit. Larger values keep growing in T: 1024^5 bytes in
                // binary mode gives "1024 TiB".
                return $"{DivideByPowWith2Digits(val, unitSz, 4)} T{unitPostfix}";
            }
        }
    }
}
