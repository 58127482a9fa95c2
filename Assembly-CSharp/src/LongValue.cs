/// <summary>
/// Represents a primitive type Int64.
/// </summary>
internal sealed class LongValue : ValueBase
{
    /// <summary>
    /// Kind 26 identifies this class; CopyFrom below casts a kind-26 source back to LongValue.
    /// </summary>
    public LongValue() : base(26)
    {
    }

    public LongValue(long value) : this()
    {
        this.value = value;
    }

    long value;

    public long GetValue()
    {
        return value;
    }

    public void SetValue(long newValue)
    {
        value = newValue;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object BoxedValue()
    {
        return GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void BoxedValue(object boxed)
    {
        // Unsigned, float and double inputs are cast rather than passed to Convert.ToInt64. In the
        // default unchecked context the ulong cast wraps instead of throwing, so ulong.MaxValue
        // gives -1. Floating casts truncate toward zero, so 2.7 gives 2, where Convert would
        // round.
        if (boxed is ulong ulongValue)
        {
            SetValue((long)ulongValue);
            return;
        }

        if (boxed is float floatValue)
        {
            SetValue((long)floatValue);
            return;
        }

        if (boxed is double doubleValue)
        {
            SetValue((long)doubleValue);
            return;
        }

        // All other inputs go through Convert.ToInt64, which returns 0 for null and throws for
        // types or values it cannot convert.
        SetValue(System.Convert.ToInt64(boxed));
    }

    public override ValueBase Clone()
    {
        // The copy is a separate object with the same value and flags, so later SetValue calls on
        // either one leave the other unchanged.
        var copy = new LongValue();
        copy.SetValue(value);
        copy.SetFlags(GetFlags());
        return copy;
    }

    public override ValueBase CopyFrom(ValueBase source)
    {
        // Flags are copied before the kind check, so an unsupported source still overwrites them
        // before the exception is thrown.
        SetFlags(source.GetFlags());
        switch (source.GetKind())
        {
            case 20:
                // Convert.ToByte maps true to 1 and false to 0.
                SetValue(System.Convert.ToByte(((BoolValue)source).GetValue()));
                break;
            case 21:
                SetValue(((UnsignedValue)source).GetValue());
                break;
            case 6:
                SetValue(((ShortValue)source).GetValue());
                break;
            case 16:
                SetValue(((IntValue)source).GetValue());
                break;
            case 19:
                // Decimal, double, float and pointer-sized sources are cast, so any fractional
                // part is dropped toward zero.
                SetValue((long)((DecimalValue)source).GetValue());
                break;
            case 25:
                SetValue((long)((DoubleValue)source).GetValue());
                break;
            case 10:
                SetValue(((UShortValue)source).GetValue());
                break;
            case 26:
                SetValue(((LongValue)source).GetValue());
                break;
            case 23:
                SetValue(((CharValue)source).GetValue());
                break;
            case 15:
                SetValue(System.Convert.ToInt64(((EnumValue)source).GetEnumValue()));
                break;
            case 8:
                SetValue(System.Convert.ToInt64(((SByteValue)source).Value()));
                break;
            case 24:
                SetValue((long)((IntPtrValue)source).GetValue());
                break;
            case 7:
                // Passing through ulong keeps the full unsigned bit pattern; values above
                // long.MaxValue come out negative.
                SetValue((long)(ulong)((NativeUIntValue)source).GetValue());
                break;
            case 0:
                SetValue((long)((FloatValue)source).GetValue());
                break;
            case 14:
                SetValue(((ByteValue)source).GetValue());
                break;
            default:
                throw new System.ArgumentOutOfRangeException();
        }

        return this;
    }
}
