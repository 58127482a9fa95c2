/// <summary>
/// Abstract value base that stores a System.Type alongside its kind and declares boxed get/set and
/// equality for subclasses to implement.
/// </summary>
internal abstract class TypedValue : NonConvertibleValue
{
    public TypedValue(int kind) : base(kind)
    {
    }

    System.Type clrType;

    public System.Type ClrType()
    {
        return clrType;
    }

    public void ClrType(System.Type type)
    {
        clrType = type;
    }

    public abstract object BoxedValue();

    public abstract void BoxedValue(object value);

    public abstract bool IsEqualTo(TypedValue other);
}
