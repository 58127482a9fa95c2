using System.IO;

internal static class StreamDecryptor
{
    /// <summary>
    /// Decodes nothing: the stream is returned unchanged (null stays null).
    /// </summary>
    public static Stream Decrypt(Stream stream, byte[] key, string name)
    {
        return stream;
    }
}
