/*
 * Serves the backup API and a browsable /data/ tree from one LiteDB database and a block store,
 * and passes every other request to the fallback server. HandleAsync tries the routes registered
 * in the constructor first, then /data, then the fallback. Handlers that need an account get an
 * access key through Authorize or the access_key query value. Every database use goes through Db,
 * which opens, locks and closes the database for each call. Clients upload blocks by hash, then a
 * backup document whose file entries list those hashes. Downloads and /data/ reads rebuild a file
 * by streaming its blocks in order, honouring a byte Range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LiteDB;
using Seltezo.VirtualFilesystem;
using Seltezo.WebServer;

namespace BraleRia
{
    /// <summary>
    /// The backup server: accounts and access keys, the block store, the backups, downloads and
    /// the /data/ folder that httpdirfs mounts. Every other path goes to the server handed in.
    /// </summary>
    public class Dedup : Server
    {
        /// <summary>
        /// Handles every request that is neither a registered route nor under /data.
        /// </summary>
        readonly Server fallback;
        /// <summary>
        /// Wraps the given filesystem; blocks are checked, written and opened by hash through it.
        /// </summary>
        readonly DedupStorage storage;
        /// <summary>
        /// Called once per Db use, so it must hand back a freshly opened database each time; Db
        /// disposes what it returns.
        /// </summary>
        readonly Func<LiteDatabase> dbFactory;
        readonly object dbLock = new object();
        /// <summary>
        /// Routes matched by path and method; HandleAsync asks it before anything else.
        /// </summary>
        readonly RouteServer api = new RouteServer();

        public Server Server => this;

        public Dedup(Server fallback, IVirtualFilesystem storage, Func<LiteDatabase> dbFactory)
        {
            this.fallback = fallback;
            this.storage = new DedupStorage(storage);
            this.dbFactory = dbFactory;
            // A backup is one document whose folders nest, deeper than the mapper allows by default.
            BsonMapper.Global.MaxDepth = 1000;
            // Login and Logout take no key; every other route checks a key itself.
            api.Add("/api/v1/Login", LoginAsync, "POST");
            api.Add("/api/v1/Logout", LogoutAsync, "POST");
            api.Add("/api/v1/Block", HasBlockAsync, "HEAD");
            api.Add("/api/v1/Block", WriteBlockAsync, "PUT");
            api.Add("/api/v1/Backup", WriteBackupAsync, "PUT");
            api.Add("/api/v1/Backup", GetBackupAsync, "GET");
            api.Add("/api/v1/Download", DownloadAsync, "GET");
        }

        public override async Task<bool> HandleAsync(ServerContext ctx)
        {
            if (await api.HandleAsync(ctx)) return true;
            // Only /data itself or paths below /data/ reach DataAsync; a path such as /database
            // goes to the fallback.
            if (ctx.Path != "/data" && !ctx.Path.StartsWith("/data/")) return await fallback.HandleAsync(ctx);
            await DataAsync(ctx);
            return true;
        }

        /// <summary>
        /// Each use opens the database from the factory and closes it again; one at a time, so
        /// requests that overlap don't open the file twice.
        /// </summary>
        T Db<T>(Func<LiteDatabase, T> action)
        {
            // The lock makes each action run alone against the file, including a count followed by
            // an insert.
            lock (dbLock)
            {
                using (var db = dbFactory())
                {
                    // The result is returned before the database is disposed, so a query must be
                    // run to the end inside the action (as with ToList) and not returned lazily.
                    return action(db);
                }
            }
        }

        AccessKey FindKey(string key)
        {
            // Null when no stored key matches; callers answer that with 401.
            return Db(db => db.GetCollection<AccessKey>("access_keys").FindOne(k => k.Key == key));
        }

        /// <summary>
        /// The access key of a request: "Bearer key", or Basic with the user $access_key.
        /// </summary>
        AccessKey Authorize(ServerContext ctx)
        {
            string key = null;
            // When Basic credentials are present, only the user $access_key yields a key; any
            // other user name leaves key null, and the request unauthorised.
            if (BasicAuthServer.TryGetCredentials(ctx, out var user, out var password))
            {
                if (user == "$access_key") key = password;
            }
            else if (ctx.RequestHeaders.TryGetFirst("Authorization", out var auth) && auth.StartsWith("Bearer "))
            {
                // Everything after "Bearer " is the key, so "Bearer abc" gives "abc".
                key = auth.Substring(7);
            }
            return key == null ? null : FindKey(key);
        }

        Backup FindBackup(AccessKey key, string id)
        {
            // A missing or non-numeric id, such as null or "abc", finds nothing. So does the id of
            // another account's backup, because the query also matches AccountId.
            if (!long.TryParse(id, out var idL)) return null;
            return Db(db => db.GetCollection<Backup>("backups").FindOne(b => b.Id == idL && b.AccountId == key.UserId));
        }

        async Task LoginAsync(ServerContext ctx)
        {
            // ParseBody runs first so that fields sent in the body can be looked up in
            // QueryParams.
            ctx.ParseBody();
            // Stays with Success false when any of the three fields is missing.
            var result = new LoginResult();
            if (ctx.QueryParams.TryGetFirst("username", out var username) && ctx.QueryParams.TryGetFirst("password", out var password) && ctx.QueryParams.TryGetFirst("device_name", out var deviceName))
            {
                // Account creation, password check, hash upgrade and key creation all run in one
                // Db call, so two first logins can't both create an account.
                result = Db(db =>
                {
                    var accounts = db.GetCollection<Account>("accounts");
                    // The first login on a server with no account creates that account.
                    if (accounts.Count() == 0)
                    {
                        var created = new Account { Username = username };
                        created.NewSalt();
                        created.PasswordHash = created.GetPasswordHash(password);
                        accounts.Insert(created);
                    }
                    // Right after creation this finds the account just inserted, so the first
                    // login also returns a key.
                    var account = accounts.FindOne(a => a.Username == username);
                    // A wrong password and an unknown name give the same empty result.
                    if (account == null || !account.PasswordCorrect(password)) return new LoginResult();
                    // A hash kept from before PBKDF2 is replaced now that the password is known.
                    if (!account.PasswordHash.StartsWith(Account.SlowHashMark))
                    {
                        account.PasswordHash = account.GetPasswordHash(password);
                        accounts.Update(account);
                    }
                    // Each login adds a new key for the device name given; earlier keys stay valid
                    // until they are logged out.
                    var key = new AccessKey { UserId = account.Id, DeviceName = deviceName, CreationDate = DateTime.Now };
                    key.NewKey();
                    db.GetCollection<AccessKey>("access_keys").Insert(key);
                    return new LoginResult { Success = true, Key = key.Key };
                });
            }
            await ctx.SendJsonAsync(result);
        }

        Task LogoutAsync(ServerContext ctx)
        {
            ctx.ParseBody();
            // Removes every stored copy of that key. An unknown or missing key changes nothing,
            // and the reply is the same either way.
            if (ctx.QueryParams.TryGetFirst("key", out var key))
            {
                Db(db => db.GetCollection<AccessKey>("access_keys").DeleteMany(k => k.Key == key));
            }
            return Task.CompletedTask;
        }

        Task HasBlockAsync(ServerContext ctx)
        {
            // No key gives 401, and a missing hash or one the store lacks gives 404; otherwise the
            // status is left as it is.
            if (Authorize(ctx) == null) ctx.StatusCode = 401;
            else if (!ctx.QueryParams.TryGetFirst("hash", out var hash) || !storage.HasBlock(hash)) ctx.StatusCode = 404;
            return Task.CompletedTask;
        }

        async Task WriteBlockAsync(ServerContext ctx)
        {
            if (Authorize(ctx) == null)
            {
                ctx.StatusCode = 401;
                return;
            }
            // The whole body is held in memory before the store sees it; the reply is the string
            // WriteBlock returns for it.
            var block = new MemoryStream();
            await ctx.RequestStream.CopyToAsync(block);
            await ctx.SendTextAsync(storage.WriteBlock(block.ToArray()), "text/plain");
        }

        async Task WriteBackupAsync(ServerContext ctx)
        {
            var key = Authorize(ctx);
            if (key == null)
            {
                ctx.StatusCode = 401;
                return;
            }
            var backup = await ctx.ReadJsonAsync<Backup>();
            // Id 0 lets LiteDB assign a new id on Insert, so a body can't overwrite an existing
            // backup. Account and device come from the key, not from the body.
            backup.Id = 0;
            backup.AccountId = key.UserId;
            backup.DeviceName = key.DeviceName;
            Db(db => db.GetCollection<Backup>("backups").Insert(backup));
            // Replies with the stored backup minus its folder tree, which still tells the client
            // the assigned id.
            await ctx.SendJsonAsync(backup.WithoutRoot());
        }

        async Task GetBackupAsync(ServerContext ctx)
        {
            var key = Authorize(ctx);
            if (key == null)
            {
                ctx.StatusCode = 401;
            }
            else if (ctx.QueryParams.TryGetFirst("id", out var id))
            {
                var backup = FindBackup(key, id);
                if (backup == null)
                {
                    ctx.StatusCode = 404;
                    return;
                }
                // bool.TryParse ignores case, so noHashes=True and noHashes=true both drop the
                // hashes; any other value or none sends them.
                var noHashes = ctx.QueryParams.TryGetFirst("noHashes", out var noHashesStr) && bool.TryParse(noHashesStr, out var b) && b;
                await ctx.SendJsonAsync(noHashes ? backup.WithoutHashes() : backup);
            }
            else
            {
                // Without an id, lists every backup of the account, each without its tree.
                var backups = Db(db => db.GetCollection<Backup>("backups").Find(b => b.AccountId == key.UserId).Select(b => b.WithoutRoot()).ToList());
                await ctx.SendJsonAsync(backups);
            }
        }

        /// <summary>
        /// The entry at path in the backup, following links, or null when there is none.
        /// </summary>
        static FilesystemEntry FindEntry(Backup backup, UnixPath path)
        {
            try
            {
                // Only IOException becomes null; any other exception goes on to the caller.
                return backup.GetEntryFromPath(path);
            }
            catch (IOException)
            {
                return null;
            }
        }

        async Task DownloadAsync(ServerContext ctx)
        {
            // Download takes the key only from the query, not from a header, so a plain link can
            // carry it.
            ctx.QueryParams.TryGetFirst("access_key", out var accessKey);
            var key = accessKey == null ? null : FindKey(accessKey);
            if (key == null)
            {
                ctx.StatusCode = 401;
                return;
            }
            ctx.QueryParams.TryGetFirst("id", out var id);
            // A missing id gives null here, and with it 404 below.
            var backup = FindBackup(key, id);
            var entry = backup != null && ctx.QueryParams.TryGetFirst("path", out var path) ? FindEntry(backup, new UnixPath(path)) : null;
            // Folders and links are not downloadable: only a File entry passes.
            if (entry == null || entry.Type != FilesystemEntryType.File)
            {
                ctx.StatusCode = 404;
                return;
            }
            await SendFileAsync(ctx, entry);
        }

        /// <summary>
        /// The bytes of a file of a backup: its blocks in order, cut to its length. A Range of
        /// "bytes=F-" or "bytes=F-T" gets 206 with those bytes, and 416 when F is at or past the end.
        /// </summary>
        async Task SendFileAsync(ServerContext ctx, FilesystemEntry entry)
        {
            // Without a usable Range the whole file is sent, from 0 to Length - 1; an empty file
            // gives to = -1 and a Content-Length of 0.
            long from = 0, to = entry.Length - 1;
            ctx.ResponseHeaders["Accept-Ranges"] = "bytes";
            if (ctx.RequestHeaders.TryGetFirst("Range", out var range) && range.StartsWith("bytes="))
            {
                var bounds = range.Substring(6).Split('-');
                // A suffix range such as bytes=-500 fails to parse its start, which sets from to
                // 0, and the whole file goes out with the default status.
                if (bounds.Length == 2 && long.TryParse(bounds[0], out from))
                {
                    if (from >= entry.Length)
                    {
                        ctx.StatusCode = 416;
                        ctx.ResponseHeaders["Content-Range"] = $"bytes */{entry.Length}";
                        return;
                    }
                    // An end past the last byte, or none as in bytes=5000000-, leaves to at Length
                    // - 1; on 9000000 bytes that gives bytes 5000000-8999999/9000000.
                    if (long.TryParse(bounds[1], out var end) && end < to) to = end;
                    ctx.StatusCode = 206;
                    ctx.ResponseHeaders["Content-Range"] = $"bytes {from}-{to}/{entry.Length}";
                }
            }
            // Set before the HEAD check, so HEAD reports the length without opening any block.
            ctx.ContentLength = to + 1 - from;
            if (ctx.Method == "HEAD") return;
            long position = 0;
            // position is the file offset of the current block's first byte. With blocks of 4, 4
            // and 1 bytes and bytes 5-8, the first block ends at 4, not past 5, and is skipped.
            // The second starts at offset 1 and takes min(4, 8+1-4) - 1 = 3 bytes; the third
            // starts at 0 and takes min(1, 9-8) = 1. That is four bytes in all, matching the
            // Content-Length.
            foreach (var hash in entry.Hashes)
            {
                // Stops opening blocks once the last wanted byte lies behind.
                if (position > to) break;
                using (var block = storage.OpenBlock(hash))
                {
                    if (position + block.Length > from)
                    {
                        block.Position = Math.Max(from - position, 0);
                        var buffer = new byte[Math.Min(block.Length, to + 1 - position) - block.Position];
                        await block.ReadExactlyAsync(buffer);
                        await ctx.ResponseStream.WriteAsync(buffer);
                    }
                    // Every opened block advances position by its full length, whether it was read
                    // or skipped.
                    position += block.Length;
                }
            }
        }

        /// <summary>
        /// /data/ for httpdirfs: the backups as folders named by their id, each folder an HTML
        /// index, each file served as Download serves it.
        /// </summary>
        async Task DataAsync(ServerContext ctx)
        {
            var key = Authorize(ctx);
            if (key == null)
            {
                await BasicAuthServer.SendUnauthorizedAsync(ctx, "Backups");
                return;
            }
            // Strips /data, so /data/12/a/x becomes /12/a/x: its first part is the backup id and
            // the rest a path inside that backup.
            var path = new UnixPath(ctx.Path.Substring("/data".Length));
            var names = new List<string>();
            if (path.IsRoot)
            {
                var ids = Db(db => db.GetCollection<Backup>("backups").Find(b => b.AccountId == key.UserId).Select(b => b.Id).ToList());
                // The trailing slash marks each backup as a folder in the index.
                names.AddRange(ids.Select(id => id + "/"));
            }
            else
            {
                var backup = FindBackup(key, path.Parts[0]);
                // The path without the backup id, used both for the lookup and for resolving the
                // links listed below.
                var inBackup = new UnixPath(path.Parts.Skip(1));
                var entry = backup == null ? null : FindEntry(backup, inBackup);
                if (entry == null)
                {
                    ctx.StatusCode = 404;
                    return;
                }
                // A file is sent as a download is, Range included.
                if (entry.Type == FilesystemEntryType.File)
                {
                    await SendFileAsync(ctx, entry);
                    return;
                }
                foreach (var sub in entry.Entries)
                {
                    // A link is listed as what it points to; one that points nowhere is left out.
                    var target = sub.Type == FilesystemEntryType.Symlink ? FindEntry(backup, inBackup / sub.Name) : sub;
                    if (target != null) names.Add(target.Type == FilesystemEntryType.Dir ? sub.Name + "/" : sub.Name);
                }
            }
            var html = new StringBuilder("<!DOCTYPE html><html><body>");
            foreach (var name in names)
            {
                // Only the name without its slash is escaped, then the slash is added back. So
                // folder a/ links to a/ and file empty.txt to empty.txt, while the visible text is
                // HTML-encoded.
                html.Append($"<a href=\"{Uri.EscapeDataString(name.TrimEnd('/'))}{(name.EndsWith('/') ? "/" : "")}\">{WebUtility.HtmlEncode(name)}</a><br>");
            }
            await ctx.SendTextAsync(html.Append("</body></html>").ToString(), "text/html");
        }
    }
}
