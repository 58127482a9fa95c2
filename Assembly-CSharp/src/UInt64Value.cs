/// <summary>
/// Represents a primitive type UInt64. Kind 18 is taken by no other value class; only
/// EnumValue.CopyFrom reads this class.
/// </summary>
internal sealed class UInt64Value : ValueBase
{
    public UInt64Value(ulong value) : base(18)
    {
        this.value = value;
    }

    ulong value;

    public ulong GetValue()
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
        value = System.Convert.ToUInt64(boxed);
    }
}
