/*
 * Client for a deduplicating backup service over HTTP. A backup walks a virtual filesystem
 * recursively from its root. It cuts each file into 4 MiB blocks and hashes each block with
 * SHA-512, uploading only the blocks the server does not already report (a HEAD request, then a
 * PUT). It then PUTs one JSON tree of names, types, lengths and block hashes. A restore fetches
 * that tree, finds the entry for a source path and recreates its directories and symlinks; file
 * contents are downloaded, resuming with a Range request when the destination already holds data.
 * All calls share one HttpClient and a base URL.
 */
using ShellProgressBar;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Extensions;
using NJson = Newtonsoft.Json;

namespace BraleRia
{

    public class DedupClient : IDisposable
    {
        /// <summary>
        /// Shared by every request; it is disposed in Dispose only when ownClient is set.
        /// </summary>
        HttpClient clt = null;
        /// <summary>
        /// Kept without a trailing slash, because every endpoint is appended as "/api/v1/...".
        /// </summary>
        string url = null;
        bool ownClient = false;
        public bool ShowProgress { get; set; } = true;
        /// <summary>
        /// When true, an exception while backing up a child of a directory drops that child and the
        /// walk goes on; when false, it propagates up and aborts the backup.
        /// </summary>
        public bool IgnoreErrors { get; set; } = true;

        public DedupClient(HttpClient client, string url, bool ownClient = true, bool showProgress = true, bool ignoreErrors = true)
        {
            this.ShowProgress = showProgress;
            this.IgnoreErrors = ignoreErrors;
            clt = client;
            // For example, "host/" becomes "host", so appending "/api/v1/Login" gives a single
            // slash. A null url throws here.
            this.url = url.TrimEnd('/');
            this.ownClient = ownClient;
        }

        /// <summary>
        /// Creates a private HttpClient and marks it as owned, so Dispose releases it.
        /// </summary>
        public DedupClient(string url, bool showProgress = true, bool ignoreErrors = true) :
                this(new HttpClient(), url, true, showProgress, ignoreErrors) { }

        #region "Login"

        /// <summary>
        /// The response is neither checked nor read, so a failed logout goes unnoticed.
        /// </summary>
        public async Task LogoutAsync(string key)
        {
            FormUrlEncodedContent body = new FormUrlEncodedContent(new Dictionary<string, string>() {
                    { "key", key } });
            using (HttpResponseMessage resp = await clt.PostAsync(url + "/api/v1/Logout", body))
            {
            }
        }


        /// <summary>
        /// Log in
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, string password, string device_name)
        {
            FormUrlEncodedContent body = new FormUrlEncodedContent(new Dictionary<string, string>() {
                    { "username", username },
                    { "password", password },
                    { "device_name", device_name }});
            // Any non-success status yields an empty LoginResult instead of an exception, so
            // callers must inspect the result.
            using (HttpResponseMessage resp = await clt.PostAsync(url + "/api/v1/Login", body))
            {
                if (resp.IsSuccessStatusCode)
                    return NJson.JsonConvert.DeserializeObject<LoginResult>(await resp.Content.ReadAsStringAsync());
                else
                    return new LoginResult();
            }
        }
        #endregion
        /// <summary>
        /// Fills the buffer completely unless the stream ends first, reading at most 1024 bytes per
        /// call. The buffer is cleared first, so bytes past the returned count are zero. For
        /// example, with a 4 MiB buffer and a 10,000-byte stream it returns 10,000 and the rest of
        /// the buffer stays zero.
        /// </summary>
        async Task<int> ReadAsync(Stream strm, byte[] buffer, CancellationToken token = default)
        {
            Array.Clear(buffer, 0, buffer.Length);
            int totalRead = 0;
            while (totalRead < buffer.Length)
            {
                int toRead = Math.Min(buffer.Length - totalRead, 1024);
                if (toRead == 0) break;
                toRead = await strm.ReadAsync(buffer, totalRead, toRead, token);
                // Cancellation reports 0 bytes, which the caller treats the same as end of stream.
                if (token.IsCancellationRequested) return 0;
                if (toRead == 0) break;
                totalRead += toRead;
            }
            return totalRead;
        }

