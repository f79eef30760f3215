// Stand-in for the maker's Seltezo.WebServer library (see Server.cs).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Seltezo.WebServer
{
    /// <summary>
    /// Serves the files under a folder, index.html for a folder.
    /// </summary>
    public class StaticServer : Server
    {
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "text/javascript" },
            { ".json", "application/json" }, { ".txt", "text/plain" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" },
            { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
        };

        readonly string _folder;

        /// <summary>
        /// A path that is not found gets the root page instead.
        /// </summary>
        public bool RedirectToRootInsteadOfNotFound { get; set; }

        public StaticServer(string folder)
        {
            _folder = Path.GetFullPath(folder);
        }

        string FindFile(string path)
        {
            var local = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
            if (local != _folder && !local.StartsWith(_folder + Path.DirectorySeparatorChar)) return null;
            if (Directory.Exists(local)) local = Path.Combine(local, "index.html");
            return File.Exists(local) ? local : null;
        }

        public override async Task<bool> HandleAsync(ServerContext ctx)
        {
            var file = FindFile(ctx.Path) ?? (RedirectToRootInsteadOfNotFound ? FindFile("/") : null);
            if (file == null) return false;
            var type = ContentTypes.GetValueOrDefault(Path.GetExtension(file).ToLowerInvariant(), "application/octet-stream");
            await ctx.SendBytesAsync(await File.ReadAllBytesAsync(file), type);
            return true;
        }
    }
}
