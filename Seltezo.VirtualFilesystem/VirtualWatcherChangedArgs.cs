/*
 * Event data for a watched change, holding the filesystem, the kind of change and the affected
 * path. Name is copied from the path at construction, so a later in-place rename of that UnixPath
 * leaves it unchanged.
 */
using System.IO;
namespace Seltezo.VirtualFilesystem
{
    public class VirtualWatcherChangedArgs : System.EventArgs
    {
        public IVirtualFilesystem Filesystem { get; }
        public VirtualWatcherChangedArgs(IVirtualFilesystem fs, WatcherChangeTypes changeTypes, UnixPath path)
        {
            FullPath = path;
            Name = path.Name;
            Filesystem = fs;
            ChangeType = changeTypes;
        }
        public WatcherChangeTypes ChangeType { get; }
        public UnixPath FullPath { get; }

        public string Name { get; }
    }
}
