/// <summary>
/// Represents a primitive type Int32.
/// </summary>
internal sealed class IntValue : ValueBase
{
    /// <summary>
    /// Convert.ToInt32 gives 0 for null and rounds to the nearest even integer, so 3.5 becomes 4
    /// and 2.5 becomes 2. It throws OverflowException outside the Int32 range.
    /// </summary>
    public IntValue(int value) : base(16)
    {
        this.value = value;
    }

    int value;

    public int GetValue()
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
        value = System.Convert.ToInt32(boxed);
    }
}
