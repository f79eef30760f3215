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
    public FilesystemEntry GetEntryFromPath(UnixPath path)
    {
        if (path.Path == "/")
        {
            return Root;
        }
        var folder = GetEntryFromPath(path.Parent);
        if (folder.Type != FilesystemEntryType.Dir)
        {
            throw new DirectoryNotFoundException(path.Parent.Path);
        }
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
                            if (!ent.PointsTo.StartsWith("/"))
                            {
                                var relative = path.Parent;
                                foreach (var segment in ent.PointsTo.Split('/'))
                                {
                                    if (segment == "..")
                                    {
                                        relative = relative.Parent;
                                    }
                                    else if (segment != ".")
                                    {
                                        relative /= segment;
                                    }
                                }
                                return GetEntryFromPath(relative);
                            }
                            else
                            {
                                var relative = Special.Root;
                                foreach (var segment in ent.PointsTo.Split('/'))
                                {
                                    if (segment == "..")
                                    {
                                        relative = relative.Parent;
                                    }
                                    else if (segment != ".")
                                    {
                                        relative /= segment;
                                    }
                                }
                                return GetEntryFromPath(relative);
                            }
                        }
                }
            }
        }
        throw new FileNotFoundException(path.Path);
    }
}
