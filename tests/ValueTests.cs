/*
 * Checks the ValueBase family of boxed value holders. It covers how LongValue converts boxed input
 * and how CopyFrom brings each kind into a long, a float or an enum while copying the source's
 * flags. It also covers the kinds CopyFrom rejects, and how Clone keeps value, type and flags.
 * SByteValue is shown to store any object unchanged, and EnumValue to keep its enum type while
 * taking names, numbers and other enums.
 */
using System;
using Xunit;

public class ValueTests
{
    /// <summary>
    /// ulong.MaxValue turns into -1 rather than overflowing, 2.7 and -2.7f are cut toward zero to 2
    /// and -2, null gives 0, and the string "42" is parsed.
    /// </summary>
    [Theory]
    [InlineData(ulong.MaxValue, -1L)]
    [InlineData(2.7, 2L)]
    [InlineData(-2.7f, -2L)]
    [InlineData(null, 0L)]
    [InlineData("42", 42L)]
    public void LongValue_BoxedValueConverts(object boxed, long expected)
    {
        var value = new LongValue();
        value.BoxedValue(boxed);
        Assert.Equal(expected, value.BoxedValue());
    }

    [Fact]
    public void LongValue_BoxedValueOverflowThrows()
    {
        // Unlike ulong.MaxValue above, decimal.MaxValue is expected to throw OverflowException.
        Assert.Throws<OverflowException>(() => new LongValue().BoxedValue(decimal.MaxValue));
    }

    [Fact]
    public void LongValue_CopyFromEachKind()
    {
        var sbyteValue = new SByteValue();
        sbyteValue.Value((sbyte)-8);
        var floatValue = new FloatValue();
        floatValue.SetValue(2.5f);
        // Fractions are cut toward zero (9.9m to 9, -3.9 to -3). 'A' gives 65 and Friday gives 5.
        // uint.MaxValue stays 4294967295 instead of becoming -1.
        var cases = new (ValueBase, long)[]
        {
            (new BoolValue(true), 1), (new UnsignedValue(uint.MaxValue), uint.MaxValue),
            (new ShortValue(-5), -5), (new IntValue(-7), -7), (new DecimalValue(9.9m), 9),
            (new DoubleValue(-3.9), -3), (new UShortValue(65535), 65535), (new LongValue(long.MinValue), long.MinValue),
            (new CharValue('A'), 65), (new EnumValue(DayOfWeek.Friday), 5), (sbyteValue, -8),
            (new IntPtrValue(new IntPtr(-9)), -9), (new NativeUIntValue(new UIntPtr(10)), 10),
            (floatValue, 2), (new ByteValue(200), 200),
        };
        foreach (var (source, expected) in cases)
        {
            source.SetFlags(3);
            var target = new LongValue();
            // CopyFrom returns the target itself, and the target takes the source's flags, 3.
            Assert.Same(target, target.CopyFrom(source));
            Assert.Equal(expected, target.GetValue());
            Assert.Equal(3, target.GetFlags());
        }
    }

    [Fact]
    public void CopyFrom_UnknownKindThrowsAfterCopyingFlags()
    {
        var source = new UInt64Value(1);
        source.SetFlags(5);
        ValueBase[] targets = { new LongValue(), new FloatValue(), new EnumValue(DayOfWeek.Monday) };
        foreach (var target in targets)
        {
            // The flags are copied before the kind is rejected, so each target keeps 5 even though
            // the call throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => target.CopyFrom(source));
            Assert.Equal(5, target.GetFlags());
        }
        var boolSource = new BoolValue(true);
        // FloatValue and EnumValue also refuse a BoolValue, which LongValue turns into 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => new FloatValue().CopyFrom(boolSource));
        Assert.Throws<ArgumentOutOfRangeException>(() => new EnumValue(DayOfWeek.Monday).CopyFrom(boolSource));
    }

    [Fact]
    public void Clone_CopiesValueAndFlags()
    {
        var original = new LongValue(7);
        original.SetFlags(2);
        var sbyteValue = new SByteValue();
        sbyteValue.Value("any");
        sbyteValue.SetFlags(2);
        var floatValue = new FloatValue();
        floatValue.SetValue(1.5f);
        floatValue.SetFlags(2);
        var enumValue = new EnumValue(DayOfWeek.Sunday);
        enumValue.SetFlags(2);
        foreach (var value in new ValueBase[] { original, sbyteValue, floatValue, enumValue })
        {
            var copy = value.Clone();
            // Each clone is a new object of the same runtime type, with an equal boxed value and
            // flags 2, including the SByteValue that holds a string.
            Assert.NotSame(value, copy);
            Assert.IsType(value.GetType(), copy);
            Assert.Equal(value.BoxedValue(), copy.BoxedValue());
            Assert.Equal(2, copy.GetFlags());
        }
        // An EnumValue without an enum clones as the fallback kind, value 0.
        Assert.Equal(0, Convert.ToInt32(new EnumValue().Clone().BoxedValue()));
    }

    [Fact]
    public void SByteValue_TakesAnyBoxedValueUnchanged()
    {
        var value = new SByteValue();
        value.BoxedValue("text");
        Assert.Equal("text", value.Value());
        var source = new UInt64Value(ulong.MaxValue);
        source.SetFlags(4);
        value.CopyFrom(source);
        // Unlike the other targets, SByteValue takes a UInt64Value, keeps ulong.MaxValue unchanged
        // without narrowing it, and copies flags 4.
        Assert.Equal(ulong.MaxValue, value.Value());
        Assert.Equal(4, value.GetFlags());
    }

    [Fact]
    public void FloatValue_KeepsFractionsAndConverts()
    {
        var value = new FloatValue();
        value.BoxedValue(3);
        Assert.Equal(3f, value.GetValue());
        value.BoxedValue(null);
        Assert.Equal(0f, value.GetValue());
        Assert.Equal(2.5f, ((FloatValue)value.CopyFrom(new DoubleValue(2.5))).GetValue());
        Assert.Equal(65f, ((FloatValue)value.CopyFrom(new CharValue('A'))).GetValue());
        Assert.Equal(5f, ((FloatValue)value.CopyFrom(new EnumValue(DayOfWeek.Friday))).GetValue());
        // The literal 4294967295f rounds to 2^32 as a float, so the check holds for any conversion
        // that rounds to the same float.
        Assert.Equal(4294967295f, ((FloatValue)value.CopyFrom(new UnsignedValue(uint.MaxValue))).GetValue());
    }

    [Fact]
    public void EnumValue_ParsesTextAndKeepsItsEnumType()
    {
        var value = new EnumValue(DayOfWeek.Monday);
        // A name string is parsed within DayOfWeek, and the number 3 maps to Wednesday.
        value.BoxedValue("Friday");
        Assert.Equal(DayOfWeek.Friday, value.GetEnumValue());
        value.BoxedValue(3);
        Assert.Equal(DayOfWeek.Wednesday, value.GetEnumValue());
        value.CopyFrom(new EnumValue(ConsoleColor.DarkGreen));
        // DarkGreen has the underlying value 2. The target keeps DayOfWeek, so the result is
        // (DayOfWeek)2 and not a ConsoleColor.
        Assert.Equal((DayOfWeek)2, value.GetEnumValue());
        var sbyteValue = new SByteValue();
        sbyteValue.Value((sbyte)6);
        value.CopyFrom(sbyteValue);
        Assert.Equal(DayOfWeek.Saturday, value.GetEnumValue());
        // Passing null to SetEnumValue is expected to throw ArgumentException.
        Assert.Throws<ArgumentException>(() => value.SetEnumValue(null));
    }
}
