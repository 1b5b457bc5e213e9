// Stand-in of the jump-list reading library (namespace JumpList.Automatic), with only what the custom
// title part calls: the entries of an automatic-destinations jump list (a compound file whose DestList
// stream lists the recently used files), read with OpenMcdf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public string Path { get; init; }
        public DateTime LastUsed { get; init; }
    }

    public class AutomaticDestination
    {
        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        /// <summary>Reads a .automaticDestinations-ms file.</summary>
        public AutomaticDestination(string fileName)
        {
            using var root = RootStorage.OpenRead(fileName);
            using var stream = root.OpenStream("DestList");
            var reader = new BinaryReader(stream, Encoding.Unicode);

            // Header (32 bytes): format version, entry count, pinned count, a float, last entry number,
            // add/delete count.
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);

            // Entry: a hash, volume and object ids, host name (88 bytes), entry number at 88, 4 empty bytes, a
            // float at 96, last use (FILETIME, UTC) at 100, pin status at 108, then the path length in characters
            // and the UTF-16 path: at 112/114 in version 1; in version 2 and later 16 more bytes come first
            // (length and path at 128/130) and 4 more bytes end the entry.
            var entries = new List<DestListEntry>();
            for (var i = 0; i < count; i++)
            {
                reader.ReadBytes(100);
                var lastUsed = DateTime.FromFileTimeUtc(reader.ReadInt64());
                reader.ReadBytes(version >= 2 ? 20 : 4);
                var path = new string(reader.ReadChars(reader.ReadUInt16()));
                if (version >= 2)
                    reader.ReadInt32();
                entries.Add(new DestListEntry { Path = path, LastUsed = lastUsed });
            }
            DestListEntries = entries;
        }
    }
}
