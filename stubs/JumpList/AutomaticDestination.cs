// Stand-in for the JumpList package, which is not served: reads a Windows automatic-destinations
// file (an OLE compound file) into its entries. Only what the plug-ins call.
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        /// <summary>Reads the entries of the file's DestList stream.</summary>
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, System.Text.Encoding.Unicode);
            return new AutomaticDestination(path, DestList.Read(reader));
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        /// <summary>The id part of the file name, such as 5f7b5f1e01b83767.</summary>
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = new(Path.GetFileName(sourceFile).Split('.')[0]);
        public IReadOnlyList<DestListEntry> DestListEntries { get; } = destListEntries;
    }

    /// <summary>
    /// The DestList stream: a 32-byte header (format version, entry count, …), then the entries.
    /// Each entry has fixed fields, among them the last-modified FILETIME at offset 100, then the
    /// path's length in characters and the UTF-16 path. From version 2 on the fixed part is 130
    /// bytes and 4 bytes follow the path; version 1 (the first format) has a 114-byte fixed part.
    /// </summary>
    internal static class DestList
    {
        public static List<DestListEntry> Read(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);
            var fixedSize = version >= 2 ? 130 : 114;
            var entries = new List<DestListEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var fixedPart = reader.ReadBytes(fixedSize);
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(fixedPart, 100));
                var pathLength = BitConverter.ToUInt16(fixedPart, fixedSize - 2);
                var path = new string(reader.ReadChars(pathLength));
                if (version >= 2)
                    reader.ReadBytes(4);
                entries.Add(new DestListEntry(path, lastModified));
            }
            return entries;
        }
    }
}
