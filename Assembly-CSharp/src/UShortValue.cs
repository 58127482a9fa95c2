/// <summary>
/// Represents a primitive type UInt16.
/// </summary>
internal sealed class UShortValue : ValueBase
{
    /// <summary>
    /// Kind code 10 is what GetKind reports for every UShortValue; ValueBase keeps it read-only.
    /// </summary>
    public UShortValue(ushort value) : base(10)
    {
        this.value = value;
    }

    ushort value;

    public ushort GetValue()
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
        // Convert.ToUInt16 rounds fractional numbers, throws OverflowException outside 0..65535 (a
        // boxed -1 from a ShortValue fails), and turns a null boxed into 0.
        value = System.Convert.ToUInt16(boxed);
    }
}
