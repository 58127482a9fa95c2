using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class Serializer
{
    /// <summary>
    /// A self-delimiting form: a tag byte, then for a byte array its length and bytes, for anything
    /// else its type name and invariant text; null is the tag alone.
    /// </summary>
    public static byte[] Serialize(object value)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            byte[] bytes = value as byte[];
            if (value == null)
            {
                writer.Write((byte)0);
            }
            else if (bytes != null)
            {
                writer.Write((byte)1);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else
            {
                writer.Write((byte)2);
                writer.Write(value.GetType().FullName);
                writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// The signature of value: SHA-256 of its serialized form and the nonce (8 bytes,
    /// little-endian), passed through the cipher as one block.
    /// </summary>
    public static byte[] Serialize(object value, ulong nonce, FallbackCipher cipher, RandomNumberGenerator random)
    {
        byte[] serialized = Serialize(value);
        byte[] message = new byte[serialized.Length + 8];
        Buffer.BlockCopy(serialized, 0, message, 0, serialized.Length);
        for (int i = 0; i < 8; i++)
        {
            message[serialized.Length + i] = (byte)(nonce >> (8 * i));
        }
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = sha.ComputeHash(message);
        }
        byte[] output = new byte[cipher.GetOutputByteCount()];
        cipher.ProcessBlock(hash, 0, hash.Length, output, 0, random);
        return output;
    }
}
