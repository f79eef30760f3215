namespace Seltezo.VirtualFilesystem
{
    /// <summary>
    /// A handle to one path on one filesystem. Creating a handle does not touch the filesystem;
    /// only the member calls do.
    /// </summary>
    public abstract class EntryPointer
    {
        protected IVirtualFilesystem _fs;

        /// <summary>
        /// This is a mutable reference. The Name setters of the subclasses rewrite its last part in
        /// place, so any UnixPath shared with this handle changes too.
        /// </summary>
        public UnixPath Path { get; set; } = "/";

        public abstract string Name { get; set; }

        internal EntryPointer(IVirtualFilesystem fs)
        {
            _fs = fs;
        }
        internal EntryPointer(IVirtualFilesystem fs, UnixPath path) : this(fs)
        {
            Path = path;
        }
        public IVirtualFilesystem Filesystem { get { return _fs; } }
        /// <summary>
        /// The indexer resolves relative to this handle. For example, handle "/a" with indexer
        /// "b/c" opens "/a/b/c" through the filesystem's OpenEntry.
        /// </summary>
        public EntryPointer this[UnixPath path] { get => _fs.OpenEntry(Path / path); }
        /// <summary>
        /// Prepends the path to path of the given file/directory location.
        /// </summary>
        /// <param name="path">The path to prepend to the current path</param>
        public UnixPath WithPath(UnixPath path)
        {
            return Path / path;
        }
        /// <summary>
        /// Gets a directory pointer to the directory above this file/directory point.
        /// </summary>
        public DirectoryPointer Up()
        {
            // The parent path comes from the filesystem's UpPath, not from UnixPath.Parent, so
            // each filesystem decides what "up" means.
            return new DirectoryPointer(_fs, _fs.UpPath(Path));
        }
        /// <summary>
        /// The As* conversions only rewrap the same path. They do not check what kind of entry
        /// exists there.
        /// </summary>
        public DirectoryPointer AsDirectoryPointer() { return new DirectoryPointer(_fs, Path); }
        public FilePointer AsFilePointer() { return new FilePointer(_fs, Path); }
        public SymlinkPointer AsSymlinkPointer() { return new SymlinkPointer(_fs, Path); }
        public abstract void Delete();
        public virtual bool IsNonExistantPointer => false;
        public virtual bool IsFilePointer => false;
        public virtual bool IsDirectoryPointer => false;
        public virtual bool IsSymlinkPointer => false;
        public abstract bool Exists { get; }
    }
}
