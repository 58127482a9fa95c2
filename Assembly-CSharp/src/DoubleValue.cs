/// <summary>
/// Represents a primitive type Double.
/// </summary>
internal sealed class DoubleValue : ValueBase
{
    public DoubleValue(double value) : base(25)
    {
        this.value = value;
    }

    double value;

    public double GetValue()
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
        value = System.Convert.ToDouble(boxed);
    }
}