        /// <summary>
        /// Only a 200 reply counts as present; any other status, errors included, makes the caller
        /// upload the block.
        /// </summary>
        async Task<bool> HasBlockAsync(string authkey, string hash, CancellationToken token = default)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, url + "/api/v1/Block?hash=" + hash);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authkey);
            using (HttpResponseMessage resp = await clt.SendAsync(req, token))
            {
                return resp.StatusCode == HttpStatusCode.OK;
            }
        }

        async Task WriteBlockAsync(string authkey, string hash, byte[] buffer, CancellationToken token = default)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, url + "/api/v1/Block");
            // The whole buffer is sent, so a final short block goes up with its zero padding,
            // matching a hash taken over that same full buffer.
            req.Content = new ByteArrayContent(buffer);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authkey);
            using (HttpResponseMessage resp = await clt.SendAsync(req, token))
            {
                // A failed upload throws, so no backup lists a block that the server lacks.
                resp.EnsureSuccessStatusCode();
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    var responseHash = await resp.Content.ReadAsStringAsync();
                    // A 200 reply must echo the block's hash.
                    if (responseHash != hash) throw new BackupFailedException(responseHash, hash);
                }
            }

        }

        /// <summary>
        /// The tree is built and all blocks uploaded before the backup record is written, so a
        /// cancelled run returns false and writes no record. The creation date is the local time
        /// taken before the walk starts.
        /// </summary>
        public async Task<bool> BackupAsync(string authkey, IVirtualFilesystem fs, string tag, CancellationToken token = default)
        {
            DateTime now = DateTime.Now;
            FilesystemEntry e = await BackupPathAsync(authkey, fs, Special.Root, token);
            if (token.IsCancellationRequested) return false;
            Backup bkp = new Backup();
            bkp.Id = 0;
            bkp.Tag = tag;
            bkp.CreationDate = now;
            bkp.Root = e;
            await WriteBackupAsync(authkey, bkp, token);
            if (token.IsCancellationRequested) return false;
            return true;
        }

        /// <summary>
        /// Uses Newtonsoft serialization, so the JSON field names follow Backup's property names or
        /// its attributes.
        /// </summary>
        async Task WriteBackupAsync(string authkey, Backup bkp, CancellationToken token = default)
        {
            string content = NJson.JsonConvert.SerializeObject(bkp);
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, url + "/api/v1/Backup");
            req.Content = new StringContent(content, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authkey);
            using (HttpResponseMessage resp = await clt.SendAsync(req, token))
            {
                resp.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Symlinks are tested first, so a link to a directory is recorded as a link and not
        /// followed. A path that is neither link, directory nor file yields a nameless file entry
        /// of length 0.
        /// </summary>
        async Task<FilesystemEntry> BackupPathAsync(string authkey, IVirtualFilesystem fs, UnixPath path, CancellationToken token = default)
        {
            if (await fs.SymlinkExistsAsync(path)) {
                FilesystemEntry tmpEntry = new FilesystemEntry();
                tmpEntry.Name = path.Name;
                tmpEntry.Type = FilesystemEntryType.Symlink;
                UnixPath onward = await fs.ReadLinkAsync(path, token);
                tmpEntry.PointsTo = onward.Path;
                return tmpEntry;
            }
            else if (await fs.DirectoryExistsAsync(path))
            {
                FilesystemEntry entry = new FilesystemEntry();
                entry.Name = path.Name;
                entry.Type = FilesystemEntryType.Dir;
                await foreach (UnixPath subPath in fs.EnumerateFileSystemEntriesAsync(path))
                {
                    // A cancelled walk returns a partly filled directory; BackupAsync then skips
                    // writing the backup.
                    if (token.IsCancellationRequested) return entry;
                    try
                    {
                        entry.Entries.Add(await BackupPathAsync(authkey, fs, subPath, token));
                    }
                    catch (Exception)
                    {
                        if (!IgnoreErrors) throw;
                    }
                }

                return entry;
            }
            else if (await fs.FileExistsAsync(path))
            {
                FilesystemEntry entry = new FilesystemEntry();
                entry.Name = path.Name;
                entry.Type = FilesystemEntryType.File;
                entry.Length = 0;
                entry.Hashes = new List<string>();
                using (Stream file = await fs.OpenReadAsync(path))
                {
                    // Seekable streams give their length up front; for other streams the length
                    // arrives through the callback once all blocks are read.
                    if (file.CanSeek)
                        entry.Length = file.Length;
                    // The joined path is used only as the progress bar label.
                    await foreach(string hash in BackupFileAsync("/" + string.Join("/", path.Parts), authkey, file, (x) => entry.Length = x, token))
                    {
                        if (token.IsCancellationRequested) return entry;
                        entry.Hashes.Add(hash);
                    }
                    return entry;
                }
            }
            else return new FilesystemEntry() { Type = FilesystemEntryType.File, Length = 0 };
        }

        /// <summary>
        /// Yields one hash per block of up to 4 MiB. The loop goes on only while a full buffer was
        /// read. A 10 MiB file yields three hashes (4, 4, 2 MiB). An exactly 8 MiB file yields two
        /// hashes: the third read returns 0 and stops before hashing. A seekable empty file yields
        /// none.
        /// </summary>
        async IAsyncEnumerable<string> BackupFileAsync(string name, string authkey, Stream file, Action<long> length, [EnumeratorCancellation]CancellationToken token = default)
        {
            if (file.CanSeek && file.Length == 0) yield break;
            byte[] buffer = new byte[4 * 1024 * 1024];
            int read = 0;
            long offset = 0;
            ProgressBar bar = null;
            IProgress<double> progress = null;
            if (ShowProgress && file.CanSeek)
            {
                // 10000 ticks give the bar fine steps; progress is reported as the fraction of
                // bytes done.
                bar = new ProgressBar(10000, "Backing up file " + name);
                progress = bar.AsProgress<double>();
            }
            else if (ShowProgress) Console.WriteLine("Stream is not seekable");
            // The bar is disposed however the loop ends: done, cancelled or failed.
            using ProgressBar disposedAtEnd = bar;
            do
            {
                read = await ReadAsync(file, buffer, token);
                if (read == 0) break;
                if (token.IsCancellationRequested) yield break;
                // The hash covers the whole buffer, zero padding included, so two files whose
                // final blocks differ only in trailing zeros produce the same last hash.
                string hash = DedupStorage.Sha512Hash(buffer);
                // The hash is yielded before the block is checked or uploaded, so an entry may
                // list a hash whose upload was later cancelled or failed; such an entry is never
                // saved, as a cancelled backup is not written and a failed upload throws.
                yield return hash;
                if (!await HasBlockAsync(authkey, hash, token))
                {
                    await WriteBlockAsync(authkey, hash, buffer, token);
                    if (token.IsCancellationRequested) yield break;
                }
                offset += read;
                if (ShowProgress && file.CanSeek)
                    progress?.Report((double)offset / file.Length);
            } while (read == buffer.Length);
            // Non-seekable streams learn their length only here, as the total of the bytes read.
            if (!file.CanSeek) length(offset);
        }

        /// <summary>
        /// The full body is read before the first backup is yielded; null list items are skipped.
        /// This call takes no cancellation token.
        /// </summary>
        public async IAsyncEnumerable<Backup> ListBackupsAsync(string authkey)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url + "/api/v1/Backup");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authkey);
            using HttpResponseMessage resp = await clt.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            string body = await resp.Content.ReadAsStringAsync();
            foreach (Backup backup in NJson.JsonConvert.DeserializeObject<List<Backup>>(body))
            {
                if (backup == null) continue;
                yield return backup;
            }
        }

        /// <summary>
        /// A bool interpolates as "True" or "False" in the query. noHashes defaults to true, which
        /// restore relies on, since file contents are fetched by path.
        /// </summary>
        public async Task<Backup> GetBackup(string authkey, long id, bool noHashes = true)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, $"{url}/api/v1/Backup?id={id}&noHashes={noHashes}");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authkey);
            using HttpResponseMessage resp = await clt.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            string body = await resp.Content.ReadAsStringAsync();
            return NJson.JsonConvert.DeserializeObject<Backup>(body);
            
        }

        /// <summary>
        /// Recurses over the tree, extending srcPath and destPath in step by each child's name.
        /// Unknown entry types are skipped.
        /// </summary>
        async Task RestoreAsync(string key, long id, FilesystemEntry entry, UnixPath srcPath, IVirtualFilesystem fs, UnixPath destPath, CancellationToken token = default)
        {
            if (entry.Type == FilesystemEntryType.Dir)
            {
                await fs.CreateDirectoryAsync(destPath, token);
                foreach (FilesystemEntry sub in entry.Entries)
                {
                    if (token.IsCancellationRequested) return;
                    // Names that are empty, "." or "..", or that contain "/", are skipped, so a
                    // tree entry cannot place files outside destPath.
                    if (sub == null || !IsSingleComponentName(sub.Name)) continue;
                    await RestoreAsync(key, id, sub, srcPath / sub.Name, fs, destPath / sub.Name, token);
                }
            }
            else if (entry.Type == FilesystemEntryType.File)
            {
                // OpenOrCreate keeps an existing file, so RestoreFileAsync can resume from its
                // current length.
                using (Stream file = await fs.OpenAsync(destPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ProgressBar bar = null;
                    IProgress<double> progress = null;
                    if (ShowProgress && file.CanSeek)
                    {
                        bar = new ProgressBar(10000, "Restoring file " + destPath.Path);
                        progress = bar.AsProgress<double>();
                    }
                    else if (ShowProgress) Console.WriteLine("Stream is not seekable");
                    // The bar is disposed however the restore ends, failed included.
                    using ProgressBar disposedAtEnd = bar;

                    // Exceptions thrown while reporting progress are swallowed, so a progress bar
                    // failure cannot abort the download.
                    await RestoreFileAsync(key, id, srcPath.Path, file, new Progress<long>((e) =>
                    {
                        if (ShowProgress && file.CanSeek)
                        {
                            try
                            {
                                progress.Report((double)e / file.Length);
                            }
                            catch (Exception)
                            {
                                
                            }
                        }
                    }), token);
                }
            }
            else if (entry.Type == FilesystemEntryType.Symlink)
            {
                // The stored target is recreated as is, without checking where it points.
                await fs.CreateSymlinkAsync(new UnixPath(entry.PointsTo), destPath, token);
            }
        }

        private static bool IsSingleComponentName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOf('/') < 0;
        }

        /// <summary>
        /// Fetches the tree without hashes and restores the entry found at srcPath into destPath.
        /// </summary>
        public async Task RestoreAsync(string key, long id, UnixPath srcPath, IVirtualFilesystem fs, UnixPath destPath, CancellationToken token = default)
        {
            Backup backup = await GetBackup(key, id);
            await RestoreAsync(key, id, backup.GetEntryFromPath(srcPath), srcPath, fs, destPath, token);
        }

        async Task RestoreFileAsync(string key, long id, string path, Stream strm, IProgress<long> progress = null, CancellationToken token = default)
        {
            // The key goes in the access_key query parameter here, not in a bearer header; both
            // key and path are URL-encoded.
            string url = $"{this.url}/api/v1/Download?id={id}&access_key={WebUtility.UrlEncode(key)}&id={id}&path={WebUtility.UrlEncode(path)}";
            byte[] buffer = new byte[1024];
            long offset = 0;
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
            // Resume: with 3000 bytes already present, the stream is moved to position 3000 and
            // "bytes=3000-" is requested, so new data is appended.
            if (strm.CanSeek && strm.Length > 0)
            {
                strm.Position = strm.Length;
                offset = strm.Position;
                req.Headers.Range = new RangeHeaderValue(strm.Length, null);
            }
            if (token.IsCancellationRequested) return;
            using (HttpResponseMessage resp = await clt.SendAsync(req, token))
            {
                if (token.IsCancellationRequested) return;
                // 416 means the requested start is not inside the file, which is taken to mean the
                // existing copy is complete.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return;
                resp.EnsureSuccessStatusCode();
                // 200 instead of 206 means the range was not honoured and the whole file follows,
                // so it replaces what is there instead of being appended to it.
                if (resp.StatusCode == HttpStatusCode.OK && offset > 0)
                {
                    // Truncating drops the old partial content before the full body is written.
                    strm.SetLength(0);
                    offset = 0;
                }
                int read = 0;
                using (Stream srcStrm = await resp.Content.ReadAsStreamAsync())
                {
                    do
                    {
                        // The final read of 0 writes nothing and ends the loop; offset is the byte
                        // count reported to the progress callback.
                        read = await srcStrm.ReadAsync(buffer, 0, buffer.Length, token);
                        if (token.IsCancellationRequested) return;
                        await strm.WriteAsync(buffer, 0, read, token);
                        if (token.IsCancellationRequested) return;
                        offset += read;
                        progress?.Report(offset);
                    } while (read > 0);
                }
            }
        }

        /// <summary>
        /// A client passed in with ownClient false is left to its owner.
        /// </summary>
        public void Dispose()
        {
            if (ownClient)
                clt.Dispose();
            
        }
    }
}
