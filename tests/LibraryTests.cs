/*
 * Unit tests that call library types in the test process, with no launcher or server: each test
 * builds inputs, calls the type directly, and checks returned values, whether arrays were copied,
 * and which exceptions are thrown for bad arguments or bad input.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class TypeHelperTests
{
    /// <summary>
    /// Each case pairs a type with the code GetTypeCode must return for it; string is read from the
    /// table first, and the rest cover an array, an enum, a nullable, another struct and another
    /// class.
    /// </summary>
    [Theory]
    [InlineData(typeof(string), 22)]
    [InlineData(typeof(int[]), 1)]
    [InlineData(typeof(DayOfWeek), 15)]
    [InlineData(typeof(int?), 9)]
    [InlineData(typeof(DateTime), 4)]
    [InlineData(typeof(Uri), 2)]
    public void GetTypeCode_TableFirstThenArrayEnumNullableStructClass(Type type, int code)
    {
        Assert.Equal(code, TypeHelper.GetTypeCode(type));
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("[,,]")]
    [InlineData("*")]
    [InlineData("&")]
    [InlineData("[]*[,]&")]
    public void TypeSpec_ParseApplyAndBuildRoundTrip(string suffix)
    {
        // Parses the suffix after Int32 and applies it to int, so the built type's name must
        // reproduce the input; e.g. "[]*[,]&" gives int[], then a pointer to it, then a
        // two-dimensional array of that, then a by-ref type.
        var type = TypeHelper.ApplyTypeSpec(typeof(int), TypeHelper.ParseTypeSpec("Int32" + suffix));
        Assert.Equal("Int32" + suffix, type.Name);
        // GetRootElementType strips every modifier back to int and BuildTypeSpecStack records
        // them, so applying that stack to int must give the very same Type.
        var rebuilt = TypeHelper.ApplyTypeSpec(TypeHelper.GetRootElementType(type), TypeHelper.BuildTypeSpecStack(type));
        Assert.Equal(type, rebuilt);
    }

    [Fact]
    public void ParseTypeSpec_BracketErrors()
    {
        // A number inside brackets and a closing bracket with no opening one must each throw with
        // a message naming the cause.
        var inside = Assert.Throws<InvalidOperationException>(() => TypeHelper.ParseTypeSpec("Int32[5]"));
        Assert.Contains("comma", inside.Message);
        var open = Assert.Throws<InvalidOperationException>(() => TypeHelper.ParseTypeSpec(",]"));
        Assert.Contains("opening bracket", open.Message);
    }
}

public class LibraryTests
{
    [Fact]
    public void ByteBlock_KeepsPrivateCopies()
    {
        var bytes = new byte[] { 1, 2, 3, 4 };
        var whole = new ByteBlock(bytes);
        var part = new ByteBlock(bytes, 1, 2);
        // Changing the source array after construction and an array returned by GetBytes must
        // reach neither block, so the constructor and GetBytes both copy.
        bytes[1] = 9;
        whole.GetBytes()[0] = 9;
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, whole.GetBytes());
        Assert.Equal(new byte[] { 2, 3 }, part.GetBytes());
        // An offset equal to the length with count 0 is allowed and gives an empty block.
        Assert.Empty(new ByteBlock(bytes, 4, 0).GetBytes());
    }

    [Fact]
    public void ByteBlock_ChecksArguments()
    {
        Assert.Throws<ArgumentNullException>(() => new ByteBlock(null));
        Assert.Throws<ArgumentNullException>(() => new ByteBlock(null, 0, 0));
        // Out of range are: offset -1, offset 3 past a length of 2, count -1, and offset 1 plus
        // count 2 ending past the length.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteBlock(new byte[2], -1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteBlock(new byte[2], 3, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteBlock(new byte[2], 0, -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ByteBlock(new byte[2], 1, 2));
    }

    [Fact]
    public void ByteSegmentWrapper_CopiesAndChecks()
    {
        var inner = new ByteBlock(new byte[1]);
        var psk = new byte[] { 1, 2, 3 };
        // Takes psk from offset 1 with count 2, so the wrapper holds bytes 2 and 3.
        var wrapper = new ByteSegmentWrapper(inner, psk, 1, 2);
        psk[1] = 9;
        wrapper.GetBytes()[0] = 9;
        Assert.Equal(new byte[] { 2, 3 }, wrapper.GetBytes());
        Assert.Same(inner, wrapper.Inner());
        // Without offset and count the whole array is copied.
        Assert.Equal(psk, new ByteSegmentWrapper(inner, psk).GetBytes());
        Assert.Equal("entropy", Assert.Throws<ArgumentNullException>(() => new ByteSegmentWrapper(null, psk)).ParamName);
        Assert.Equal("psk", Assert.Throws<ArgumentNullException>(() => new ByteSegmentWrapper(inner, null, 0, 0)).ParamName);
        // Offset 2 plus count 2 ends past the three bytes; ThrowsAny accepts ArgumentException or
        // any type derived from it.
        Assert.ThrowsAny<ArgumentException>(() => new ByteSegmentWrapper(inner, psk, 2, 2));
    }

    [Fact]
    public void ItemCache_OneEntryPerKeyAcrossThreads()
    {
        var cache = new ItemCache();
        var entries = new object[64];
        // 64 parallel calls share two key texts, k0 and k1; the keys are separate objects, so
        // exactly two distinct entries means the cache matches keys by value and creates each one
        // once.
        Parallel.For(0, entries.Length, i => entries[i] = cache.GetOrCreate(new LookupKey("k" + (i % 2))));
        Assert.Equal(2, entries.Distinct().Count());
        // A later call with a new k0 key must return the entry the parallel calls created.
        Assert.Same(entries[0], cache.GetOrCreate(new LookupKey("k0")));
        Assert.Throws<ArgumentNullException>(() => cache.GetOrCreate(null));
    }

    [Fact]
    public void Detectors_AnswerWithoutAdvertisementLibrary()
    {
        // Both checks must return false on the machine that runs the tests.
        Assert.False(PartialTrustCheck.AllowsPartialTrust());
        Assert.False(FeatureDetector.IsAvailable());
    }
}
