/*
 * Unit tests for SourceReader over an in-memory byte source: strings, numbers, characters, byte
 * arrays and 7-bit encoded integers. Number tests place little-endian bytes at scrambled positions
 * through Shuffled, so each expected value fixes the byte order the reader must use for that type.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class SourceReaderTests
{
    static SourceReader Over(params byte[] data)
    {
        return new SourceReader(new MemorySource(data));
    }

    /// <summary>
    /// Places the little-endian bytes le where the file keeps them: byte i at map[i].
    /// </summary>
    static SourceReader Shuffled(byte[] le, params int[] map)
    {
        // For example, le bytes {a, b} with map 1, 0 give a file {b, a}.
        var file = new byte[le.Length];
        for (int i = 0; i < le.Length; i++)
        {
            file[map[i]] = le[i];
        }
        return Over(file);
    }

    [Theory]
    [InlineData(5)]
    [InlineData(150)]
    public void ReadString_ReadsLengthPrefixedUtf8(int count)
    {
        var text = new string('\u00e4', count) + "end";
        var stream = new MemoryStream();
        // BinaryWriter writes a 7-bit length prefix and then UTF-8; 150 'ä' of two bytes each plus
        // "end" is 303 bytes and needs a two-byte prefix, while 5 gives 13 bytes and a one-byte
        // prefix.
        new BinaryWriter(stream).Write(text);
        var reader = Over(stream.ToArray());
        Assert.Equal(text, reader.ReadString());
        // -1 after the string means the reader consumed exactly its bytes.
        Assert.Equal(-1, reader.PeekChar());
    }

    [Fact]
    public void Numbers_ReadInTheFileByteOrders()
    {
        Assert.Equal(-123456789, Over(BitConverter.GetBytes(-123456789)).ReadInt32());
        // File bytes 1, 2, 3, 4 must give 0x03020401, so UInt32 is not read in plain little-endian
        // order, unlike Int32 just above.
        Assert.Equal(0x03020401u, Over(1, 2, 3, 4).ReadUInt32());
        Assert.Equal(-5L, Shuffled(BitConverter.GetBytes(-5L), 3, 5, 4, 0, 2, 7, 1, 6).ReadInt64());
        Assert.Equal(0x0102030405060708UL, Shuffled(BitConverter.GetBytes(0x0102030405060708UL), 2, 6, 0, 3, 7, 4, 5, 1).ReadUInt64());
        // The same two bytes give 0x0201 as Int16 but 0x0102 as UInt16, so the two types use
        // opposite orders.
        Assert.Equal((short)0x0201, Over(1, 2).ReadInt16());
        Assert.Equal((ushort)0x0102, Over(1, 2).ReadUInt16());
        Assert.Equal(-1.25f, Shuffled(BitConverter.GetBytes(-1.25f), 2, 1, 0, 3).ReadFloat());
        Assert.Equal(Math.PI, Shuffled(BitConverter.GetBytes(Math.PI), 1, 6, 3, 0, 7, 5, 4, 2).ReadDoubleValue());
        var stream = new MemoryStream();
        new BinaryWriter(stream).Write(-1234.5678m);
        Assert.Equal(-1234.5678m, Shuffled(stream.ToArray(), 6, 1, 9, 4, 12, 0, 10, 2, 11, 15, 3, 7, 14, 8, 13, 5).ReadDecimal());
        // Three bytes are too few for an Int32.
        Assert.Throws<EndOfStreamException>(() => Over(1, 2, 3).ReadInt32());
    }

    [Fact]
    public void PeekChar_LeavesPositionAndReadCharAdvances()
    {
        // 'é' takes two bytes in UTF-8, so PeekChar must decode a multi-byte character without
        // moving the position.
        var reader = Over(Encoding.UTF8.GetBytes("a\u00e9"));
        Assert.Equal('a', reader.PeekChar());
        Assert.Equal('a', reader.ReadChar());
        Assert.Equal('\u00e9', reader.PeekChar());
        Assert.Equal('\u00e9', reader.ReadChar());
        Assert.Equal(-1, reader.PeekChar());
        Assert.ThrowsAny<Exception>(() => reader.ReadChar());
    }

    [Fact]
    public void ReadByteArray_StopsAtEndOfData()
    {
        var reader = Over(1, 2, 3);
        Assert.Equal(new byte[] { 1, 2 }, reader.ReadByteArray(2));
        // Asking for 5 with one byte left returns that one byte, and then an empty array; only a
        // negative count throws.
        Assert.Equal(new byte[] { 3 }, reader.ReadByteArray(5));
        Assert.Empty(reader.ReadByteArray(5));
        Assert.Throws<ArgumentOutOfRangeException>(() => reader.ReadByteArray(-1));
    }

    [Fact]
    public void Read7BitEncodedInt_MoreThanFiveBytesIsFormatError()
    {
        // 0xAC carries 0x2C (44) with its high bit set, and 0x02 adds 2 × 128, so 44 + 256 = 300.
        Assert.Equal(300, Over(0xAC, 0x02).Read7BitEncodedInt());
        // Five bytes with the high bit set followed by a sixth exceed what an Int32 can take, so
        // the reader must throw FormatException.
        Assert.Throws<FormatException>(() => Over(0x80, 0x80, 0x80, 0x80, 0x80, 0x01).Read7BitEncodedInt());
    }
}
