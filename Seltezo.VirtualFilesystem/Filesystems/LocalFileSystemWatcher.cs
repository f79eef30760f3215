/*
 * Adapts the framework's FileSystemWatcher to IVirtualWatcher. The constructor subscribes once to
 * each watcher event and re-raises it on the matching event here, after converting the paths, so
 * subscribers never see local paths. Nothing is raised until EnableRaisingEvents is set true,
 * because that setting goes straight to the watcher, where it starts off. Disposing stops the
 * watcher along with all its events.
 */
using System;
using System.IO;

namespace Seltezo.VirtualFilesystem.Filesystems
{
    /// <summary>
    /// Watches one folder of this machine's disk through a FileSystemWatcher, which every member
    /// passes to. Events carry the LocalFileSystem and virtual paths (UnixPath.FromLocal).
    /// </summary>
    public class LocalFileSystemWatcher : IVirtualWatcher
    {
        private readonly LocalFileSystem _fs;
        private readonly FileSystemWatcher _watcher;

        public LocalFileSystemWatcher(LocalFileSystem fs, string path)
        {
            _fs = fs;
            _watcher = new FileSystemWatcher(path);
            // Handlers are attached at construction, so subscribers added later still get events:
            // each lambda reads the event when it fires and does nothing while it is null.
            _watcher.Changed += (s, e) => Changed?.Invoke(this, Args(e));
            _watcher.Created += (s, e) => Created?.Invoke(this, Args(e));
            _watcher.Deleted += (s, e) => Deleted?.Invoke(this, Args(e));
            // Renamed passes the new full path before the old one.
            _watcher.Renamed += (s, e) => Renamed?.Invoke(this, new VirtualWatcherRenamedEventArgs(_fs, e.ChangeType, UnixPath.FromLocal(e.FullPath), UnixPath.FromLocal(e.OldFullPath)));
            // The error arguments are passed on unchanged, having no path to convert.
            _watcher.Error += (s, e) => Error?.Invoke(this, e);
        }

        private VirtualWatcherChangedArgs Args(FileSystemEventArgs e) => new VirtualWatcherChangedArgs(_fs, e.ChangeType, UnixPath.FromLocal(e.FullPath));

        public event EventHandler<VirtualWatcherChangedArgs> Changed;
        public event EventHandler<VirtualWatcherChangedArgs> Created;
        public event EventHandler<VirtualWatcherChangedArgs> Deleted;
        public event EventHandler<VirtualWatcherRenamedEventArgs> Renamed;
        public event EventHandler<ErrorEventArgs> Error;

        public int InternalBufferSize { get => _watcher.InternalBufferSize; set => _watcher.InternalBufferSize = value; }
        public NotifyFilters NotifyFilter { get => _watcher.NotifyFilter; set => _watcher.NotifyFilter = value; }
        public bool EnableRaisingEvents { get => _watcher.EnableRaisingEvents; set => _watcher.EnableRaisingEvents = value; }
        public string Filter { get => _watcher.Filter; set => _watcher.Filter = value; }
        public bool IncludeSubdirectories { get => _watcher.IncludeSubdirectories; set => _watcher.IncludeSubdirectories = value; }

        public void Dispose() => _watcher.Dispose();
    }
}
