using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// One backup server for the collection, started in an empty folder; its first login (through
/// tbkp) creates the account. Source is a tree to back up: folders nested 17 deep, a file larger
/// than one 4 MiB block, an empty file, a link, a link whose target is missing and a link in
/// /a/b that points to itself.
/// </summary>
public sealed class BackupServerFixture : IDisposable
{
    public const string Endpoint = "http://localhost:3255";
    public const string User = "tester";
    public const string Password = "tester-password";

    readonly Process server;
    public string WorkDir { get; } = Programs.NewFolder();
    public string Source { get; } = Programs.NewFolder();
    public string Home { get; }
    public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(Endpoint) };

    public BackupServerFixture()
    {
        server = Programs.StartServer("BackupServer", WorkDir, 3255);
        Directory.CreateDirectory(Path.Combine(Source, "a", "b", "c"));
        var big = new byte[9_000_000];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(Source, "a", "big.bin"), big);
        File.WriteAllText(Path.Combine(Source, "a", "b", "c", "hello.txt"), "hello");
        var deep = Path.Combine(Source, "a", "b", string.Join('/', Enumerable.Range(1, 15)));
        Directory.CreateDirectory(deep);
        File.WriteAllText(Path.Combine(deep, "deep.txt"), "deep");
        File.WriteAllBytes(Path.Combine(Source, "empty.txt"), []);
        File.CreateSymbolicLink(Path.Combine(Source, "link"), "/etc/hostname");
        File.CreateSymbolicLink(Path.Combine(Source, "dangling"), "/no/such/target");
        File.CreateSymbolicLink(Path.Combine(Source, "a", "b", "self"), "/a/b/self");
        Home = NewHome();
        Assert.Contains("Logged in successfully", Tbkp(Home, "login", "-e", Endpoint, "-u", User, "-p", Password, "-d", "testdevice"));
    }

    /// <summary>
    /// A home folder of its own for tbkp, so that its login file is kept apart.
    /// </summary>
    public string NewHome() => Programs.NewFolder();

    public string Tbkp(string home, params string[] args) => Tbkp(home, new Dictionary<string, string>(), args);

    public string Tbkp(string home, Dictionary<string, string> env, params string[] args)
    {
        env["HOME"] = home;
        env["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        return Programs.Run("tbkp", home, env, args);
    }

    public static string LoginFile(string home) => Path.Combine(home, ".config", "tbkp_login.json");

    public static string Key(string home) => (string)JObject.Parse(File.ReadAllText(LoginFile(home)))["access_key"];

    /// <summary>
    /// Backs up a folder through tbkp and returns the new backup's id.
    /// </summary>
    public long Backup(params string[] args)
    {
        Tbkp(Home, args);
        var last = Tbkp(Home, "list").Trim().Split('\n').Last();
        return long.Parse(last.Substring(1, last.IndexOf(']') - 1));
    }

    public void Dispose()
    {
        Programs.Stop(server);
        foreach (var folder in new[] { WorkDir, Source, Home }) Directory.Delete(folder, true);
    }
}

[CollectionDefinition("BackupServer")]
public class BackupServerCollection : ICollectionFixture<BackupServerFixture> { }

/// <summary>
/// Answers each request that answer gives a response for, and sends the others on to the server.
/// </summary>
public class Intercept(Func<HttpRequestMessage, HttpResponseMessage> answer) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        => answer(request) is { } response ? Task.FromResult(response) : base.SendAsync(request, token);
}
