using System.IO;
using LiteDB;
using BraleRia;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Filesystems;
using Seltezo.VirtualFilesystem.Wrappers;
using Seltezo.WebServer;

class Program
{
    static void Main(string[] args)
    {
        // Both folders must exist before the filesystem and static server use them;
        // CreateDirectory leaves existing ones untouched.
        Directory.CreateDirectory("data/storage");
        Directory.CreateDirectory("data/wwwroot");
        LocalFileSystem fs = new LocalFileSystem();
        // Unknown web paths redirect to the root page instead of returning not found; the database
        // is passed as a factory, not opened here.
        Dedup dedup = new Dedup(new StaticServer("data/wwwroot"){RedirectToRootInsteadOfNotFound=true},fs.GetSubdirFilesystem(Special.CurDir/"data"/"storage"),()=>new LiteDatabase("data/backups.db"));
        dedup.Server.StartServer(3255);
    }
}
