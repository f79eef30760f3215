/*
 * Pairs a directory path with the IVirtualFilesystem it lives on and turns each directory
 * operation into a call on that filesystem, so the pointer holds only the filesystem and a
 * UnixPath. Listing wraps every path the filesystem enumerates in a pointer of the matching kind.
 * The / operators build child pointers without touching the disk. Renaming edits the path's last
 * part in place and then asks the filesystem to move the directory.
 */
using System.Collections.Generic;
using System.Linq;
namespace Seltezo.VirtualFilesystem
{
    public class DirectoryPointer : EntryPointer, IEnumerable<EntryPointer>
    {
		public override bool IsDirectoryPointer => true;
		public DirectoryPointer(IVirtualFilesystem fs) : base(fs)
        {
        }

        

        public DirectoryPointer(IVirtualFilesystem fs, UnixPath path) : this(fs)
        {
            // The given UnixPath object is stored as is, so a rename through Name also changes it
            // for every other holder of that object.
            Path = path;
        }

        public void Create()
        {
            _fs.CreateDirectory(Path);
        }

        ///<inheritdoc/>
        public override void Delete()
        {
            _fs.DeleteDirectory(Path);
        }
        /// <summary>
        /// Delete without checking if directory is empty or not
        /// </summary>
        public void DeleteRecursive()
        {
            _fs.DeleteDirectory(Path, true);
        }
        public IVirtualFilesystem SubDirectoryFilesystem => _fs.GetSubdirFilesystem(Path);
        public DirectoryPointer[] Directories => EnumerateDirectories().ToArray();
        public FilePointer[] Files => EnumerateFiles().ToArray();
        public SymlinkPointer[] Symlinks => EnumerateSymlinks().ToArray();
        public EntryPointer[] Entries => EnumerateEntries().ToArray();
        #region Enumeration
        public IEnumerable<DirectoryPointer> EnumerateDirectories() {
            foreach (var d in _fs.EnumerateDirectories(Path)) yield return new DirectoryPointer(_fs, d);
        }
        public IEnumerable<FilePointer> EnumerateFiles()
        {
            foreach (var d in _fs.EnumerateFiles(Path)) yield return new FilePointer(_fs, d);
        }
        public IEnumerable<SymlinkPointer> EnumerateSymlinks()
        {
            foreach (var d in _fs.EnumerateSymlinks(Path)) yield return new SymlinkPointer(_fs, d);
        }
        public static DirectoryPointer operator /(DirectoryPointer pointer, string path)
        {
            return new DirectoryPointer(pointer._fs, pointer.Path / path);
        }
        public static DirectoryPointer operator /(DirectoryPointer pointer, UnixPath path)
        {
            return new DirectoryPointer(pointer._fs, pointer.Path / path);
        }
        public IEnumerable<EntryPointer> EnumerateEntries()
        {
            // OpenEntry picks the pointer type for each entry, so items can be file, directory or
            // symlink pointers.
            foreach (var d in _fs.EnumerateFileSystemEntries(Path)) yield return _fs.OpenEntry(d);
        }
        #endregion
        #region IEnumerator
        public IEnumerator<EntryPointer> GetEnumerator()
        {
            return EnumerateEntries().GetEnumerator();
        }
        #endregion
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return EnumerateEntries().GetEnumerator();
        }
        public override bool Exists => _fs.DirectoryExists(Path);
        public override string Name { get => Path.Name; set
            {
                // The copy must be taken first, because Path.Name writes into the same parts array
                // that Path holds, and MoveDirectory still needs the old location.
                var oldPath = new UnixPath(Path);
                Path.Name = value;
                _fs.MoveDirectory(oldPath, Path);
            }
        }
    }
}
