/*
 * Exercises the virtual filesystem library on the real disk. It covers subfolder filesystems
 * rooted in a temp folder, file and directory pointers, and text and byte helpers. It also covers
 * copying and moving folders between two filesystems with progress reports, recursive delete with
 * links, and a watcher whose events carry virtual paths. Recorder collects every progress report
 * so the asserts can search for the last one per file, and each test removes its temp folder at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Extensions;
using Seltezo.VirtualFilesystem.Filesystems;
using Xunit;

namespace Tests;

/// <summary>
/// Seltezo.VirtualFilesystem on the local disk and watching a folder there.
/// </summary>
public class VirtualFilesystemTests
{
    /// <summary>
    /// Keeps every progress report in arrival order for the asserts to search.
    /// </summary>
    class Recorder : IProgress<TransferProgress>
    {
        public List<TransferProgress> Reports { get; } = new List<TransferProgress>();
        public void Report(TransferProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task PointersTextBytesAndCopyAndMoveBetweenFilesystems()
    {
        var local = new LocalFileSystem();
        var temp = UnixPath.FromLocal(Programs.NewFolder());
        local.CreateDirectory(temp / "left");
        local.CreateDirectory(temp / "right");
        // Two filesystems rooted at left and right, so a path like /docs resolves under each.
        var left = local.GetSubdirFilesystem(temp / "left");
        var right = local.GetSubdirFilesystem(temp / "right");

        var docs = left.OpenDirectory("/docs");
        docs.Create();
        left.OpenDirectory("/docs/inner").Create();
        var note = new FilePointer(left, "/docs/note.txt");
        note.WriteAllText("note text");
        left.WriteAllBytes("/docs/inner/data.bin", new byte[10000]);
        // Setting Name renames the file on disk, as the read of renamed.txt shows.
        note.Name = "renamed.txt";
        Assert.Equal("note text", left.ReadAllText("/docs/renamed.txt"));
        Assert.Equal(new[] { "inner", "renamed.txt" }, docs.Entries.Select(e => e.Name).Order());
        // The directory pointer's indexer takes a path relative to it.
        Assert.True(docs["inner/data.bin"].IsFilePointer);

        // A longer file already at the destination is replaced, not written over in part.
        right.OpenDirectory("/copied").Create();
        right.WriteAllText("/copied/renamed.txt", "an older and much longer text");
        var copied = new Recorder();
        Assert.True(left.CopyDirectory(right, "/docs", "/copied", copied));
        // The last report for the 10000-byte file must name its destination path, show 100 percent
        // and count all bytes copied.
        var last = copied.Reports.Last(r => r.SourcePath.Path == "/docs/inner/data.bin");
        Assert.Equal(("/copied/inner/data.bin", 100, 10000L, 10000L), (last.DestinationPath.Path, last.Progress, last.CopiedBytes, last.Length));
        // Copying leaves the source in place.
        Assert.True(docs.Exists);

        var moved = new Recorder();
        Assert.True(left.MoveDirectory(right, "/docs", "/moved", moved));
        Assert.False(docs.Exists);
        Assert.Equal(new byte[10000], right.ReadAllBytes("/moved/inner/data.bin"));
        // The move to /moved leaves /copied alone, which still holds the text from the earlier
        // copy, not the longer older text.
        Assert.Equal("note text", right.ReadAllText("/copied/renamed.txt", Encoding.UTF8));
        Assert.Contains(moved.Reports, r => r.SourcePath.Path == "/docs/renamed.txt" && r.Progress == 100);
        right.WriteAllText("/copied/renamed.txt", "an older and much longer text");
        // A single-file copy replaces a longer destination the same way.
        Assert.True(await right.CopyFileAsync("/moved/renamed.txt", "/copied/renamed.txt"));
        Assert.Equal("note text", right.ReadAllText("/copied/renamed.txt", Encoding.UTF8));

        // A file that can't be written fails the copy or move of its folder, and the move keeps it.
        using (right.Open("/copied/renamed.txt", FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // While the destination file is held open with no sharing, both calls return false.
            Assert.False(right.CopyDirectory("/moved", "/copied"));
            Assert.False(right.MoveDirectory(right, "/moved", "/copied"));
        }
        // The failed move left the source file in place.
        Assert.Equal("note text", right.ReadAllText("/moved/renamed.txt", Encoding.UTF8));

        // A recursive delete removes a link to a folder, not what that folder holds.
        local.CreateDirectory(temp / "outside");
        local.WriteAllText(temp / "outside" / "kept.txt", "kept");
        // Runs once with the synchronous delete and once with the async one.
        for (var i = 0; i < 2; i++)
        {
            local.CreateDirectory(temp / "tree");
            local.CreateSymlink(temp / "outside", temp / "tree" / "link");
            if (i == 0) local.DeleteDirectory(temp / "tree", true);
            else await local.DeleteDirectoryAsync(temp / "tree", true);
            Assert.False(local.DirectoryExists(temp / "tree"));
            // The linked folder and its file survive.
            Assert.True(local.FileExists(temp / "outside" / "kept.txt"));
        }
        local.DeleteDirectory(temp, true);
    }

    [Fact]
    public void WatchingALocalFolderRaisesEventsWithVirtualPaths()
    {
        var local = new LocalFileSystem();
        var temp = UnixPath.FromLocal(Programs.NewFolder());
        // CanWatch is false for a folder that doesn't exist.
        Assert.False(local.CanWatch(temp / "missing"));
        Assert.True(local.CanWatch(temp));
        var events = new List<VirtualWatcherChangedArgs>();
        using var deleted = new ManualResetEventSlim();
        using (var watcher = local.WatchDirectory(temp))
        {
            // Handlers may run on other threads, so the list is locked.
            watcher.Created += (s, e) => { lock (events) events.Add(e); };
            watcher.Renamed += (s, e) => { lock (events) events.Add(e); };
            // Deleted is the last expected event, so it releases the wait below.
            watcher.Deleted += (s, e) => { lock (events) events.Add(e); deleted.Set(); };
            watcher.EnableRaisingEvents = true;
            local.WriteAllBytes(temp / "new.bin", new byte[10]);
            local.MoveFile(temp / "new.bin", temp / "moved.bin");
            local.DeleteFile(temp / "moved.bin");
            // Waits at most ten seconds.
            Assert.True(deleted.Wait(10_000));
        }
        var created = (temp / "new.bin").Path;
        var moved = (temp / "moved.bin").Path;
        // Exactly these three events in this order, each with the full virtual path.
        Assert.Equal(new[] { (WatcherChangeTypes.Created, created), (WatcherChangeTypes.Renamed, moved), (WatcherChangeTypes.Deleted, moved) },
            events.Select(e => (e.ChangeType, e.FullPath.Path)));
        // The rename event carries the old and new paths and names, and the filesystem that raised
        // it.
        var renamed = Assert.IsType<VirtualWatcherRenamedEventArgs>(events[1]);
        Assert.Equal((created, "new.bin", "moved.bin"), (renamed.OldFullPath.Path, renamed.OldName, renamed.Name));
        Assert.Same(local, renamed.Filesystem);
        local.DeleteDirectory(temp, true);
    }
}
