using System;

internal sealed class EnumValue : ValueBase
{
    private Enum TypeCode;

    public EnumValue()
        : base(15)
    {
    }

    public EnumValue(Enum typeCode)
        : this()
    {
        // A null argument falls back to FallbackKind.Value, so this constructor never leaves
        // TypeCode null.
        TypeCode = typeCode ?? (Enum)FallbackKind.Value;
    }

    public Enum GetEnumValue()
    {
        return TypeCode;
    }

    public void SetEnumValue(Enum typeCode)
    {
        if (typeCode == null) { throw new ArgumentException(); }
        TypeCode = typeCode;
    }

    private enum FallbackKind
    {
        Value = 0,
    }

    public override object BoxedValue()
    {
        return GetEnumValue();
    }

    public override void BoxedValue(object value)
    {
        // Parses the text form of value as the current enum type, so TypeCode must already be set.
        SetEnumValue((Enum)Enum.Parse(GetEnumValue().GetType(), value.ToString()));
    }

    public override ValueBase CopyFrom(ValueBase other)
    {
        // Base state is copied before the type check, so an unsupported source still overwrites it
        // before the throw.
        SetFlags(other.GetFlags());
        // The type number picks the cast below; unknown numbers throw ArgumentOutOfRangeException.
        var u = other.GetKind();
        switch (u)
        {
            case 15:
                // The target keeps its current enum type; only the value is taken from other.
                var underlyingType = TypeCode.GetType();
                var typeCode = ((EnumValue)other).GetEnumValue();
                if (typeCode.GetType() == underlyingType)
                    SetEnumValue(typeCode); // Already a cast typecode
                else
                    SetEnumValue((Enum)Enum.ToObject(underlyingType, typeCode)); // Re-cast into underlying type
                break;
            case 6:
                // Enum.ToObject maps true to 1 and false to 0.
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((BoolValue)other).GetValue()));
                break;
            case 16:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((ShortValue)other).GetValue()));
                break;
            case 26:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((UInt64Value)other).GetValue()));
                break;
            case 25:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((LongValue)other).GetValue()));
                break;
            case 10:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((ByteValue)other).GetValue()));
                break;
            case 23:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((UnsignedValue)other).GetValue()));
                break;
            case 19:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((UShortValue)other).GetValue()));
                break;
            case 21:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((IntValue)other).GetValue()));
                break;
            case 8:
                SetEnumValue((Enum)Enum.ToObject(TypeCode.GetType(), ((SByteValue)other).Value()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override ValueBase Clone()
    {
        var typeCode = this.TypeCode;
        // Goes through the constructor, so a null TypeCode clones as FallbackKind.Value.
        var pfObj = new EnumValue(typeCode);
        pfObj.SetFlags(GetFlags());
        return pfObj;
    }
}
