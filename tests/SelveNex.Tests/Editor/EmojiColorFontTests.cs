using System.Buffers.Binary;
using System.Text;
using Ixberex.Editor.Rendering;

namespace SelveNex.Tests.Editor;

public sealed class EmojiColorFontTests
{
    /// <summary>An OpenType file: the table directory, then each table's bytes in order.</summary>
    private static byte[] BuildFont(params (string Tag, byte[] Data)[] tables)
    {
        var offset = 12 + 16 * tables.Length;
        var font = new byte[offset + tables.Sum(table => table.Data.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(font, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(font.AsSpan(4), (ushort)tables.Length);
        for (var index = 0; index < tables.Length; index++)
        {
            var record = font.AsSpan(12 + 16 * index, 16);
            Encoding.ASCII.GetBytes(tables[index].Tag, record);
            BinaryPrimitives.WriteUInt32BigEndian(record[8..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(record[12..], (uint)tables[index].Data.Length);
            tables[index].Data.CopyTo(font, offset);
            offset += tables[index].Data.Length;
        }
        return font;
    }

    [Fact]
    public void Colour_tables_are_found_in_a_font_stream_and_absent_from_a_plain_font()
    {
        var head = new byte[54];
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(18), 2048);
        var colr = new byte[34];
        colr[1] = 1;
        // CPAL v0: one palette of one colour, the records at offset 14 (blue, green, red, alpha).
        byte[] cpal = [0, 0, 0, 1, 0, 1, 0, 1, 0, 0, 0, 14, 0, 0, 0x20, 0x40, 0x80, 0xFF];
        using var font = new MemoryStream(BuildFont(("head", head), ("glyf", new byte[8]), ("CPAL", cpal), ("COLR", colr)));

        Assert.True(EmojiColorFont.TryFindTables(font, out var foundColr, out var foundCpal, out var foundHead));
        Assert.Equal(new EmojiColorFont.Table(12 + 64, 54), foundHead);
        Assert.Equal(new EmojiColorFont.Table(12 + 64 + 54 + 8, 18), foundCpal);
        Assert.Equal(new EmojiColorFont.Table(12 + 64 + 54 + 8 + 18, 34), foundColr);
        var units = new byte[2];
        Assert.True(EmojiColorFont.TryReadTablePart(font, foundHead, 18, units));
        Assert.Equal(2048, BinaryPrimitives.ReadUInt16BigEndian(units));
        var version = new byte[2];
        Assert.True(EmojiColorFont.TryReadTablePart(font, foundColr, 0, version));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(version));
        // A read past the table's end is refused rather than taken from the next table.
        Assert.False(EmojiColorFont.TryReadTablePart(font, foundCpal, 16, new byte[4]));

        using var plain = new MemoryStream(BuildFont(("head", head), ("glyf", new byte[8])));
        Assert.False(EmojiColorFont.TryFindTables(plain, out _, out _, out var plainHead));
        Assert.Equal(54, plainHead.Length);

        // A directory that points past the end of a cut-off file finds no colour table.
        using var truncated = new MemoryStream(BuildFont(("CPAL", cpal), ("COLR", colr))[..^10]);
        Assert.False(EmojiColorFont.TryFindTables(truncated, out _, out _, out _));
    }
}
