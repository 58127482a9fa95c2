/// <summary>
/// Represents a primitive type UInt32.
/// </summary>
internal sealed class UnsignedValue : ValueBase
{
    /// <summary>
    /// Kind code 21 is what GetKind reports for every UnsignedValue; ValueBase keeps it read-only.
    /// </summary>
    public UnsignedValue(uint value) : base(21)
    {
        this.value = value;
    }

    uint value;

    public uint GetValue()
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
        // Convert.ToUInt32 rounds fractional numbers, throws OverflowException outside
        // 0..4294967295 (a negative ShortValue fails), and turns a null boxed into 0.
        value = System.Convert.ToUInt32(boxed);
    }
}
