/*
 * Rename event data: the base FullPath and Name describe the new location, and the old path and
 * its last part are kept alongside.
 */
using System.IO;
namespace Seltezo.VirtualFilesystem
{
    public class VirtualWatcherRenamedEventArgs : VirtualWatcherChangedArgs
	{
		public VirtualWatcherRenamedEventArgs(IVirtualFilesystem fs, WatcherChangeTypes changeTypes, UnixPath newPath, UnixPath oldPath) : base(fs, changeTypes, newPath)
		{
			OldFullPath = oldPath;
			OldName = oldPath.Name;
		}
		public UnixPath OldFullPath { get; }
		public string OldName { get; }
	}
}
