/*
 * Presents one Cipher built from a key, whether a fallback or the primary implementation does the
 * work. Input and output block sizes are fixed at construction from the key modulus bit length.
 * The underlying cipher is created lazily on the first ProcessBlock, under a lock, and stored with
 * its fallback flag in a shared slot. If a fallback cipher throws while processing a block, it is
 * disposed and replaced in the slot by the primary, and the same block is retried once. Dispose
 * releases whichever cipher the slot then holds.
 */
using System;
using System.Security.Cryptography;

internal sealed class FallbackCipher :
    Cipher,
    IDisposable
{
    private readonly KeyInfo keyInfo;
    private readonly bool encrypting;
    private readonly bool usePrimaryOnly;
    private readonly int inputBlockSize;
    private readonly int outputBlockSize;
    /// <summary>
    /// Pairs the cipher with its fallback flag, so one reference write swaps both together. It is
    /// null until EnsureInitialized runs and again after Dispose.
    /// </summary>
    private Slot slot;
    private bool initialized;
    private readonly object syncRoot = new object();

    public FallbackCipher(bool forEncryption, KeyInfo key, bool primaryOnly = false)
    {
        this.encrypting = forEncryption;
        this.keyInfo = key;
        this.usePrimaryOnly = primaryOnly;
        this.usePrimaryOnly = true;
        int keySize = key.GetModulus().BitLength();
        this.inputBlockSize = ComputeInputBlockSize(keySize, forEncryption);
        this.outputBlockSize = ComputeOutputBlockSize(keySize, forEncryption);
    }

    public bool IsEncrypting()
    {
        return encrypting;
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
    /// (bits - 1) / 8 keeps each encryption input shorter than the modulus, and (bits + 7) / 8
    /// rounds the output up to whole bytes. For a 2048-bit modulus, encrypting takes 255 bytes in
    /// and gives 256 out.
    /// </summary>
    private static int ComputeInputBlockSize(int keySize, bool forEncryption)
    {
        if (!forEncryption)
        {
            return (keySize + 7) / 8;
        }
        else
        {
            return (keySize - 1) / 8;
        }
    }

    /// <summary>
    /// Mirror of ComputeInputBlockSize: for a 2048-bit modulus, decrypting takes 256 bytes in and
    /// gives 255 out.
    /// </summary>
    private static int ComputeOutputBlockSize(int keySize, bool forEncryption)
    {
        if (!forEncryption)
        {
            return (keySize - 1) / 8;
        }
        else
        {
            return (keySize + 7) / 8;
        }
    }

    public int ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        EnsureInitialized();
        // Snapshot of the slot, so the catch filter and the retry test the cipher that actually
        // threw, even if another thread swaps the slot in between.
        Slot current = slot;
        try {
            return current.cipher.ProcessBlock(input, inputOffset, inputCount, output, outputOffset, random);
        } catch when (current.isFallback) {
            SwitchToPrimary();
            current = slot;
        }
        // Single retry with the primary; if it throws too, that exception propagates.
        return current.cipher.ProcessBlock(input, inputOffset, inputCount, output, outputOffset, random);
    }

    private void SwitchToPrimary()
    {
        lock (syncRoot)
        {
            Slot current = slot;
            // Another thread may already have swapped in the primary, so only the first caller
            // disposes and replaces the fallback.
            if (!current.isFallback)
            {
                return;
            }
            // Errors while disposing the failed fallback are swallowed so that the switch to the
            // primary still happens.
            try
            {
                IDisposable disposable = current.cipher as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            catch
            {
            }
            Cipher primary = CreatePrimary(encrypting, keyInfo);
            if (primary == null)
            {
                throw new InvalidOperationException();
            }
            slot = new Slot()
            {
                isFallback = false,
                cipher = primary
            };
        }
    }

    private void EnsureInitialized()
    {
        // Double-checked: the unlocked test skips the lock after setup, and the second test under
        // the lock keeps two racing threads from both creating ciphers.
        if (initialized)
        {
            return;
        }
        lock (syncRoot)
        {
            if (initialized)
            {
                return;
            }
            Cipher created = null;
            if (!usePrimaryOnly)
            {
                created = CreateFallback(encrypting, keyInfo);
            }
            if (created != null)
            {
                slot = new Slot()
                {
                    isFallback = true,
                    cipher = created
                };
            }
            else
            {
                created = CreatePrimary(encrypting, keyInfo);
                if (created == null)
                {
                    throw new InvalidOperationException();
                }
                slot = new Slot()
                {
                    isFallback = false,
                    cipher = created
                };
            }
            // Set only after slot is assigned; if creating a cipher throws, initialized stays
            // false and the next call tries again.
            initialized = true;
        }
    }

    protected Cipher CreatePrimary(bool forEncryption, KeyInfo key)
    {
        return new PrimaryCipher(forEncryption, key);
    }

    protected Cipher CreateFallback(bool forEncryption, KeyInfo key)
    {
        return FallbackFactory.Create(forEncryption, key);
    }

    public void Dispose()
    {
        // The null-conditional covers Dispose before first use. The slot is cleared only when the
        // cipher was disposable.
        IDisposable disposable = slot?.cipher as IDisposable;
        if (disposable != null)
        {
            disposable.Dispose();
            slot = null;
        }
    }

    private sealed class Slot
    {
        public bool isFallback;
        public Cipher cipher;
    }
}
