using System.Numerics;
using System.Security.Cryptography;

/// <summary>
/// Raw RSA on one block (no padding): the input read as a big-endian number is raised to the key's
/// exponent modulo its modulus. Block sizes are FallbackCipher's: for encryption (bits - 1) / 8
/// bytes in and (bits + 7) / 8 out, the other way round for decryption.
/// </summary>
internal sealed class PrimaryCipher : Cipher
{
    private readonly KeyInfo key;
    private readonly int inputBlockSize;
    private readonly int outputBlockSize;

    public PrimaryCipher(bool forEncryption, KeyInfo key)
    {
        this.key = key;
        int bits = key.GetModulus().BitLength();
        inputBlockSize = forEncryption ? (bits - 1) / 8 : (bits + 7) / 8;
        outputBlockSize = forEncryption ? (bits + 7) / 8 : (bits - 1) / 8;
    }

    public int GetInputByteCount()
    {
        return inputBlockSize;
    }

    public int GetOutputByteCount()
    {
        return outputBlockSize;
    }

    /// <summary>
    /// Writes a full output block, zero-padded on the left. Input longer than a block, not below
    /// the modulus, or whose result does not fit the output block throws; a key without modulus
    /// (zero) takes no input at all.
    /// </summary>
    public int ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        BigInteger modulus = key.GetModulus().ToBigInteger();
        if (inputCount > inputBlockSize)
        {
            throw new CryptographicException();
        }
        BigInteger number = new KeyParams(1, Slice(input, inputOffset, inputCount)).ToBigInteger();
        if (number >= modulus)
        {
            throw new CryptographicException();
        }
        BigInteger result = BigInteger.ModPow(number, key.GetExponent().ToBigInteger(), modulus);
        byte[] bytes = result.ToByteArray();
        int length = bytes.Length;
        // ToByteArray is little-endian with a sign byte that may be an extra zero.
        while (length > 0 && bytes[length - 1] == 0)
        {
            length--;
        }
        if (length > outputBlockSize)
        {
            throw new CryptographicException();
        }
        System.Array.Clear(output, outputOffset, outputBlockSize);
        for (int i = 0; i < length; i++)
        {
            output[outputOffset + outputBlockSize - 1 - i] = bytes[i];
        }
        return outputBlockSize;
    }

    private static byte[] Slice(byte[] input, int offset, int count)
    {
        byte[] part = new byte[count];
        System.Array.Copy(input, offset, part, 0, count);
        return part;
    }
}
