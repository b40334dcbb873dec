using System.Buffers.Binary;
using System.IO;

namespace Ixberex.Editor.Rendering;

/// <summary>
/// Locates tables in the font's OpenType table directory.
/// </summary>
internal sealed partial class EmojiColorFont
{
    private const int MaximumTableRecords = 1024;

    /// <summary>
    /// Reads the table directory at the start of the stream. Succeeds when COLR and CPAL are both
    /// present and lie inside the stream; head is returned when present and is empty otherwise.
    /// </summary>
    internal static bool TryFindTables(Stream stream, out Table colr, out Table cpal, out Table head)
    {
        colr = cpal = head = default;
        Span<byte> header = stackalloc byte[12];
        stream.Position = 0;
        if (stream.Length < header.Length) return false;
        stream.ReadExactly(header);
        var numTables = BinaryPrimitives.ReadUInt16BigEndian(header[4..]);
        if (numTables > MaximumTableRecords || 12L + 16L * numTables > stream.Length) return false;
        var records = new byte[16 * numTables];
        stream.ReadExactly(records);
        for (var index = 0; index < records.Length; index += 16)
        {
            var record = records.AsSpan(index, 16);
            var tag = BinaryPrimitives.ReadUInt32BigEndian(record);
            var table = new Table(BinaryPrimitives.ReadUInt32BigEndian(record[8..]),
                BinaryPrimitives.ReadUInt32BigEndian(record[12..]));
            // A table that runs past the end of the file is treated as absent.
            if (table.Start + table.Length > stream.Length) continue;
            switch (tag)
            {
                case ColrTag: colr = table; break;
                case CpalTag: cpal = table; break;
                case HeadTag: head = table; break;
            }
        }
        return colr.Length > 0 && cpal.Length > 0;
    }
}
