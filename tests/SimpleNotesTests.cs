/*
 * Drives the SimpleNotes server end to end over HTTP. The fixture starts one server process in a
 * fresh folder for the whole class and creates the first user. Every test then reaches the server
 * through Client, which sends Basic credentials on each request and never follows redirects, so a
 * 302 can be asserted. Tests that need an account call NewUserAsync, which has the first user post
 * the add-user form under a random name, so notes made in one test don't show up in another. The
 * password-hash check at the end calls User directly on an in-memory LiteDB collection rather than
 * going through the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LiteDB;
using Newtonsoft.Json.Linq;
using SimpleNotes;
using Xunit;

namespace Tests;

/// <summary>
/// SimpleNotes started in an empty folder, for the whole class. On the empty database a login
/// with a short password creates nobody; the next one creates the first user.
/// </summary>
public sealed class SimpleNotesFixture : IDisposable
{
    /// <summary>
    /// Credentials of the user the fixture creates; every other account in these tests is added by
    /// this one.
    /// </summary>
    public const string First = "first";
    public const string FirstPassword = "first-password";

    readonly Process notes;
    /// <summary>
    /// Fresh folder the server runs in, so its database starts empty; Dispose deletes it with
    /// everything in it.
    /// </summary>
    readonly string workDir = Programs.NewFolder();

    public SimpleNotesFixture()
    {
        // The port must match the base address that Client builds.
        notes = Programs.StartServer("SimpleNotes", workDir, 19428);
        // Runs before any user exists and checks that a too-short password on the empty database
        // is refused rather than becoming the first account; .Result blocks because a constructor
        // can't await.
        Assert.Equal(HttpStatusCode.Unauthorized, SimpleNotesTests.Client(First, "short").GetAsync("/").Result.StatusCode);
        // This login creates the first user with FirstPassword, which NewUserAsync relies on to
        // add the others.
        Assert.Equal(HttpStatusCode.OK, SimpleNotesTests.Client(First, FirstPassword).GetAsync("/").Result.StatusCode);
    }

    public void Dispose()
    {
        // Stops the server first, then removes its working folder recursively.
        Programs.Stop(notes);
        Directory.Delete(workDir, true);
    }
}

public class SimpleNotesTests : IClassFixture<SimpleNotesFixture>
{
    const string Password = "user-password1";

    /// <summary>
    /// Builds a new client on each call. The Basic header is Base64 of user:password in UTF-8, and
    /// redirects are not followed. A non-null site is sent as Sec-Fetch-Site, which the notes test
    /// uses to make a cross-site post.
    /// </summary>
    public static HttpClient Client(string user, string password, string site = null)
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost:19428") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        if (site != null) client.DefaultRequestHeaders.Add("Sec-Fetch-Site", site);
        return client;
    }

    /// <summary>
    /// Pairs the arguments as name, value, name, value, so Form("title", "A", "body", "b") gives
    /// title=A&amp;body=b; an odd count leaves a last chunk of one element, and p[1] then throws.
    /// </summary>
    static FormUrlEncodedContent Form(params string[] pairs)
        => new FormUrlEncodedContent(pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])));

    /// <summary>
    /// A fresh client each time the property is read.
    /// </summary>
    static HttpClient First => Client(SimpleNotesFixture.First, SimpleNotesFixture.FirstPassword);

    /// <summary>
    /// A user of its own, added by the first user.
    /// </summary>
    static async Task<string> NewUserAsync(string name = null)
    {
        // A GUID without hyphens keeps names unique across tests that share the one server.
        name ??= "user" + Guid.NewGuid().ToString("N");
        var added = await First.PostAsync("/adduser", Form("username", name, "password", Password, "password_confirm", Password));
        // A redirect counts as success; a refused form answers with a Failed page instead, as the
        // first test shows.
        Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
        return name;
    }

    /// <summary>
    /// Awaits the response, then its body, and parses it; a body that is not a JSON object throws
    /// here.
    /// </summary>
    static async Task<JObject> Json(Task<HttpResponseMessage> response) => JObject.Parse(await (await response).Content.ReadAsStringAsync());

    [Fact]
    public async Task BasicAuthAddUserAndChangePassword()
    {
        // A plain client with no credentials must be challenged with this realm.
        var anonymous = await new HttpClient().GetAsync("http://localhost:19428/");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Basic realm=\"NotesRealm\"", anonymous.Headers.WwwAuthenticate.ToString());
        var first = First;
        // A wrong password and an unknown user both get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(SimpleNotesFixture.First, "wrong-password").GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client("nobody", SimpleNotesFixture.FirstPassword).GetAsync("/")).StatusCode);

        Assert.Contains("name=\"password_confirm\"", await first.GetStringAsync("/adduser"));
        // Three forms the server must refuse: a too-short password, a password and confirmation
        // that differ, and a name containing a colon, the separator in Basic credentials.
        foreach (var refused in new[] { Form("username", "u1", "password", "short", "password_confirm", "short"), Form("username", "u2", "password", "long-password1", "password_confirm", "long-password2"), Form("username", "u:3", "password", "long-password1", "password_confirm", "long-password1") })
        {
            Assert.Contains("<h1>Failed</h1>", await (await first.PostAsync("/adduser", refused)).Content.ReadAsStringAsync());
        }
        // u2 was refused, so no such user may exist afterwards.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client("u2", "long-password1").GetAsync("/")).StatusCode);

        var name = await NewUserAsync();
        var user = Client(name, Password);
        // A wrong old password fails. With the right one the server redirects, after which the old
        // password no longer works and the new one does.
        Assert.Contains("<h1>Failed</h1>", await (await user.PostAsync("/changepassword", Form("old_password", "wrong-password", "password", "user-password2", "password_confirm", "user-password2"))).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await user.PostAsync("/changepassword", Form("old_password", Password, "password", "user-password2", "password_confirm", "user-password2"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Client(name, "user-password2").GetAsync("/")).StatusCode);

        // Passwords are kept as a slow hash; one kept as a single SHA-512 pass, as before, still
        // logs in and is replaced then.
        using var db = new LiteDatabase(new MemoryStream());
        var users = db.GetCollection<User>("users");
        var stored = new User { Username = "stored" };
        stored.SetPassword(Password);
        // Builds the older form by hand as one SHA-512 pass over salt then password,
        // Base64-encoded, and checks it differs from what SetPassword stored.
        var singlePass = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(stored.Salt + Password)));
        Assert.NotEqual(singlePass, stored.HashedPassword);
        stored.HashedPassword = singlePass;
        users.Insert(stored);
        // ValidUser accepts the single pass and rewrites the stored hash, so the stored value
        // changes, and the rewritten hash still validates.
        Assert.True(User.ValidUser(users, "stored", Password));
        Assert.NotEqual(singlePass, User.FindUser(users, "stored").HashedPassword);
        Assert.True(User.ValidUser(users, "stored", Password));
    }

    [Fact]
    public async Task NotesPagesListCreateEditAndDeleteOwnNotes()
    {
        var name = await NewUserAsync();
        var user = Client(name, Password);
        var other = Client(await NewUserAsync(), Password);
        await user.PostAsync("/", Form("title", "Shopping", "body", "milk"));
        await user.PostAsync("/", Form("title", "Work", "body", "report"));
        var index = await user.GetStringAsync("/");
        // The test expects ids 1 and 2 for this new user even though other tests add notes too, so
        // ids count per user from one.
        Assert.Contains("<a href=\"./?id=1\">Shopping</a>", index);
        Assert.Contains("<a href=\"./?id=2\">Work</a>", index);
        Assert.DoesNotContain("Shopping", await other.GetStringAsync("/"));

        Assert.Contains(">milk</textarea>", await user.GetStringAsync("/?id=1"));
        // A post marked cross-site in Sec-Fetch-Site must change nothing; the next line sees the
        // title still Shopping.
        await Client(name, Password, "cross-site").PostAsync("/?id=1", Form("title", "Changed", "body", "x"));
        Assert.Contains("<h1>Shopping</h1>", await user.GetStringAsync("/?id=1"));
        // A same-site post answers with the updated page.
        Assert.Contains("<h1>Groceries</h1>", await (await user.PostAsync("/?id=1", Form("title", "Groceries", "body", "eggs"))).Content.ReadAsStringAsync());
        Assert.Contains(">eggs</textarea>", await user.GetStringAsync("/?id=1"));

        // Delete without confirm only shows a link carrying confirm=true, and the note stays in
        // place.
        Assert.Contains("/delete?id=1&amp;confirm=true", await user.GetStringAsync("/delete?id=1"));
        Assert.Contains("Groceries", await user.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Redirect, (await user.GetAsync("/delete?id=1&confirm=true")).StatusCode);
        Assert.DoesNotContain("Groceries", await user.GetStringAsync("/"));
        await other.PostAsync("/", Form("title", "Kept", "body", "k"));
        // A confirmed delete without an id removes all of this user's notes but leaves the other
        // user's.
        await user.GetAsync("/delete?confirm=true");
        Assert.DoesNotContain("Work", await user.GetStringAsync("/"));
        Assert.Contains("Kept", await other.GetStringAsync("/"));

        // Names that differ only in a character outside the basic plane keep their notes apart.
        var smiling = Client(await NewUserAsync(name + "\U0001F600"), Password);
        await smiling.PostAsync("/", Form("title", "Smiling", "body", "s"));
        Assert.DoesNotContain("Smiling", await Client(await NewUserAsync(name + "\U0001F601"), Password).GetStringAsync("/"));
    }

    [Fact]
    public async Task NoteApiGetsPostsAndDeletes()
    {
        var user = Client(await NewUserAsync(), Password);
        // API bodies are raw JSON; the reply carries success and the new note with its id.
        var created = await Json(user.PostAsync("/api/note", new StringContent("{\"title\":\"One\",\"body\":\"1\"}")));
        Assert.True((bool)created["success"]);
        var id = (long)created["note"]["id"];
        await user.PostAsync("/api/note", new StringContent("{\"title\":\"Two\",\"body\":\"2\"}"));
        // Posting with an existing id updates that note instead of adding one.
        await user.PostAsync("/api/note", new StringContent($"{{\"id\":{id},\"title\":\"One!\",\"body\":\"1!\"}}"));

        var all = await Json(user.GetAsync("/api/note"));
        // The test expects insert order, with the update made in place.
        Assert.Equal(new[] { "One!", "Two" }, all["notes"].Select(n => (string)n["title"]));
        Assert.Equal("1!", (string)(await Json(user.GetAsync($"/api/note?id={id}")))["note"]["body"]);
        // An unknown id gives success false.
        Assert.False((bool)(await Json(user.GetAsync("/api/note?id=999")))["success"]);
        var keys = await Json(user.GetAsync("/api/note?justkeys=true"));
        Assert.True((bool)keys["success"]);
        // justkeys returns only the ids, in the same order as the full list.
        Assert.Equal(all["notes"].Select(n => (long)n["id"]), keys["keys"].Select(k => (long)k));

        Assert.True((bool)(await Json(user.DeleteAsync($"/api/note?id={id}")))["success"]);
        Assert.Single((await Json(user.GetAsync("/api/note")))["notes"]);
        // A DELETE without an id removes all remaining notes and reports how many: one, since the
        // other was already deleted by id.
        Assert.Equal(1, (int)(await Json(user.DeleteAsync("/api/note")))["count"]);
        Assert.Empty((await Json(user.GetAsync("/api/note")))["notes"]);

        // A body that is no JSON gets a short error, not the exception's insides.
        var error = await Json(user.PostAsync("/api/note", new StringContent("{not json")));
        Assert.False((bool)error["success"]);
        // The error must be a plain string.
        Assert.Equal(JTokenType.String, error["error"].Type);
    }
}
