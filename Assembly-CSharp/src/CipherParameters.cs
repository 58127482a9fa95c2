/// <summary>
/// Common base of the byte-holding parameters (ByteBlock, ByteSegmentWrapper).
/// </summary>
internal abstract class CipherParameters
{
}
