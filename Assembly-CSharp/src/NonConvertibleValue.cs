/// <summary>
/// Base of values that hold an object of some CLR type (TypedValue); not a ValueBase, so no
/// CopyFrom converts into or out of it.
/// </summary>
internal abstract class NonConvertibleValue
{
    protected NonConvertibleValue(int kind)
    {
        this.kind = kind;
    }

    readonly int kind;

    public int GetKind()
    {
        return kind;
    }
}
