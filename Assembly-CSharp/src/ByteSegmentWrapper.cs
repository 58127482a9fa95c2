/*
 * Pairs another CipherParameters object with a private copy of a byte range. The two-argument
 * constructor copies the whole array. GetBytes hands out a fresh clone on each call, so callers
 * cannot change the stored bytes.
 */
using System;

internal sealed class ByteSegmentWrapper : CipherParameters
{
    public ByteSegmentWrapper(CipherParameters entropy, byte[] psk) : this(entropy, psk, 0, psk.Length)
    {
    }

    public ByteSegmentWrapper(CipherParameters entropy, byte[] psk, int offset, int length)
    {
        if (entropy == null)
        {
            throw new ArgumentNullException("entropy");
        }

        if (psk == null)
        {
            throw new ArgumentNullException("psk");
        }

        inner = entropy;
        bytes = new byte[length];
        Array.Copy(psk, offset, bytes, 0, length);
    }

    private readonly CipherParameters inner;

    private readonly byte[] bytes;

    public byte[] GetBytes()
    {
        return (byte[])bytes.Clone();
    }

    public CipherParameters Inner()
    {
        return inner;
    }
}
