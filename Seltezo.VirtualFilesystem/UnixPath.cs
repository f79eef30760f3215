/*
 * Represents a path as an array of parts without separators, parsed by splitting on '/' and
 * dropping empty pieces. As a result "/a//b/" and "a/b" have the same parts, and Path always
 * prints them with one leading slash. The / operators append parts, while + glues the last part of
 * one path to the first part of the other. FromLocal and ToLocal map Windows drive paths to and
 * from a /mnt/<drive> layout and leave paths unchanged on other platforms. Parts exposes the
 * internal array and Name writes into it, so a rename is visible to every holder of the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Seltezo.VirtualFilesystem
{
    public class UnixPath
    {
        internal string[] _parts;
        public string ToLocal()
        {
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                //convert from virtual too local path
                // start with /mnt/{driveletter in lowercase}/ -- for Windows style local path
                if (Parts.Length == 0 || Parts[0] != "mnt")
                {
                    return "";
                }
                var fileParts = new List<string>();
                for (int partnum = 1; partnum < Parts.Length; partnum++)
                {
                    // Example: parts mnt, c, Users give "C:" then "Users", joined to "C:\Users".
                    fileParts.Add(partnum == 1 ? Parts[partnum].ToUpper() + ":" : Parts[partnum]);
                }
                // The drive alone gets its root, "C:\", as "C:" names the drive's current folder.
                return string.Join("\\", fileParts) + (Parts.Length == 2 ? "\\" : "");
            }
            // On any platform but Win32NT, the virtual path is used unchanged as the local path.
            return Path;
        }
        public static UnixPath FromSpecialDirectory(Environment.SpecialFolder specialFolder)
        {
			return FromLocal(Environment.GetFolderPath(specialFolder));
        }
        public static UnixPath FromLocal(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                //convert to linux path for platforms
                // it will use lower case drive letters and linux paths for mount
                var driveAndPath = path.Split(new[] { ':' }, 2);
                // A path with no drive, such as the empty one of a missing special folder, keeps
                // its parts without a mount, as ToLocal gives "" for the root.
                if (driveAndPath.Length == 1)
                {
                    return new UnixPath(path.Split('\\'));
                }
                var fileParts = new List<string>();
                fileParts.Add("mnt");
                fileParts.Add(driveAndPath[0].ToLower());
                // Example: "C:\Users\x" splits into "C" and "\Users\x". The leading backslash
                // yields an empty piece that the per-part parsing drops, so the result is
                // /mnt/c/Users/x.
                foreach (var part in driveAndPath[1].Split('\\'))
                {
                    fileParts.Add(part);
                }
                return new UnixPath(fileParts);
            }
            // The string converts implicitly, splitting on '/'.
            return path;
        }
        public UnixPath()
        {
            _parts = new string[0];
        }
        public UnixPath(IEnumerable<string> pathParts)
        {
            UnixPath unixPathBuffer = new UnixPath();
            foreach (var d in pathParts)
            {
                // Each element is parsed as a path of its own, so "a/b" adds two parts and an
                // empty element adds none.
                unixPathBuffer /= new UnixPath(d);
            }
            _parts = unixPathBuffer._parts;
        }
        public UnixPath(UnixPath path1, UnixPath path2)
        {
            var unixParts = new List<string>();
            unixParts.AddRange(path1.Parts);
            unixParts.AddRange(path2.Parts);
            // Parts of path2 are appended even if it started with '/', so "/a" / "/b" gives "/a/b"
            // rather than restarting at the root.
            _parts = unixParts.ToArray();
        }
        public UnixPath(UnixPath path1)
        {
            _parts = path1._parts.ToArray();
        }
        public UnixPath(params string[] pathParts) : this(pathParts.AsEnumerable())
        { }
        public UnixPath(UnixPath path, params string[] pathParts) : this(path, new UnixPath(pathParts))
        { }
        public UnixPath(string path)
        {
            _parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        
        
        //Operator overloads for "path" <op> path , string <op> path 
        public static DirectoryPointer operator /(IVirtualFilesystem fs, UnixPath path)
        {
            // Wraps a path on a filesystem as a DirectoryPointer without checking that a directory
            // is there.
            return new DirectoryPointer(fs, path);
        }
        public static UnixPath operator /(UnixPath path, string path2)
        {
            return new UnixPath(path, path2);
        }
        /// <summary>
        /// Combines 2 unix paths together eg: '/' / '/path' == '/path'
        /// </summary>
        public static UnixPath operator /(UnixPath path1, UnixPath path2)
        {
            return new UnixPath(path1, path2);
        }
        /// <summary>
        /// Combines 2 unix paths together eg: '/path' + 'two/three' == '/pathtwo/three'
        /// </summary>
        public static UnixPath operator +(UnixPath path1, string path2)
        {
            return path1 + new UnixPath(path2);
        }
        /// <summary>
        /// Combines 2 unix paths together eg: '/path' + 'two/three' == '/pathtwo/three'
        /// </summary>
        public static UnixPath operator +(UnixPath path1, UnixPath path2)
        {
            // Example: for "/path" + "two/three", the loop copies no parts, "path" and "two" join
            // to "pathtwo", then "three" follows, giving /pathtwo/three. If either side is empty,
            // the other side is returned part for part, and two empty sides give the root.
            var parts = new List<string>();
            var p1 = path1._parts;
            var p2 = path2._parts;
            StringBuilder joined = new StringBuilder();
            for(int i = 0; i < path1._parts.Length-1; i++)
            {
                parts.Add(p1[i]);
            }
            if(path1._parts.Length-1 >= 0)
            {
                joined.Append(p1[path1._parts.Length - 1]);
            }
            if(p2.Length > 0)
            {
                joined.Append(p2[0]);
            }
            if(joined.Length > 0)
            {
                parts.Add(joined.ToString());
            }
            for(int i = 1; i < path2._parts.Length; i++)
            {
                parts.Add(p2[i]);
            }
            return new UnixPath(parts.ToArray());
        }
        public static implicit operator UnixPath(string path)
        {
            return new UnixPath(path);
        }
        public static implicit operator UnixPath(string[] path)
        {
            return new UnixPath(path);
        }
        public bool MyPathEquals(UnixPath path)
        {
            // Parts are compared in order with ordinal, case-sensitive string equality, so "/A"
            // and "/a" differ.
            if (path.Parts.Length != Parts.Length) return false;
            for (int i = 0; i < Parts.Length; i++)
            {
                if (Parts[i] != path.Parts[i]) return false;
            }
            return true;
        }
        public string Path
        {
            get
            {
                return "/" + string.Join("/", _parts);
            }
        }
        public String Name
        {
            get
            {
                if (_parts.Length == 0) return "";
                return _parts[_parts.Length - 1];
            }
            set
            {
                // The root has no last part, so setting a name on it is silently ignored.
                if(_parts.Length != 0)
                    _parts[_parts.Length - 1] = value;
            }
        }
        public bool IsRoot { get => _parts.Length == 0; }
        public bool ParentIsRoot { get => _parts.Length <= 1; }
        public UnixPath Parent
        {
            get
            {
                var ret = new UnixPath();
                // A path of zero or one parts has the root as its parent, so "/a" gives "/" and
                // "/a/b" gives "/a".
                if (!ParentIsRoot)
                {
                    ret._parts = _parts.Take(_parts.Length - 1).ToArray();
                }
                return ret;
            }
        }
        public string[] Parts
        {
            get
            {
                return _parts;
            }
        }


		public virtual string AsText => ToString();
        public override string ToString()
        {
            return Path;
        }
    }
}
