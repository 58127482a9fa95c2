/// <summary>
/// Represents a primitive type IntPtr.
/// </summary>
internal sealed class IntPtrValue : ValueBase
{
    public IntPtrValue(System.IntPtr value) : base(24)
    {
        this.value = value;
    }

    System.IntPtr value;

    public System.IntPtr GetValue()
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
        // IntPtr is not IConvertible, so only other values go through Convert.
        value = boxed is System.IntPtr pointer ? pointer : new System.IntPtr(System.Convert.ToInt64(boxed));
    }
}
