using System;

internal sealed class FloatValue : ValueBase
{
    private float value;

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

    public override object GetBoxedValue()
    {
        return GetValue();
    }

    public override void SetBoxedValue(object boxed)
    {
        SetValue(Convert.ToSingle(boxed));
    }

    public override ValueBase __n5b1dbde0803ba4d9112f7c47()
    {
        FloatValue copy = new FloatValue();
        copy.SetValue(value);
        copy.aty(bsy());
        return copy;
    }

    public override ValueBase CopyFrom(ValueBase source)
    {
        this.aty(source.bsy());
        switch (source.aty())
        {
            case 0:
                SetValue(((FloatValue)source).GetValue());
                break;
            case 21:
                SetValue((float)((UnsignedValue)source).aul());
                break;
            case 6:
                SetValue((float)((ShortValue)source).ks());
                break;
            case 16:
                SetValue((float)((IntValue)source).anp());
                break;
            case 26:
                SetValue((float)((LongValue)source).axb());
                break;
            case 19:
                SetValue((float)((DecimalValue)source).xi());
                break;
            case 25:
                SetValue((float)((DoubleValue)source).arr());
                break;
            case 10:
                SetValue((float)((UShortValue)source).aup());
                break;
            case 23:
                SetValue((float)((CharValue)source).kv());
                break;
            case 14:
                SetValue((float)((ByteValue)source).xg());
                break;
            case 15:
                SetValue(Convert.ToSingle(((EnumValue)source).GetEnumValue()));
                break;
            case 8:
                SetValue((float)((SByteValue)source).axj());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
