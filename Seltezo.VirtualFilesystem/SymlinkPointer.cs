/*
 * Points at a symbolic link whose target is read with ReadLink and changed by deleting the link
 * and creating it again. Renaming therefore re-creates the link under the new name.
 */
using System.IO;
namespace Seltezo.VirtualFilesystem
{
    public sealed class SymlinkPointer : EntryPointer
    {
        public override bool IsSymlinkPointer => true;

        public SymlinkPointer(IVirtualFilesystem fs, UnixPath path) : base(fs, path)
        {
        }

        private void _setName(string name)
        {
            // The target is read before Delete, as ReadLink needs the link to still exist.
            var trg = Target;
            Delete();
            Path.Name = name;
            Target = trg;
        }
        public override string Name { get => Path.Name; set
            {
                _setName(value);
            }
        }

        public override bool Exists => _fs.SymlinkExists(Path);

        public override void Delete()
        {
            if (Exists)
            {
                _fs.DeleteFile(Path);
            }
        }

        public UnixPath Target { get => _fs.ReadLink(Path); set
            {
                Delete();
                _fs.CreateSymlink(value, Path);
            }
        }
        public EntryPointer TargetPointer => _fs.OpenEntry(Target);
    }
}
