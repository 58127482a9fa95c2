using System;

internal sealed class ByteSegmentWrapper : ValueBase2
{
    public ByteSegmentWrapper(ValueBase2 entropy, byte[] psk) : this(entropy, psk, 0, psk.Length)
    {
    }

    public ByteSegmentWrapper(ValueBase2 entropy, byte[] psk, int offset, int length)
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
        // A private copy, so later changes to the caller's array do not show through; a bad offset
        // or length throws from Array.Copy.
        bytes = new byte[length];
        Array.Copy(psk, offset, bytes, 0, length);
    }

    private readonly ValueBase2 inner;

    private readonly byte[] bytes;

    public byte[] GetBytes()
    {
        // Returns a clone so callers cannot alter the stored bytes.
        return (byte[])bytes.Clone();
    }

    public ValueBase2 Inner()
    {
        return inner;
    }
}
