/*
 * Wraps a private copy of a byte array as cipher parameters. Both constructors copy their input
 * and GetBytes returns a fresh clone, so changing the caller's array or the returned array never
 * changes the stored bytes.
 */
using System;

internal sealed class ByteBlock : CipherParameters
{
    private readonly byte[] data;

    public ByteBlock(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(StringDecoder.amx(1200096010));
        }
        data = (byte[])bytes.Clone();
    }

    public ByteBlock(byte[] bytes, int offset, int count)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(StringDecoder.amx(1200096023));
        }
        else if (offset < 0 || offset > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(StringDecoder.amx(1200095456));
        }
        else if (count < 0 || offset + count > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(StringDecoder.amx(1200095469));
        }
        data = new byte[count];
        Array.Copy(bytes, offset, data, 0, count);
    }

    public byte[] GetBytes()
    {
        return (byte[])data.Clone();
    }
}
