/*
 * Placeholder pointer for a path with no entry: it always reports that it does not exist, ignores
 * renames and treats deletion as a no-op.
 */
namespace Seltezo.VirtualFilesystem
{
    public sealed class NonExistantPointer : EntryPointer
    {
		public override bool IsNonExistantPointer => true;
		public NonExistantPointer(IVirtualFilesystem fs, UnixPath path) : base(fs, path)
        { }
        public override bool Exists => false;

        public override string Name { get => Path.Name; set {  } }

        public override void Delete()
        {
            //no deleting to do since it doesnt exist
        }
    }
}
