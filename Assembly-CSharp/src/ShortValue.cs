/// <summary>
/// Represents a primitive type Int16.
/// </summary>
internal sealed class ShortValue : ValueBase
{
    /// <summary>
    /// Kind code 6 is what GetKind reports for every ShortValue; ValueBase keeps it read-only.
    /// </summary>
    public ShortValue(short value) : base(6)
    {
        this.value = value;
    }

    short value;

    public short GetValue()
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
        // Convert.ToInt16 rounds fractional numbers, throws OverflowException outside
        // -32768..32767 (a boxed 40000 fails), and turns a null boxed into 0.
        value = System.Convert.ToInt16(boxed);
    }
}
