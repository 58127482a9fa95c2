/// <summary>
/// Holds an untyped object under kind 8 and does no conversion: the boxed getter and setter pass
/// straight through. CopyFrom stores the source's boxed value as is, so the stored object may be of
/// any type. Clone shares the same object reference.
/// </summary>
internal sealed class SByteValue : ValueBase
{
    public SByteValue() : base(8)
    {
    }

    object value;

    public object Value()
    {
        return value;
    }

    public void Value(object newValue)
    {
        value = newValue;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object BoxedValue()
    {
        return Value();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void BoxedValue(object boxed)
    {
        Value(boxed);
    }

    public override ValueBase CopyFrom(ValueBase source)
    {
        SetFlags(source.GetFlags());
        Value(source.BoxedValue());
        return this;
    }

    public override ValueBase Clone()
    {
        var copy = new SByteValue();
        copy.Value(value);
        copy.SetFlags(GetFlags());
        return copy;
    }
}
