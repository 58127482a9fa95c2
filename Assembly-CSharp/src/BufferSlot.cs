/// <summary>
/// Holds a segment of a byte array, given by offset and length, with its creation time in UTC plus
/// one tick.
/// </summary>
internal sealed class BufferSlot
{
    public byte[] Data;
    public int Offset;
    public int Length;
    public System.DateTime Timestamp = System.DateTime.UtcNow.AddTicks(1L);
}
