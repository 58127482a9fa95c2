/// <summary>
/// Represents a primitive type UIntPtr.
/// </summary>
internal sealed class NativeUIntValue : ValueBase
{
    public NativeUIntValue(System.UIntPtr value) : base(7)
    {
        this.value = value;
    }

    System.UIntPtr value;

    public System.UIntPtr GetValue()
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
        // UIntPtr is not IConvertible, so only other values go through Convert.
        value = boxed is System.UIntPtr pointer ? pointer : new System.UIntPtr(System.Convert.ToUInt64(boxed));
    }
}
