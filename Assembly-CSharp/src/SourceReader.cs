/*
 * Reads primitives, chars and strings from a ByteStreamBase, decoding text with UTF-8. Fixed-size
 * values are first gathered into a shared buffer by FillBuffer, then assembled in fixed byte
 * orders. Floats and doubles are reordered into scratch bytes and read back through a reused
 * MemoryStream and BinaryReader. Decimals are reordered and rebuilt from four ints. Strings carry
 * a 7-bit-encoded byte-length prefix. Every char and string read shares one stateful decoder. Most
 * public reads check EnsureOpen, and closing disposes the source and nulls the state, after which
 * those reads throw.
 */
using System;
using System.IO;
using System.Text;

internal sealed class SourceReader :
    IDisposable
{
    /// <summary>
    /// Set to null on dispose; EnsureOpen treats null as closed.
    /// </summary>
    private ByteStreamBase stream;
    /// <summary>
    /// Holds at least 16 bytes (see the constructor), enough for ReadDecimal's 16-byte FillBuffer.
    /// </summary>
    private byte[] buffer;
    /// <summary>
    /// Decoder.GetChars here does not flush, so a UTF-8 sequence split across two reads still
    /// decodes once its last byte arrives.
    /// </summary>
    private Decoder decoder;
    /// <summary>
    /// 128-byte staging area, allocated on the first char or string read.
    /// </summary>
    private byte[] charBytes;
    private char[] singleChar;
    private char[] charBuffer;
    /// <summary>
    /// Worst-case char count for 128 bytes, so charBuffer can hold one decoded ReadString chunk.
    /// </summary>
    private int maxCharsSize;
    /// <summary>
    /// True only for UnicodeEncoding; char reads then fetch two bytes per char.
    /// </summary>
    private bool twoBytesPerChar;
    /// <summary>
    /// When true, InternalReadChars decodes straight from the MemorySource buffer and ReadInt32
    /// delegates to it.
    /// </summary>
    private bool isMemorySource;
    /// <summary>
    /// Scratch fields for ReadFloat, ReadDoubleValue and ReadDecimal are created lazily and are not
    /// cleared by Dispose.
    /// </summary>
    private byte[] scratchBytes;
    private MemoryStream scratchStream;
    private BinaryReader scratchReader;

    /// <summary>
    /// The only public constructor, so every instance decodes UTF-8 and twoBytesPerChar stays
    /// false.
    /// </summary>
    public SourceReader(ByteStreamBase source) : this(source, new UTF8Encoding())
    {
    }

    private SourceReader(ByteStreamBase source, Encoding encoding)
    {
        if (source == null)
        {
            throw new ArgumentNullException();
        }
        if (encoding == null)
        {
            throw new ArgumentNullException();
        }
        if (!source.CanRead())
        {
            throw new ArgumentException();
        }
        stream = source;
        decoder = encoding.GetDecoder();
        // For UTF-8 this gives 129 (128 bytes plus one), and GetMaxByteCount(1) gives 6, which is
        // raised to 16.
        maxCharsSize = encoding.GetMaxCharCount(128);
        int bufferSize = encoding.GetMaxByteCount(1);
        if (bufferSize < 16)
        {
            bufferSize = 16;
        }
        buffer = new byte[bufferSize];
        charBuffer = null;
        charBytes = null;
        twoBytesPerChar = encoding is UnicodeEncoding;
        isMemorySource = stream is MemorySource;
    }

    public ByteStreamBase GetSource()
    {
        return stream;
    }

    public void Close()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            // stream is nulled before source.Close, so the reader counts as closed even if Close
            // throws.
            ByteStreamBase source = stream;
            stream = null;
            if (source != null)
            {
                source.Close();
            }
        }
        stream = null;
        buffer = null;
        decoder = null;
        charBytes = null;
        singleChar = null;
        charBuffer = null;
    }

    void IDisposable.Dispose()
    {
        Dispose(true);
    }

    public int PeekChar()
    {
        EnsureOpen();
        // Returns -1 without reading when HasData is false; otherwise the char is decoded and the
        // position is restored so the next read sees it again.
        if (!stream.HasData())
        {
            return -1;
        }
        long position = stream.GetPosition();
        int value = ReadCharCode();
        stream.SetPosition(position);
        return value;
    }

    public int ReadCharCode()
    {
        EnsureOpen();
        return InternalReadOneChar();
    }

    public bool ReadBoolean()
    {
        FillBuffer(1);
        return buffer[0] != 0;
    }

    public byte ReadByte()
    {
        EnsureOpen();
        // End of stream throws here, unlike ReadCharCode, which returns -1.
        int value = stream.ReadByte();
        if (value == -1)
        {
            throw new Exception();
        }
        return (byte)value;
    }

    public sbyte ReadSByte()
    {
        FillBuffer(1);
        return (sbyte)buffer[0];
    }

    public char ReadChar()
    {
        int value = ReadCharCode();
        // -1 is ReadCharCode's end-of-stream signal.
        if (value == -1)
        {
            throw new Exception();
        }
        return (char)value;
    }

    private static decimal DecimalFromParts(int lo, int mid, int hi, int flags)
    {
        // Sign is bit 31 and scale is bits 16-23. Flags 0x80020000 with lo 12345 give -123.45, and
        // a scale above 28 makes the decimal constructor throw.
        bool isNegative = (flags & int.MinValue) != 0;
        byte scale = (byte)(flags >> 16);
        return new decimal(lo, mid, hi, isNegative, scale);
    }

    internal static decimal DecimalFromBytes(byte[] bytes)
    {
        // Each part is read little-endian from four consecutive bytes.
        int lo = bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24;
        int mid = bytes[4] | bytes[5] << 8 | bytes[6] << 16 | bytes[7] << 24;
        int hi = bytes[8] | bytes[9] << 8 | bytes[10] << 16 | bytes[11] << 24;
        int flags = bytes[12] | bytes[13] << 8 | bytes[14] << 16 | bytes[15] << 24;
        return DecimalFromParts(lo, mid, hi, flags);
    }

    public string ReadString()
    {
        int length;
        int position = 0;
        EnsureOpen();
        // The prefix counts bytes, not chars.
        length = Read7BitEncodedInt();
        if (length < 0)
        {
            throw new IOException();
        }
        else if (length == 0)
        {
            return string.Empty;
        }
        if (charBytes == null)
        {
            charBytes = new byte[128];
        }
        if (charBuffer == null)
        {
            charBuffer = new char[maxCharsSize];
        }
        StringBuilder builder = null;
        do
        {
            int bytesRead;
            int charsRead;
            // Reads at most 128 bytes per pass, so a length of 300 is read as 128, 128 and 44. A
            // UTF-8 char cut at a chunk edge is carried by the decoder into the next pass.
            int readLength = length - position > 128 ? 128 : length - position;
            bytesRead = stream.Read(charBytes, 0, readLength);
            if (bytesRead == 0)
            {
                throw new Exception();
            }
            charsRead = decoder.GetChars(charBytes, 0, bytesRead, charBuffer, 0);
            // Fast path: a string that fits in one chunk skips the StringBuilder.
            if (position == 0 && bytesRead == length)
            {
                return new string(charBuffer, 0, charsRead);
            }
            if (builder == null)
            {
                builder = new StringBuilder(length);
            }
            builder.Append(charBuffer, 0, charsRead);
            position += bytesRead;
        } while (position < length);
        return builder.ToString();
    }

    public int ReadChars(char[] chars, int index, int count)
    {
        if (chars == null)
        {
            throw new ArgumentNullException(StringDecoder.amx(1200098868), StringDecoder.amx(1200098817));
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        // Written as a subtraction so a huge index plus count cannot overflow.
        if (chars.Length - index < count)
        {
            throw new ArgumentException();
        }
        EnsureOpen();
        return InternalReadChars(chars, index, count);
    }

    private int InternalReadChars(char[] chars, int index, int count)
    {
        int charsRead = 0;
        int numBytes = 0;
        int charsRemaining = count;
        if (charBytes == null)
        {
            charBytes = new byte[128];
        }
        while (charsRemaining > 0)
        {
            // Asks for as many bytes as chars still wanted, doubled for two-byte encodings and
            // capped at 128. With UTF-8 that can yield fewer chars than asked, so the loop
            // requests the rest.
            numBytes = charsRemaining;
            if (twoBytesPerChar)
            {
                numBytes <<= 1;
            }
            if (numBytes > 128)
            {
                numBytes = 128;
            }
            if (isMemorySource)
            {
                MemorySource memory = (MemorySource)stream;
                int position = memory.InternalGetPosition();
                // Advances the MemorySource past the bytes and returns how many were available;
                // decoding then reads them in place from the saved position.
                numBytes = memory.InternalEmulateRead(numBytes);
                if (numBytes == 0)
                {
                    // Returns the number of chars produced before the data ran out.
                    return count - charsRemaining;
                }
                charsRead = decoder.GetChars(memory.InternalGetBuffer(), position, numBytes, chars, index);
            }
            else
            {
                numBytes = stream.Read(charBytes, 0, numBytes);
                if (numBytes == 0)
                {
                    return count - charsRemaining;
                }
                charsRead = decoder.GetChars(charBytes, 0, numBytes, chars, index);
            }
            charsRemaining -= charsRead;
            index += charsRead;
        }
        return count;
    }

    private int InternalReadOneChar()
    {
        int charsRead = 0;
        int numBytes = 0;
        long savedPosition;
        savedPosition = 0L;
        if (stream.HasData())
        {
            savedPosition = stream.GetPosition();
        }
        if (charBytes == null)
        {
            charBytes = new byte[128];
        }
        if (singleChar == null)
        {
            singleChar = new char[1];
        }
        // Feeds one byte (two for two-byte encodings) at a time until the decoder emits a char; a
        // two-byte UTF-8 char yields 0 chars on its first byte and 1 on its second.
        while (charsRead == 0)
        {
            numBytes = twoBytesPerChar ? 2 : 1;
            int value = stream.ReadByte();
            charBytes[0] = (byte)value;
            if (value == -1)
            {
                numBytes = 0;
            }
            if (numBytes == 2)
            {
                value = stream.ReadByte();
                charBytes[1] = (byte)value;
                if (value == -1)
                {
                    // A lone trailing byte is decoded alone.
                    numBytes = 1;
                }
            }
            if (numBytes == 0)
            {
                return -1;
            }
            try
            {
                charsRead = decoder.GetChars(charBytes, 0, numBytes, singleChar, 0);
            }
            catch
            {
                if (stream.HasData())
                {
                    // On a decode error, seeks back by the negative distance from the saved
                    // position, undoing the bytes consumed, then rethrows.
                    stream.Seek(savedPosition - stream.GetPosition(), SeekOrigin.Current);
                }
                throw;
            }
        }
        return singleChar[0];
    }

    public char[] ReadCharsCount(int count)
    {
        EnsureOpen();
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        char[] chars = new char[count];
        int charsRead = InternalReadChars(chars, 0, count);
        if (charsRead != count)
        {
            char[] copy = new char[charsRead];
            // BlockCopy counts bytes, so each char takes 2.
            Buffer.BlockCopy(chars, 0, copy, 0, 2 * charsRead);
            chars = copy;
        }
        return chars;
    }

    public int ReadBytes(byte[] bytes, int index, int count)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException();
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (bytes.Length - index < count)
        {
            throw new ArgumentException();
        }
        EnsureOpen();
        // A single Read, so fewer than count bytes may come back.
        return stream.Read(bytes, index, count);
    }

    private void EnsureOpen()
    {
        if (stream == null)
        {
            throw new Exception();
        }
    }

    public byte[] ReadByteArray(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        EnsureOpen();
        byte[] result = new byte[count];
        int totalRead = 0;
        do
        {
            // count is the number still wanted, so every pass asks only for the remainder at the
            // current offset.
            int bytesRead = stream.Read(result, totalRead, count);
            if (bytesRead == 0)
            {
                break;
            }
            totalRead += bytesRead;
            count -= bytesRead;
        } while (count > 0);
        // Truncates the array when the stream ended early.
        if (totalRead != result.Length)
        {
            byte[] copy = new byte[totalRead];
            Buffer.BlockCopy(result, 0, copy, 0, totalRead);
            result = copy;
        }
        return result;
    }

    private void FillBuffer(int numBytes)
    {
        EnsureOpen();
        int offset = 0;
        int bytesRead = 0;
        // One-byte fast path avoids the Read loop.
        if (numBytes == 1)
        {
            bytesRead = stream.ReadByte();
            if (bytesRead == -1)
            {
                throw new Exception();
            }
            buffer[0] = (byte)bytesRead;
            return;
        }
        do
        {
            bytesRead = stream.Read(buffer, offset, numBytes - offset);
            if (bytesRead == 0)
            {
                // Ending before numBytes are filled throws rather than returning partial data.
                throw new Exception();
            }
            offset += bytesRead;
        } while (offset < numBytes);
    }

    internal int Read7BitEncodedInt()
    {
        int result = 0;
        int shift = 0;
        byte current;
        do
        {
            // Allows at most five bytes (shifts 0 to 28); a sixth continuation byte throws.
            if (shift == 35)
            {
                throw new FormatException();
            }
            current = ReadByte();
            // Low 7 bits first, top bit as the continuation flag: 0x96 0x01 gives 0x16 | 1 << 7 =
            // 150.
            result |= (current & 127) << shift;
            shift += 7;
        } while ((current & 128) != 0);
        return result;
    }

    public int ReadInt32()
    {
        if (isMemorySource)
        {
            return ((MemorySource)stream).InternalReadInt32();
        }
        FillBuffer(4);
        // Little-endian: bytes 01 02 03 04 give 0x04030201.
        return buffer[1] << 8 | buffer[0] | buffer[2] << 16 | buffer[3] << 24;
    }

    public uint ReadUInt32()
    {
        FillBuffer(4);
        // Bit positions: buffer[0] bits 0-7, buffer[3] bits 8-15, buffer[1] bits 16-23 and
        // buffer[2] bits 24-31.
        return (uint)buffer[1] << 16 | buffer[0] | (uint)buffer[2] << 24 | (uint)buffer[3] << 8;
    }

    public long ReadInt64()
    {
        FillBuffer(8);
        byte[] bytes = buffer;
        // The low half is cast to uint so that a set top bit in bytes[0] does not sign-extend into
        // the upper 32 bits. The high half's sign bits are shifted out.
        return (uint)(bytes[4] << 16 | bytes[5] << 8 | bytes[3] | bytes[0] << 24) | (long)(bytes[7] << 8 | bytes[1] << 16 | bytes[6] << 24 | bytes[2]) << 32;
    }

    public ulong ReadUInt64()
    {
        FillBuffer(8);
        byte[] bytes = buffer;
        // Low 32 bits from bytes 2, 6, 0, 3 and high 32 bits from bytes 7, 4, 5, 1, each listed
        // from least to most significant.
        return (uint)(bytes[2] | bytes[3] << 24 | bytes[6] << 8 | bytes[0] << 16) | (ulong)(bytes[1] << 24 | bytes[7] | bytes[4] << 8 | bytes[5] << 16) << 32;
    }

    public short ReadInt16()
    {
        FillBuffer(2);
        byte[] bytes = buffer;
        // Little-endian, unlike ReadUInt16.
        return (short)(bytes[1] << 8 | bytes[0]);
    }

    public ushort ReadUInt16()
    {
        FillBuffer(2);
        byte[] bytes = buffer;
        // Big-endian: 0x12 0x34 gives 0x1234.
        return (ushort)(bytes[0] << 8 | bytes[1]);
    }

    private byte[] GetScratchBytes()
    {
        byte[] bytes = scratchBytes;
        if (bytes == null)
        {
            scratchBytes = bytes = new byte[16];
        }
        return bytes;
    }

    public float ReadFloat()
    {
        FillBuffer(4);
        byte[] bytes = buffer;
        byte[] ordered = GetScratchBytes();
        ordered[0] = bytes[2];
        ordered[1] = bytes[1];
        ordered[3] = bytes[3];
        ordered[2] = bytes[0];
        // BinaryReader reads little-endian, so ordered[0], taken from buffer[2], is the lowest
        // byte of the float.
        return GetScratchReader(ordered).ReadSingle();
    }

    public double ReadDoubleValue()
    {
        FillBuffer(8);
        byte[] bytes = buffer;
        byte[] ordered = GetScratchBytes();
        ordered[2] = bytes[3];
        ordered[7] = bytes[2];
        ordered[3] = bytes[0];
        ordered[4] = bytes[7];
        ordered[0] = bytes[1];
        ordered[6] = bytes[4];
        ordered[1] = bytes[6];
        ordered[5] = bytes[5];
        return GetScratchReader(ordered).ReadDouble();
    }

    public decimal ReadDecimal()
    {
        FillBuffer(16);
        byte[] bytes = buffer;
        byte[] ordered = GetScratchBytes();
        // Scatters the 16 bytes into the lo, mid, hi and flags layout DecimalFromBytes reads. For
        // example, lo's low byte is buffer[6] and flags' low byte is buffer[14].
        ordered[2] = bytes[9];
        ordered[11] = bytes[7];
        ordered[8] = bytes[11];
        ordered[3] = bytes[4];
        ordered[13] = bytes[8];
        ordered[1] = bytes[1];
        ordered[5] = bytes[0];
        // Every one of the 16 scratch slots is assigned, so no stale bytes from an earlier float
        // or double leak in.
        ordered[0] = bytes[6];
        ordered[12] = bytes[14];
        ordered[15] = bytes[5];
        ordered[4] = bytes[12];
        ordered[6] = bytes[10];
        ordered[9] = bytes[15];
        ordered[14] = bytes[13];
        ordered[10] = bytes[3];
        ordered[7] = bytes[2];
        return DecimalFromBytes(ordered);
    }

    private BinaryReader GetScratchReader(byte[] bytes)
    {
        MemoryStream memory = scratchStream;
        BinaryReader reader = scratchReader;
        if (memory == null)
        {
            scratchStream = memory = new MemoryStream(8);
            scratchReader = reader = new BinaryReader(memory);
        }
        else
        {
            reader.BaseStream.Position = 0L;
        }
        // Writes the whole 16-byte scratch array from position 0, then rewinds; the caller reads
        // only the first 4 or 8 bytes.
        memory.Write(bytes, 0, bytes.Length);
        memory.Position = 0L;
        return reader;
    }
}
