using System;
using System.IO;

namespace Seltezo.VirtualFilesystem
{
    /// <summary>
    /// A watcher over a virtual directory, modelled on the members of FileSystemWatcher. Event
    /// arguments carry virtual paths and the filesystem the change came from. Dispose it to stop
    /// watching.
    /// </summary>
    public interface IVirtualWatcher : IDisposable
    {
		/// <summary>
		/// Occurs when a Changed event is raised
		/// </summary>
		event EventHandler<VirtualWatcherChangedArgs> Changed;
		/// <summary>
		/// Occurs when a Created event is raised
		/// </summary>
		event EventHandler<VirtualWatcherChangedArgs> Created;
		/// <summary>
		/// Occurs when a Deleted event is raised
		/// </summary>
		event EventHandler<VirtualWatcherChangedArgs> Deleted;
		/// <summary>
		/// Occurs when a Renamed event is raised
		/// </summary>
		event EventHandler<VirtualWatcherRenamedEventArgs> Renamed;
		/// <summary>
		/// Occurs when an error event is raised
		/// </summary>
		event EventHandler<ErrorEventArgs> Error;
		/// <summary>
		/// Gets or sets the InternalBufferSize
		/// </summary>
		int InternalBufferSize { get; set; }
		/// <summary>
		/// Gets or sets the NotifyFilter
		/// </summary>
		NotifyFilters NotifyFilter { get; set; }
		/// <summary>
		/// Gets or sets if the watcher is enabled
		/// </summary>
		bool EnableRaisingEvents { get; set; }
		/// <summary>
		/// Gets or sets the event filter
		/// </summary>
		string Filter { get; set; }
		/// <summary>
		/// Gets or sets if the watcher includes subdirectories
		/// </summary>
		bool IncludeSubdirectories { get; set; }
	}
}
