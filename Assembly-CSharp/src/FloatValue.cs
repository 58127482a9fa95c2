/*
 * Mutable float holder in the ValueBase family. It boxes and unboxes through object and clones
 * both value and flags. CopyFrom converts twelve numeric, char or enum value kinds into a float by
 * switching on the source's kind number.
 */
using System;

internal sealed class FloatValue : ValueBase
{
    private float value;

    /// <summary>
    /// Passes 0 to the base constructor, the same number that CopyFrom's switch maps to FloatValue.
    /// </summary>
    public FloatValue() : base(0)
    {
    }

    public float GetValue()
    {
        return value;
    }

    public void SetValue(float newValue)
    {
        value = newValue;
    }

    public override object BoxedValue()
    {
        return GetValue();
    }

    public override void BoxedValue(object boxed)
    {
        // Convert.ToSingle accepts any IConvertible, such as an int, a double or a numeric string,
        // and a null object gives 0.
        SetValue(Convert.ToSingle(boxed));
    }

    public override ValueBase Clone()
    {
        FloatValue copy = new FloatValue();
        copy.SetValue(value);
        copy.SetFlags(GetFlags());
        return copy;
    }

    public override ValueBase CopyFrom(ValueBase source)
    {
        // Flags are copied before the kind is checked, so an unsupported kind throws after this
        // value's flags have already changed.
        this.SetFlags(source.GetFlags());
        switch (source.GetKind())
        {
            case 0:
                SetValue(((FloatValue)source).GetValue());
                break;
            case 21:
                SetValue(((UnsignedValue)source).GetValue());
                break;
            case 6:
                SetValue(((ShortValue)source).GetValue());
                break;
            case 16:
                // int, long and uint widen to float implicitly and can round: 16777217 becomes
                // 16777216.
                SetValue(((IntValue)source).GetValue());
                break;
            case 26:
                SetValue(((LongValue)source).GetValue());
                break;
            case 19:
                // decimal and double need an explicit narrowing cast and may lose precision.
                SetValue((float)((DecimalValue)source).GetValue());
                break;
            case 25:
                SetValue((float)((DoubleValue)source).GetValue());
                break;
            case 10:
                SetValue(((UShortValue)source).GetValue());
                break;
            case 23:
                SetValue(((CharValue)source).GetValue());
                break;
            case 14:
                SetValue(((ByteValue)source).GetValue());
                break;
            case 15:
                SetValue(Convert.ToSingle(((EnumValue)source).GetEnumValue()));
                break;
            case 8:
                SetValue((float)((SByteValue)source).Value());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
