using System;
using System.IO;

/// <summary>
/// A ByteStreamBase over a byte array, read from its start; after Close every read throws.
/// </summary>
internal sealed class MemorySource : ByteStreamBase
{
    private byte[] data;
    private int position;
    private bool isOpen;

    public MemorySource(byte[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException();
        }
        this.data = data;
        isOpen = true;
    }

    public override bool CanRead()
    {
        return isOpen;
    }

    public override bool HasData()
    {
        return isOpen;
    }

    public override void Close()
    {
        isOpen = false;
    }

    private void EnsureOpen()
    {
        if (!isOpen)
        {
            throw new ObjectDisposedException(null);
        }
    }

    public override int ReadByte()
    {
        EnsureOpen();
        if (position >= data.Length)
        {
            return -1;
        }
        return data[position++];
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        EnsureOpen();
        int n = InternalEmulateRead(count);
        Buffer.BlockCopy(data, position - n, buffer, offset, n);
        return n;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        EnsureOpen();
        long start = origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? position : data.Length;
        SetPosition(start + offset);
        return position;
    }

    public override void SetPosition(long newPosition)
    {
        EnsureOpen();
        if (newPosition < 0 || newPosition > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException();
        }
        position = (int)newPosition;
    }

    public override long GetPosition()
    {
        EnsureOpen();
        return position;
    }

    /// <summary>
    /// The position, for reading straight from InternalGetBuffer().
    /// </summary>
    public int InternalGetPosition()
    {
        EnsureOpen();
        return position;
    }

    /// <summary>
    /// Moves past up to count bytes without copying them; returns how many were available.
    /// </summary>
    public int InternalEmulateRead(int count)
    {
        EnsureOpen();
        int n = data.Length - position;
        if (n > count)
        {
            n = count;
        }
        if (n < 0)
        {
            n = 0;
        }
        position += n;
        return n;
    }

    /// <summary>
    /// The underlying array itself, not a copy.
    /// </summary>
    public byte[] InternalGetBuffer()
    {
        EnsureOpen();
        return data;
    }

    /// <summary>
    /// Reads a little-endian Int32; with fewer than 4 bytes left it moves to the end and throws.
    /// </summary>
    public int InternalReadInt32()
    {
        EnsureOpen();
        int end = position + 4;
        if (end > data.Length)
        {
            position = data.Length;
            throw new EndOfStreamException();
        }
        position = end;
        return data[end - 4] | data[end - 3] << 8 | data[end - 2] << 16 | data[end - 1] << 24;
    }
}
