/*
 * Binds one byte array to one 64-bit nonce; each Compute call yields a 32-byte tag under the key
 * it is given, so one instance can be keyed again and again.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// HMAC-SHA256 over the data followed by the nonce (8 bytes, little-endian).
/// </summary>
internal sealed class KeyedHash
{
    private readonly byte[] data;
    private readonly long nonce;

    public KeyedHash(byte[] data, long nonce)
    {
        this.data = data;
        this.nonce = nonce;
    }

    public byte[] Compute(byte[] key)
    {
        byte[] message = new byte[data.Length + 8];
        Buffer.BlockCopy(data, 0, message, 0, data.Length);
        for (int i = 0; i < 8; i++)
        {
            // Byte i holds bits 8i to 8i+7, so nonce 0x0102 appends 02 01 00 00 00 00 00 00.
            message[data.Length + i] = (byte)(nonce >> (8 * i));
        }
        using (HMACSHA256 hmac = new HMACSHA256(key))
        {
            return hmac.ComputeHash(message);
        }
    }
}
