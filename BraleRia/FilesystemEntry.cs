/*
 * Models a directory tree that is serialized to JSON, with each property mapped to a fixed
 * lower-case key. Directories nest child entries recursively, files carry a length and a hash
 * list, and symlinks carry PointsTo. WithoutHashes walks the tree and returns a copy with the hash
 * lists stripped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BraleRia
{
    public enum FilesystemEntryType
    {
        Dir,
        File,
        Symlink
    }
    public class FilesystemEntry
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// Enum values are written as camel-case strings, so Dir becomes "dir" and Symlink becomes
        /// "symlink".
        /// </summary>
        [JsonProperty("type"), JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public FilesystemEntryType Type { get; set; }
        [JsonProperty("length")]
        public long Length { get; set; }
        [JsonProperty("entries")]
        public List<FilesystemEntry> Entries { get; set; } = new List<FilesystemEntry>();
        [JsonProperty("hashes")]
        public List<string> Hashes { get; set; } = new List<string>();
        [JsonProperty("points_to")]
        public string PointsTo { get; set; } = null;

        /// <summary>
        /// Directories are rebuilt recursively, dropping their Length. Files become new objects
        /// that keep only name, type and length.
        /// </summary>
        public FilesystemEntry WithoutHashes()
        {
            switch (Type)
            {
                case FilesystemEntryType.Dir:
                    var e = new FilesystemEntry();
                    e.Name = Name;
                    e.Type = FilesystemEntryType.Dir;
                    foreach (var i in Entries)
                    {
                        e.Entries.Add(i.WithoutHashes());
                    }
                    return e;
                case FilesystemEntryType.File:
                    return new FilesystemEntry()
                    {
                        Length = Length,
                        Name = Name,
                        Type = FilesystemEntryType.File
                    };
                // A symlink is returned as this same instance rather than a copy, so its hashes
                // and PointsTo stay shared with the source tree.
                default:
                    return this;
            }
        }
    }
}
