using System.IO;

/// <summary>
/// The stream SourceReader reads from.
/// </summary>
internal abstract class ByteStreamBase
{
    public abstract bool CanRead();

    /// <summary>
    /// True while the stream is open and can seek, so its position may be read and set.
    /// </summary>
    public abstract bool HasData();

    public abstract void Close();

    /// <summary>
    /// Reads one byte, or -1 at the end of the data.
    /// </summary>
    public abstract int ReadByte();

    /// <summary>
    /// Reads up to count bytes into buffer at offset; returns how many were read, 0 at the end.
    /// </summary>
    public abstract int Read(byte[] buffer, int offset, int count);

    /// <summary>
    /// Moves to a position relative to origin and returns the new position.
    /// </summary>
    public abstract long Seek(long offset, SeekOrigin origin);

    /// <summary>
    /// Sets the position.
    /// </summary>
    public abstract void SetPosition(long position);

    /// <summary>
    /// Gets the position.
    /// </summary>
    public abstract long GetPosition();
}
