/*
 * Drives the backup server over HTTP, end to end, through a shared fixture that supplies the
 * endpoint, an HttpClient, the credentials, a work folder holding the database and block store,
 * and a source folder to back up. Each test logs in through DedupClient for a fresh access key,
 * then calls the API raw through SendAsync or through the client. Some tests open the server's
 * database file directly, which works between requests because the server opens and closes it on
 * each use. A test takes the highest listed backup id as the backup it just made.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BraleRia;
using LiteDB;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Filesystems;
using Xunit;

namespace Tests;

/// <summary>
/// The backup server's jobs, through the running server.
/// </summary>
[Collection("BackupServer")]
public class BackupServerTests(BackupServerFixture server)
{
    async Task<string> LoginAsync()
    {
        // Each call makes a new key under the device name tests, which later shows up as the
        // backup's DeviceName.
        using var client = new DedupClient(BackupServerFixture.Endpoint, false);
        var result = await client.LoginAsync(BackupServerFixture.User, BackupServerFixture.Password, "tests");
        Assert.True(result.Success);
        return result.Key;
    }

    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string key, HttpContent content = null, RangeHeaderValue range = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        // A null key sends no Authorization header, as Download requests need.
        if (key != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // A null range leaves the Range header unset.
        request.Headers.Range = range;
        return await server.Http.SendAsync(request);
    }

    async Task<long> BackupSourceAsync(string key)
    {
        using var client = new DedupClient(BackupServerFixture.Endpoint, false);
        Assert.True(await client.BackupAsync(key, new LocalFileSystem().GetSubdirFilesystem(UnixPath.FromLocal(server.Source)), "server-test"));
        // The largest id among the account's backups is taken as the one just made.
        return (await client.ListBackupsAsync(key).ToListAsync()).Max(b => b.Id);
    }

    [Fact]
    public async Task LoginGivesKeysForTheAccountOnlyAndLogoutRevokesThem()
    {
        using var client = new DedupClient(BackupServerFixture.Endpoint, false);
        // A wrong password and an unknown user both fail; since the account already exists, the
        // unknown user is not created.
        Assert.False((await client.LoginAsync(BackupServerFixture.User, "wrong-password", "tests")).Success);
        Assert.False((await client.LoginAsync("somebody-else", BackupServerFixture.Password, "tests")).Success);
        var key = await LoginAsync();
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "/api/v1/Backup", key)).StatusCode);
        await client.LogoutAsync(key);
        // After logout the same key gets 401, not an empty list.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "/api/v1/Backup", key)).StatusCode);

        // The password is kept as a slow hash; one kept as a single SHA-512 pass, as before, still
        // logs in and is replaced then.
        Account Stored(LiteDatabase db) => db.GetCollection<Account>("accounts").FindAll().Single();
        var singlePass = "";
        // Opens the server's database file directly, between two requests.
        using (var db = new LiteDatabase(Path.Combine(server.WorkDir, "data", "backups.db")))
        {
            var account = Stored(db);
            // Rebuilds the older form, Base64 of SHA-512 over password plus salt. It is used first
            // to show the stored hash differs from it, then to plant it.
            singlePass = System.Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(BackupServerFixture.Password + account.PasswordSalt)));
            Assert.NotEqual(singlePass, account.PasswordHash);
            account.PasswordHash = singlePass;
            db.GetCollection<Account>("accounts").Update(account);
        }
        // This login must read the planted hash, accept the password and replace the hash.
        await LoginAsync();
        using (var db = new LiteDatabase(Path.Combine(server.WorkDir, "data", "backups.db")))
        {
            Assert.NotEqual(singlePass, Stored(db).PasswordHash);
            Assert.True(Stored(db).PasswordCorrect(BackupServerFixture.Password));
        }
    }

    [Fact]
    public async Task BlockStoreKeepsEachBlockOnceUnderItsHash()
    {
        var key = await LoginAsync();
        // A fresh Guid keeps the block unknown to the store from earlier runs, so the first HEAD
        // gives 404.
        var block = Encoding.UTF8.GetBytes("a block of its own " + System.Guid.NewGuid());
        var hash = DedupStorage.Sha512Hash(block);
        // 128 characters, two for each byte of a 64-byte SHA-512 digest.
        Assert.Equal(128, hash.Length);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Head, "/api/v1/Block?hash=" + hash, key)).StatusCode);
        // An unknown key is refused before the body is read.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Put, "/api/v1/Block", "unknown", new ByteArrayContent(block))).StatusCode);
        var storage = Path.Combine(server.WorkDir, "data", "storage");
        // Uploading the same bytes twice returns the same hash both times.
        for (var i = 0; i < 2; i++)
        {
            var put = await SendAsync(HttpMethod.Put, "/api/v1/Block", key, new ByteArrayContent(block));
            Assert.Equal(hash, await put.Content.ReadAsStringAsync());
        }
        Assert.Equal(block, File.ReadAllBytes(Path.Combine(storage, hash)));
        // Only one file in the store holds these bytes, so the second upload added no copy.
        Assert.Single(Directory.GetFiles(storage), f => File.ReadAllBytes(f).SequenceEqual(block));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Head, "/api/v1/Block?hash=" + hash, key)).StatusCode);
        // A name that is no hash reaches no file outside the store.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Head, "/api/v1/Block?hash=../backups.db", key)).StatusCode);
    }

    [Fact]
    public async Task BackupsAreSavedListedAndFetchedWithOrWithoutHashes()
    {
        var key = await LoginAsync();
        var id = await BackupSourceAsync(key);
        using var client = new DedupClient(BackupServerFixture.Endpoint, false);
        var listed = (await client.ListBackupsAsync(key).ToListAsync()).Single(b => b.Id == id);
        // The list leaves out each backup's tree.
        Assert.Null(listed.Root);
        Assert.Equal("server-test", listed.Tag);
        // DeviceName comes from the login that made the key, not from the backup the client sent.
        Assert.Equal("tests", listed.DeviceName);
        var withHashes = await client.GetBackup(key, id, false);
        // 9_000_000 bytes are stored as three hashes.
        Assert.Equal(3, withHashes.GetEntryFromPath("/a/big.bin").Hashes.Count);
        Assert.Equal(9_000_000, withHashes.GetEntryFromPath("/a/big.bin").Length);
        Assert.Equal("/etc/hostname", withHashes.GetEntryFromPath("/").Entries.Single(e => e.Name == "link").PointsTo);
        var noHashes = await client.GetBackup(key, id, true);
        // Without hashes, the entries keep their length.
        Assert.Empty(noHashes.GetEntryFromPath("/a/big.bin").Hashes);
        Assert.Equal(9_000_000, noHashes.GetEntryFromPath("/a/big.bin").Length);
        // An id that matches no backup of the account gives 404, even with noHashes set.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/api/v1/Backup?id=999999&noHashes=True", key)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "/api/v1/Backup", "unknown")).StatusCode);

        // A file whose block the server refuses is left out, not listed with a hash it lacks.
        var folder = Programs.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "refused.bin"), RandomNumberGenerator.GetBytes(1000));
        // Only block uploads are answered here, with 500.
        var refuse = new Intercept(r => r.Method == HttpMethod.Put && r.RequestUri.AbsolutePath == "/api/v1/Block" ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : null);
        using (var refusing = new DedupClient(new HttpClient(refuse), BackupServerFixture.Endpoint, true, false))
        {
            // The backup as a whole still reports success.
            Assert.True(await refusing.BackupAsync(key, new LocalFileSystem().GetSubdirFilesystem(UnixPath.FromLocal(folder)), "refused"));
        }
        var refused = (await client.ListBackupsAsync(key).ToListAsync()).Max(b => b.Id);
        // The refused file is absent from the root, which is therefore empty.
        Assert.Empty((await client.GetBackup(key, refused, false)).Root.Entries);
    }

    [Fact]
    public async Task DownloadGivesAFileWholeOrFromAnOffset()
    {
        var key = await LoginAsync();
        var id = await BackupSourceAsync(key);
        var source = File.ReadAllBytes(Path.Combine(server.Source, "a", "big.bin"));
        // Download authenticates by the access_key query value, so the key is URL-encoded.
        var url = $"/api/v1/Download?id={id}&access_key={WebUtility.UrlEncode(key)}&path=/a/big.bin";
        Assert.Equal(source, await server.Http.GetByteArrayAsync(url));
        var partial = await SendAsync(HttpMethod.Get, url, null, range: new RangeHeaderValue(5_000_000, null));
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        // An open-ended range runs to the last byte, 8999999 of 9000000.
        Assert.Equal("bytes 5000000-8999999/9000000", partial.Content.Headers.ContentRange.ToString());
        Assert.Equal(source.Skip(5_000_000), await partial.Content.ReadAsByteArrayAsync());
        // A start equal to the length lies past the last byte and gets 416.
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await SendAsync(HttpMethod.Get, url, null, range: new RangeHeaderValue(9_000_000, null))).StatusCode);
        // An empty file downloads as an empty body, not as an error.
        Assert.Empty(await server.Http.GetByteArrayAsync($"/api/v1/Download?id={id}&access_key={WebUtility.UrlEncode(key)}&path=/empty.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, url.Replace("big.bin", "none.bin"), null)).StatusCode);
        // A folder path is not downloadable.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, url.Replace("/a/big.bin", "/a"), null)).StatusCode);
        // Putting x before the key makes it unknown.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, url.Replace("access_key=", "access_key=x"), null)).StatusCode);
    }

    [Fact]
    public async Task DataFolderListsBackupsAndServesRangedReads()
    {
        var key = await LoginAsync();
        var id = await BackupSourceAsync(key);
        // Basic credentials with the user $access_key and the key as the password.
        var basic = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(Encoding.UTF8.GetBytes("$access_key:" + key)));
        async Task<HttpResponseMessage> Data(HttpMethod method, string path, RangeHeaderValue range = null)
        {
            var request = new HttpRequestMessage(method, "/data/" + path);
            request.Headers.Authorization = basic;
            request.Headers.Range = range;
            return await server.Http.SendAsync(request);
        }
        var denied = await server.Http.GetAsync("/data/");
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        // The refusal carries a Basic challenge, so the client knows which credentials to send.
        Assert.StartsWith("Basic", denied.Headers.WwwAuthenticate.ToString());
        // The root index links each backup id as a folder.
        Assert.Contains($"<a href=\"{id}/\">", await (await Data(HttpMethod.Get, "")).Content.ReadAsStringAsync());
        var index = await (await Data(HttpMethod.Get, $"{id}/")).Content.ReadAsStringAsync();
        foreach (var link in new[] { "\"a/\"", "\"empty.txt\"" }) Assert.Contains("<a href=" + link, index);
        // The link to a file outside the backup and the dangling one point nowhere in it.
        Assert.DoesNotContain("link", index);
        // HEAD reports the full size with no body.
        Assert.Equal(9_000_000, (await Data(HttpMethod.Head, $"{id}/a/big.bin")).Content.Headers.ContentLength);
        var ranged = await Data(HttpMethod.Get, $"{id}/a/big.bin", new RangeHeaderValue(4_194_000, 4_195_000));
        Assert.Equal(HttpStatusCode.PartialContent, ranged.StatusCode);
        var source = File.ReadAllBytes(Path.Combine(server.Source, "a", "big.bin"));
        // Both ends are inclusive: 4_194_000 to 4_195_000 is 1001 bytes.
        Assert.Equal(source.Skip(4_194_000).Take(1001), await ranged.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Data(HttpMethod.Get, $"{id}/nothing")).StatusCode);
        // A link that points to itself leads nowhere: it is left out of its folder's index.
        var looping = await Data(HttpMethod.Get, $"{id}/a/b/");
        Assert.Equal(HttpStatusCode.OK, looping.StatusCode);
        Assert.DoesNotContain("self", await looping.Content.ReadAsStringAsync());
        // Requested directly, the looping link finds no entry and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Data(HttpMethod.Get, $"{id}/a/b/self")).StatusCode);
    }

    [Fact]
    public async Task StaticWebRootAnswersUnknownPathsWithTheRootPage()
    {
        var root = Path.Combine(server.WorkDir, "data", "wwwroot");
        // Files written into wwwroot are served straight away, with a content type taken from the
        // extension.
        File.WriteAllText(Path.Combine(root, "index.html"), "<p>root page</p>");
        File.WriteAllText(Path.Combine(root, "style.css"), "p{}");
        var css = await server.Http.GetAsync("/style.css");
        Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
        Assert.Equal("p{}", await css.Content.ReadAsStringAsync());
        // A path with no file behind it gets index.html instead of 404.
        Assert.Equal("<p>root page</p>", await server.Http.GetStringAsync("/some/unknown/page"));
        Assert.Equal("<p>root page</p>", await server.Http.GetStringAsync("/"));
    }
}
