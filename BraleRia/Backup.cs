/*
 * Describes one stored backup of an account and resolves Unix paths inside its file tree.
 * GetEntryFromPath walks down from Root by first recursing on a path's parent, then scanning that
 * directory's entries by name. It follows a symlink by rebuilding its target as a new path and
 * starting the lookup over. WithoutRoot and WithoutHashes return new copies with the same metadata
 * but with the tree set to null or replaced by Root.WithoutHashes().
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Seltezo.VirtualFilesystem;

namespace BraleRia;

public class Backup
{
    [JsonProperty("id")]
    public long Id { get; set; }
    [JsonProperty("account_id")]
    public long AccountId { get; set; }
    [JsonProperty("root")]
    public FilesystemEntry Root { get; set; }
    [JsonProperty("creation_date")]
    public DateTime CreationDate { get; set; }
    [JsonProperty("device_name")]
    public string DeviceName { get; set; } = "";
    [JsonProperty("tag")]
    public string Tag { get; set; } = "";
    /// <summary>
    /// The copy keeps every field except Root, so no file tree is carried with it.
    /// </summary>
    public Backup WithoutRoot()
    {
        return new Backup
        {
            AccountId = AccountId,
            Id = Id,
            CreationDate = CreationDate,
            DeviceName = DeviceName,
            Tag = Tag,

            Root = null,
        };
    }
    /// <summary>
    /// Root must not be null here, since WithoutHashes is called on it.
    /// </summary>
    public Backup WithoutHashes()
    {
        return new Backup
        {
            AccountId = AccountId,
            Id = Id,
            CreationDate = CreationDate,
            DeviceName = DeviceName,
            Tag = Tag,

            Root = Root.WithoutHashes(),
        };
    }
    /// <summary>
    /// Follows links, at most 40 of them as the system does, so links in a loop end in an
    /// IOException instead of endless recursion.
    /// </summary>
    public FilesystemEntry GetEntryFromPath(UnixPath path, int linksFollowed = 0)
    {
        // This ends the recursion. Any other path resolves its parent first, so "/a/b" is looked
        // up as "/", then "/a", then "/a/b".
        if (path.Path == "/")
        {
            return Root;
        }
        var folder = GetEntryFromPath(path.Parent, linksFollowed);
        // A parent that was a symlink has already been replaced by its target in the recursive
        // call, so only real files fail here.
        if (folder.Type != FilesystemEntryType.Dir)
        {
            throw new DirectoryNotFoundException(path.Parent.Path);
        }
        // The first entry with a matching name and a listed type decides the result. An entry of
        // any other type is passed over.
        foreach (var ent in folder.Entries)
        {
            if (ent.Name == path.Name)
            {
                switch (ent.Type)
                {
                    case FilesystemEntryType.File:
                    case FilesystemEntryType.Dir:
                        {
                            return ent;
                        }
                    case FilesystemEntryType.Symlink:
                        {
                            // The count is raised before resolving, so the 41st link in one chain
                            // throws.
                            if (++linksFollowed > 40)
                            {
                                throw new IOException("Too many levels of symbolic links: " + path.Path);
                            }
                            if (!ent.PointsTo.StartsWith("/"))
                            {
                                // A relative target resolves from the link's own directory. For
                                // example, "/a/link" pointing to "../x/y" goes "/a", then "/",
                                // then "/x", then "/x/y".
                                var relative = path.Parent;
                                foreach (var segment in ent.PointsTo.Split('/'))
                                {
                                    if (segment == "..")
                                    {
                                        relative = relative.Parent;
                                    }
                                    else if (segment != ".")
                                    {
                                        // "." segments are skipped, and every other segment is
                                        // appended as a child.
                                        relative /= segment;
                                    }
                                }
                                return GetEntryFromPath(relative, linksFollowed);
                            }
                            else
                            {
                                // An absolute target is rebuilt from Special.Root by the same
                                // segment rules, ignoring the link's location.
                                var absolute = Special.Root;
                                foreach (var segment in ent.PointsTo.Split('/'))
                                {
                                    if (segment == "..")
                                    {
                                        absolute = absolute.Parent;
                                    }
                                    else if (segment != ".")
                                    {
                                        absolute /= segment;
                                    }
                                }
                                return GetEntryFromPath(absolute, linksFollowed);
                            }
                        }
                }
            }
        }
        // Reached only when no entry in the directory has the name.
        throw new FileNotFoundException(path.Path);
    }
}
