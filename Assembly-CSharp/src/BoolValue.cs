/// <summary>
/// Represents a primitive type Boolean.
/// </summary>
internal sealed class BoolValue : ValueBase
{
    /// <summary>
    /// Convert.ToBoolean gives false for null and true for any non-zero number. It parses "true" or
    /// "false" in any case and throws FormatException for other strings.
    /// </summary>
    public BoolValue(bool value) : base(20)
    {
        this.value = value;
    }

    bool value;

    public bool GetValue()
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
        value = System.Convert.ToBoolean(boxed);
    }
}
