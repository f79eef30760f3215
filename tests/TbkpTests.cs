/*
 * Runs the built tbkp command line against the shared backup server from BackupServerFixture, one
 * verb per test. Each test checks the printed output, the login file left in a home folder, or the
 * trees the tool restores or mounts. server.Tbkp runs the tool with a home folder, arguments and
 * optional environment variables and returns its output. server.Backup runs a backup verb and
 * returns the id that list, restore and mount later take with -b. Tests that log in or out use a
 * new home from NewHome, so they don't disturb the Home the other tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using BraleRia;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Filesystems;
using Xunit;

namespace Tests;

/// <summary>
/// tbkp's jobs, through the built tbkp against the running backup server.
/// </summary>
[Collection("BackupServer")]
public class TbkpTests(BackupServerFixture server)
{
    /// <summary>
    /// Splits output into trimmed lines; trimming each line also drops a carriage return before the
    /// newline, and empty output gives one empty line, not none.
    /// </summary>
    static string[] Lines(string output) => output.Trim().Split('\n').Select(l => l.Trim()).ToArray();

    /// <summary>
    /// Both trees hold the same names, bytes and link targets.
    /// </summary>
    static void AssertSameTree(string expected, string actual)
    {
        // Compares the sorted entry names at this level first, then each entry's link target.
        // Links are never followed, so a dangling link compares fine. Only real folders are
        // descended into, and only real files are compared byte for byte.
        var names = Directory.GetFileSystemEntries(expected).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(names, Directory.GetFileSystemEntries(actual).Select(Path.GetFileName).Order().ToArray());
        foreach (var name in names)
        {
            var (e, a) = (new FileInfo(Path.Combine(expected, name)), new FileInfo(Path.Combine(actual, name)));
            Assert.Equal(e.LinkTarget, a.LinkTarget);
            if (e.LinkTarget != null) continue;
            if (Directory.Exists(e.FullName)) AssertSameTree(e.FullName, a.FullName);
            else Assert.Equal(File.ReadAllBytes(e.FullName), File.ReadAllBytes(a.FullName));
        }
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, about ten seconds, then asserts once more so a
        // timeout fails on the condition's last value.
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void HelpListsTheVerbsAndEachVerbsUsage()
    {
        var help = server.Tbkp(server.Home, "--help");
        // Each verb must appear in the help between tabs.
        foreach (var verb in new[] { "login", "logout", "mount", "unmount", "backup", "backupex", "restore", "list" }) Assert.Contains("\t" + verb + "\t", help);
        Assert.StartsWith("tbkp restore [options] /path/to/output", server.Tbkp(server.Home, "restore", "--help"));
        // --help still wins when it comes after other options such as -b.
        Assert.StartsWith("tbkp list [options] /path/to/dir", server.Tbkp(server.Home, "list", "-b", "1", "--help"));
    }

    [Fact]
    public void LoginSavesTheKeyPrintsItOrRefuses()
    {
        var home = server.NewHome();
        var login = new[] { "login", "-e", BackupServerFixture.Endpoint, "-u", BackupServerFixture.User, "-d", "t2" };
        // A wrong password must be refused.
        Assert.Contains("Can't login", server.Tbkp(home, [.. login, "-p", "wrong-password"]));
        // With -a true the key is printed instead of saved, so no login file is written.
        var printed = server.Tbkp(home, [.. login, "-p", BackupServerFixture.Password, "-a", "true"]);
        Assert.StartsWith("Your access key is: ", printed);
        Assert.False(File.Exists(BackupServerFixture.LoginFile(home)));
        // --pass is the long form of -p; this time the key is saved.
        Assert.Contains("Logged in successfully", server.Tbkp(home, [.. login, "--pass", BackupServerFixture.Password]));
        Assert.NotEmpty(BackupServerFixture.Key(home));

        // The key cut from after the printed prefix, together with the endpoint, is given as
        // environment variables to a home that never logged in.
        var env = new Dictionary<string, string> { ["TBKP_ENDPOINT"] = BackupServerFixture.Endpoint, ["TBKP_ACCESS_KEY"] = printed.Substring("Your access key is: ".Length).Trim() };
        var other = server.NewHome();
        // With both variables set, login is refused, while list works from them alone and prints
        // backups as [id] lines.
        Assert.Contains("ERROR: TBKP_ENDPOINT and TBKP_ACCESS_KEY are set", server.Tbkp(other, new Dictionary<string, string>(env), [.. login, "-p", BackupServerFixture.Password]));
        Assert.Matches(@"^\[\d+\] ", server.Tbkp(other, new Dictionary<string, string>(env), "list"));
    }

    [Fact]
    public async Task LogoutRevokesTheKeyAndRemovesTheLoginFile()
    {
        var home = server.NewHome();
        server.Tbkp(home, "login", "-e", BackupServerFixture.Endpoint, "-u", BackupServerFixture.User, "-p", BackupServerFixture.Password, "-d", "t3");
        // The key is read before logout removes the login file.
        var key = BackupServerFixture.Key(home);
        server.Tbkp(home, "logout");
        Assert.False(File.Exists(BackupServerFixture.LoginFile(home)));
        // The revoked key, sent as Bearer straight to the server API, must now get 401.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Backup");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public void BackupWithProgressSavesTheFolderUnderItsTag()
    {
        var id = server.Backup("backup", server.Source, "-t", "t4-tag");
        // The newest backup is last in list; the part before " (" ends with the device and the
        // tag.
        Assert.EndsWith("] testdevice - t4-tag", Lines(server.Tbkp(server.Home, "list")).Last().Split(" (")[0]);
        // The source root holds a folder, an empty file and two links, one dangling, and list
        // shows links as SYMLINK rather than what they point to.
        Assert.Equal(new[] { "[DIR] a", "[SYMLINK] dangling", "[FILE] empty.txt", "[SYMLINK] link" }.Order(), Lines(server.Tbkp(server.Home, "list", "-b", id.ToString())).Order());
    }

    [Fact]
    public void BackupexHoldsTheRootAndEachMountedFolder()
    {
        // A root folder of its own plus two host:path mounts given by -v and --volume; the backup
        // shows the root's file and each mount under its target path.
        var root = Programs.NewFolder();
        File.WriteAllText(Path.Combine(root, "in-root.txt"), "root");
        var volume = Path.Combine(server.Source, "a", "b");
        var id = server.Backup("backupex", root, "-v", $"{volume}:/mnt/b", "--volume", $"{server.Source}:/src", "-t", "t5", "-s", "true");
        Assert.Equal(new[] { "[DIR] mnt", "[DIR] src", "[FILE] in-root.txt" }.Order(), Lines(server.Tbkp(server.Home, "list", "-b", id.ToString())).Order());
        // Under /mnt there is only b, the last part of the mount target.
        Assert.Equal(new[] { "[DIR] b" }, Lines(server.Tbkp(server.Home, "list", "-b", id.ToString(), "/mnt")));
        var restored = Programs.NewFolder();
        server.Tbkp(server.Home, "restore", restored, "-b", id.ToString(), "-s", "true");
        // Each restored mount must match its host folder, links included.
        AssertSameTree(volume, Path.Combine(restored, "mnt", "b"));
        AssertSameTree(server.Source, Path.Combine(restored, "src"));
    }

    [Fact]
    public void ListShowsBackupsAndTheEntriesAtAPath()
    {
        var id = server.Backup("backup", server.Source, "-t", "t6", "-s", "true");
        // The line format is [id] device - tag (...), with the id of the backup just made.
        Assert.Matches($@"^\[{id}\] testdevice - t6 \(.+\)$", Lines(server.Tbkp(server.Home, "list")).Last());
        // Listing a path inside the backup shows only that folder's entries.
        Assert.Equal(new[] { "[DIR] b", "[FILE] big.bin" }.Order(), Lines(server.Tbkp(server.Home, "list", "-b", id.ToString(), "/a")).Order());
        Assert.Equal(new[] { "[FILE] hello.txt" }, Lines(server.Tbkp(server.Home, "list", "-b", id.ToString(), "/a/b/c")));
    }

    [Fact]
    public async Task RestoreGivesTheTreeOneFileAndResumesAPartialFile()
    {
        var id = server.Backup("backup", server.Source, "-t", "t7", "-s", "true").ToString();
        var whole = Path.Combine(Programs.NewFolder(), "whole");
        server.Tbkp(server.Home, "restore", whole, "-b", id, "-s", "true");
        AssertSameTree(server.Source, whole);

        var one = Path.Combine(Programs.NewFolder(), "hello.txt");
        // -p picks one file in the backup and writes it to the output path.
        server.Tbkp(server.Home, "restore", one, "-b", id, "-p", "/a/b/c/hello.txt", "-s", "true");
        Assert.Equal("hello", File.ReadAllText(one));

        // The first bytes written already are kept, not fetched again.
        var partial = Path.Combine(Programs.NewFolder(), "big.bin");
        // 5,000,000 zero bytes stand for a part already restored. The result must be those zeros
        // followed by the source from byte 5,000,000 on, so the source has to be longer than that.
        File.WriteAllBytes(partial, new byte[5_000_000]);
        server.Tbkp(server.Home, "restore", partial, "-b", id, "--path", "/a/big.bin", "-s", "true");
        var source = File.ReadAllBytes(Path.Combine(server.Source, "a", "big.bin"));
        Assert.Equal(new byte[5_000_000].Concat(source.Skip(5_000_000)), File.ReadAllBytes(partial));

        // Where the range is dropped on the way, the whole file comes back and replaces the part.
        File.WriteAllBytes(partial, new byte[5_000_000]);
        // Every request loses its Range header before it is sent, so the whole file comes back.
        using (var client = new DedupClient(new HttpClient(new Intercept(r => { r.Headers.Range = null; return null; })), BackupServerFixture.Endpoint, true, false))
        {
            // RestoreAsync takes the saved key, the backup id, the path inside the backup, and a
            // target filesystem and path.
            await client.RestoreAsync(BackupServerFixture.Key(server.Home), long.Parse(id), "/a/big.bin", new LocalFileSystem(), UnixPath.FromLocal(partial));
        }
        // The full file has replaced the zeros.
        Assert.Equal(source, File.ReadAllBytes(partial));
    }

    [Fact]
    public void MountShowsTheBackupsThroughHttpdirfsAndUnmountEndsIt()
    {
        var id = server.Backup("backup", server.Source, "-t", "t8", "-s", "true").ToString();
        var mountPoint = Path.Combine(Programs.NewFolder(), "mnt");
        // Default mount point under the home's Documents folder, used when mount is given no path.
        var defaultMount = Path.Combine(server.Home, "Documents", "Contoso Backups");
        try
        {
            server.Tbkp(server.Home, "mount", mountPoint);
            // The backup folder, named by its id, appears only once the mount is up, so the test
            // waits for it.
            WaitFor(() => Directory.Exists(Path.Combine(mountPoint, id)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Source, "a", "big.bin")), File.ReadAllBytes(Path.Combine(mountPoint, id, "a", "big.bin")));
            server.Tbkp(server.Home, "unmount", mountPoint);
            // After unmount the mount point is empty again.
            WaitFor(() => Directory.GetFileSystemEntries(mountPoint).Length == 0);

            server.Tbkp(server.Home, "mount");
            WaitFor(() => Directory.Exists(Path.Combine(defaultMount, id)));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(defaultMount, id, "a", "b", "c", "hello.txt")));
            // A second mount of the default point is refused.
            Assert.Equal("Already mounted", server.Tbkp(server.Home, "mount").Trim());
            server.Tbkp(server.Home, "unmount");
            // After unmount the default folder shows its readme again.
            WaitFor(() => File.Exists(Path.Combine(defaultMount, "readme.txt")));
            // Unmounting twice reports that nothing is mounted.
            Assert.Equal("Filesystem not mounted", server.Tbkp(server.Home, "unmount").Trim());
        }
        finally
        {
            // Unmounts both points whatever happened, so a failed assert leaves no mount behind;
            // the output here is ignored.
            server.Tbkp(server.Home, "unmount", mountPoint);
            server.Tbkp(server.Home, "unmount", defaultMount);
        }
    }
}
