/*
 * Checks whether a signature equals what Serializer.Serialize produces for a value, a nonce and a
 * shared FallbackCipher. That cipher is built from publicExponent and the bytes from GetModulus.
 * The file also computes keyed hashes over serialized data. The cipher is built once, lazily, on
 * the first Verify call; ComputeHash does not use it. Verify returns false instead of throwing on
 * null inputs.
 */
using System;
using System.IO;

internal static class SignatureVerifier
{
    private static FallbackCipher cipher;

    private static bool initialized;

    static readonly KeyParams publicExponent = KeyParams.ValueOf(65537ul);

    static readonly byte[] modulus = GetModulus();

    static readonly object syncRoot = new object();

    static void EnsureInitialized()
    {
        // Double-checked setup: the unlocked test skips locking once setup is done. The test
        // inside the lock keeps two racing threads from both building the cipher. initialized is
        // set only after cipher is assigned.
        if (initialized)
        {
            return;
        }

        var lockObject = syncRoot;
        System.Threading.Monitor.Enter(lockObject);
        try
        {
            KeyParams modulusValue;
            KeyInfo keyInfo;
            if (!initialized)
            {
                modulusValue = new KeyParams(1, modulus);
                keyInfo = new KeyInfo(false, modulusValue, publicExponent);
                cipher = new FallbackCipher(true, keyInfo, false);
                initialized = true;
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(lockObject);
        }
    }

    private static byte[] GetModulus() => null;

    public static bool Verify(object value, byte[] signature, ulong nonce)
    {
        if (signature == null)
        {
            return false;
        }

        if (value == null)
        {
            return false;
        }

        EnsureInitialized();
        var computed = Serializer.Serialize(value, nonce, cipher, null);
        return BytesEqual(signature, computed);
    }

    /// <summary>
    /// Fails on a length difference or at the first unequal byte.
    /// </summary>
    private static bool BytesEqual(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }

    public static byte[] ComputeHash(object[] sourceHashData, byte[] privateKey, ulong nonce)
    {
        byte[] serialized;
        byte[] combined;
        if (sourceHashData == null)
        {
            throw new System.ArgumentNullException("sourceHashData");
        }

        if (privateKey == null)
        {
            throw new System.ArgumentNullException("privateKey");
        }

        // Serialized items are appended in array order, so reordering items changes the hash; an
        // empty array hashes zero bytes.
        using (var ms = new MemoryStream())
        {
            foreach (var item in sourceHashData)
            {
                serialized = Serializer.Serialize(item);
                ms.Write(serialized, 0, serialized.Length);
            }

            combined = ms.ToArray();
        }

        // The nonce is reinterpreted as long, so values above long.MaxValue become negative.
        var hash = new KeyedHash(combined, (long)nonce);
        return hash.Compute(privateKey);
    }
}
