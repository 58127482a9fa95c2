/// <summary>
/// A typed value with a kind code (the numbers LongValue.CopyFrom matches) and flags that Clone and
/// CopyFrom carry over.
/// </summary>
internal abstract class ValueBase
{
    protected ValueBase(int kind)
    {
        this.kind = kind;
    }

    readonly int kind;

    int flags;

    public int GetKind()
    {
        return kind;
    }

    public int GetFlags()
    {
        return flags;
    }

    public void SetFlags(int newFlags)
    {
        flags = newFlags;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public abstract object BoxedValue();

    [System.Runtime.CompilerServices.SpecialName]
    public abstract void BoxedValue(object boxed);

    /// <summary>
    /// A copy of the same class with the same value and flags.
    /// </summary>
    public virtual ValueBase Clone()
    {
        return (ValueBase)MemberwiseClone();
    }

    /// <summary>
    /// Takes the source's flags, then its boxed value through BoxedValue(object), which converts it
    /// or throws.
    /// </summary>
    public virtual ValueBase CopyFrom(ValueBase source)
    {
        SetFlags(source.GetFlags());
        BoxedValue(source.BoxedValue());
        return this;
    }
}
