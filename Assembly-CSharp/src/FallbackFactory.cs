internal static class FallbackFactory
{
    /// <summary>
    /// The platform cipher FallbackCipher tries before PrimaryCipher; there is none here, so null,
    /// and FallbackCipher uses PrimaryCipher.
    /// </summary>
    public static Cipher Create(bool forEncryption, KeyInfo key)
    {
        return null;
    }
}
