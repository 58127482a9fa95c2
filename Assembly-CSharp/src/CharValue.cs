/// <summary>
/// Represents a primitive type Char.
/// </summary>
internal sealed class CharValue : ValueBase
{
    /// <summary>
    /// Convert.ToChar gives '\0' for null and accepts a one-character string or an integer code. It
    /// throws InvalidCastException for bool, float, double or decimal input.
    /// </summary>
    public CharValue(char value) : base(23)
    {
        this.value = value;
    }

    char value;

    public char GetValue()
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
        value = System.Convert.ToChar(boxed);
    }
}
