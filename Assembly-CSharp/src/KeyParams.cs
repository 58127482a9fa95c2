using System.Numerics;

/// <summary>
/// A big integer from a sign and a big-endian magnitude.
/// </summary>
internal sealed class KeyParams
{
    private readonly BigInteger value;

    private KeyParams(BigInteger value)
    {
        this.value = value;
    }

    /// <summary>
    /// A null or empty magnitude gives zero.
    /// </summary>
    public KeyParams(int sign, byte[] magnitude)
    {
        BigInteger result = BigInteger.Zero;
        if (magnitude != null)
        {
            foreach (byte b in magnitude)
            {
                result = (result << 8) | b;
            }
        }
        value = sign < 0 ? -result : result;
    }

    public static KeyParams ValueOf(ulong number)
    {
        return new KeyParams(new BigInteger(number));
    }

    public BigInteger ToBigInteger()
    {
        return value;
    }

    /// <summary>
    /// The number of bits of the magnitude; 0 for zero.
    /// </summary>
    public int BitLength()
    {
        BigInteger magnitude = BigInteger.Abs(value);
        int bits = 0;
        while (magnitude > BigInteger.Zero)
        {
            magnitude >>= 1;
            bits++;
        }
        return bits;
    }
}
