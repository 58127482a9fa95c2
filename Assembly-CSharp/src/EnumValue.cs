/*
 * Wraps an enum value as a ValueBase of kind 15, so it can be read or set as an object, copied
 * from other value kinds and cloned. Conversions from other values keep the stored enum's type and
 * take only the other value's number. A value must therefore be stored before CopyFrom or
 * BoxedValue(object) is used.
 */
using System;

internal sealed class EnumValue : ValueBase
{
    /// <summary>
    /// Null only after the parameterless constructor; every other path stores a non-null value.
    /// </summary>
    private Enum enumValue;

    public EnumValue()
        : base(15)
    {
    }

    public EnumValue(Enum value)
        : this()
    {
        // A null argument falls back to FallbackKind.Value, so this constructor never leaves
        // enumValue null.
        enumValue = value ?? FallbackKind.Value;
    }

    public Enum GetEnumValue()
    {
        return enumValue;
    }

    public void SetEnumValue(Enum value)
    {
        if (value == null) { throw new ArgumentException(); }
        enumValue = value;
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
        // Parses the text form of value as the current enum type, so enumValue must already be set.
        SetEnumValue((Enum)Enum.Parse(GetEnumValue().GetType(), value.ToString()));
    }

    public override ValueBase CopyFrom(ValueBase other)
    {
        // Flags are copied before the kind check, so they change even when an unsupported kind
        // throws below.
        SetFlags(other.GetFlags());
        // The stored enum's type is kept and only the number comes from other: an IntValue of 2
        // gives this enum type with value 2, whether or not a member has that value.
        switch (other.GetKind())
        {
            // Kind 15 matches the base(15) call, so the source here is another EnumValue.
            case 15:
                var enumType = enumValue.GetType();
                var sourceValue = ((EnumValue)other).GetEnumValue();
                if (sourceValue.GetType() == enumType)
                    SetEnumValue(sourceValue); // Already a cast typecode
                else
                    SetEnumValue((Enum)Enum.ToObject(enumType, sourceValue)); // Re-cast into underlying type
                break;
            case 6:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((BoolValue)other).GetValue()));
                break;
            case 16:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((ShortValue)other).GetValue()));
                break;
            case 26:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((UInt64Value)other).GetValue()));
                break;
            case 25:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((LongValue)other).GetValue()));
                break;
            case 10:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((ByteValue)other).GetValue()));
                break;
            case 23:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((UnsignedValue)other).GetValue()));
                break;
            case 19:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((UShortValue)other).GetValue()));
                break;
            case 21:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((IntValue)other).GetValue()));
                break;
            case 8:
                SetEnumValue((Enum)Enum.ToObject(enumValue.GetType(), ((SByteValue)other).Value()));
                break;
            // Every kind not listed above throws, leaving enumValue unchanged.
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override ValueBase Clone()
    {
        // Goes through the constructor, so a null enumValue clones as FallbackKind.Value.
        var copy = new EnumValue(enumValue);
        // The constructor takes no flags, so they are copied separately.
        copy.SetFlags(GetFlags());
        return copy;
    }
}
