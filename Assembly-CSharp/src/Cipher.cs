using System.Security.Cryptography;

/// <summary>
/// A block cipher: the input and output block sizes in bytes, and the method that turns one input
/// block into one output block.
/// </summary>
internal interface Cipher
{
    int GetInputByteCount();

    int GetOutputByteCount();

    /// <summary>
    /// Processes inputCount bytes (at most one input block) into output at outputOffset and returns
    /// the number of bytes written.
    /// </summary>
    int ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, RandomNumberGenerator random);
}
