/// <summary>
/// Represents a primitive type Decimal.
/// </summary>
internal sealed class DecimalValue : ValueBase
{
    /// <summary>
    /// Convert.ToDecimal gives 0 for null and parses strings with the current culture. It throws
    /// OverflowException for NaN or for doubles beyond decimal's range.
    /// </summary>
    public DecimalValue(decimal value) : base(19)
    {
        this.value = value;
    }

    decimal value;

    public decimal GetValue()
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
        value = System.Convert.ToDecimal(boxed);
    }
}
