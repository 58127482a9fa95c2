/// <summary>
/// Represents a primitive type Byte.
/// </summary>
internal sealed class ByteValue : ValueBase
{
    /// <summary>
    /// Convert.ToByte gives 0 for null and rounds fractions to even, so 2.5 becomes 2. It throws
    /// OverflowException outside 0..255, for example for 256 or -1.
    /// </summary>
    public ByteValue(byte value) : base(14)
    {
        this.value = value;
    }

    byte value;

    public byte GetValue()
    {
        return value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object BoxedValue()
    {
        return GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void BoxedValue(object boxed)
    {
        value = System.Convert.ToByte(boxed);
    }
}
