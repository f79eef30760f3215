/*
 * Builds two filesystems from the left and right subfolders of a fresh temporary folder on the
 * local disk, then runs steps whose order matters. The note is renamed before the copy, so the
 * copy carries the new name. The move comes after the copy, so both /copied and /moved can be
 * listed. The docs pointer is kept across these steps and read again at the end. Watcher handlers
 * are attached and events enabled before any file is touched, and the whole temporary folder is
 * removed last.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Extensions;
using Seltezo.VirtualFilesystem.Filesystems;

/// <summary>
/// A short tour of Seltezo.VirtualFilesystem on this machine's disk, in a temporary folder: two
/// filesystems, pointers, text and bytes, then a folder copied and moved from one to the other,
/// and last the temporary folder watched while a file there comes and goes.
/// </summary>
class Program
{
    /// <summary>
    /// Given to both the copy and the move, so each reported step prints its source and destination
    /// paths along with the progress value's own text.
    /// </summary>
    class PrintProgress : IProgress<TransferProgress>
    {
        public void Report(TransferProgress progress) => Console.WriteLine($"  {progress.SourcePath} -> {progress.DestinationPath}: {progress}");
    }

    /// <summary>
    /// Sorts the entry names so the printed list does not depend on the order in which the
    /// filesystem enumerates them.
    /// </summary>
    static string List(DirectoryPointer dir) => string.Join(", ", dir.Entries.Select(e => e.Name).OrderBy(n => n));

    static void Main()
    {
        var local = new LocalFileSystem();
        // A new, uniquely named folder on disk, turned into a virtual path so the / operator below
        // can build paths under it.
        var temp = UnixPath.FromLocal(Directory.CreateTempSubdirectory().FullName);
        local.CreateDirectory(temp / "left");
        local.CreateDirectory(temp / "right");
        var left = local.GetSubdirFilesystem(temp / "left");
        var right = local.GetSubdirFilesystem(temp / "right");

        var docs = left.OpenDirectory("/docs");
        // Created before the two writes so their files have a folder to go into.
        docs.Create();
        var note = new FilePointer(left, "/docs/note.txt");
        note.WriteAllText("Hello from the virtual filesystem");
        Console.WriteLine($"Wrote {note.Path}: {note.ReadAllText(Encoding.UTF8)}");
        left.WriteAllBytes("/docs/data.bin", new byte[10000]);
        Console.WriteLine($"Wrote /docs/data.bin: {left.ReadAllBytes("/docs/data.bin").Length} bytes");
        // Assigning Name renames the file; the next line reads note.Path and the folder listing
        // afterwards, so both show renamed.txt.
        note.Name = "renamed.txt";
        Console.WriteLine($"Renamed it to {note.Path}; /docs holds {List(docs)}");

        Console.WriteLine("Copying /docs to /copied on the other filesystem:");
        // Runs after the rename, so the copy holds renamed.txt and data.bin.
        left.CopyDirectory(right, "/docs", "/copied", new PrintProgress());
        Console.WriteLine("Moving /docs to /moved on the other filesystem:");
        left.MoveDirectory(right, "/docs", "/moved", new PrintProgress());
        // docs still points at /docs on the left filesystem, so Exists here tells whether the move
        // took the folder away.
        Console.WriteLine($"/copied holds {List(right.OpenDirectory("/copied"))}; /moved holds {List(right.OpenDirectory("/moved"))}; /docs is {(docs.Exists ? "still there" : "gone")}");

        Console.WriteLine($"Watching {temp} while a file there is created, changed, renamed and deleted:");
        using (var watcher = local.WatchDirectory(temp))
        {
            EventHandler<VirtualWatcherChangedArgs> print = (s, e) => Console.WriteLine($"  {e.ChangeType} {e.FullPath}");
            watcher.Created += print;
            watcher.Changed += print;
            watcher.Deleted += print;
            watcher.Renamed += (s, e) => Console.WriteLine($"  {e.ChangeType} {e.OldFullPath} -> {e.FullPath}");
            // Set only after every handler is attached, so no event is raised before something
            // listens.
            watcher.EnableRaisingEvents = true;
            local.WriteAllText(temp / "watched.txt", "watched");
            local.MoveFile(temp / "watched.txt", temp / "renamed.txt");
            local.DeleteFile(temp / "renamed.txt");
            // Watcher events come in on other threads; the pause gives them time to print before
            // the using block disposes the watcher.
            Thread.Sleep(500);
        }

        // The true argument removes the temporary folder with everything still in it, including
        // what both filesystems wrote.
        local.DeleteDirectory(temp, true);
    }
}
