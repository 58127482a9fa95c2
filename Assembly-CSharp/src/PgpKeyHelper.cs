/*
 * Loads OpenPGP keys and encrypts or decrypts data with BouncyCastle. Key loaders take key text or
 * a file path and let PgpUtilities.GetDecoderStream accept armored or binary input. They return
 * the first public key able to encrypt, or the first secret key able to sign. EncryptFile packs a
 * file into a Zip-compressed literal packet in memory, then encrypts it with CAST5 for one public
 * key, optionally armored. DecryptBytes picks the first recipient entry whose key id is in the
 * given secret ring, unlocks it with the passphrase, unwraps compression and returns the literal
 * content once the integrity check passes.
 */
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Text;

internal sealed class PgpKeyHelper
{
    public PgpKeyHelper()
    {
    }

    public static PgpPublicKey LoadPublicKey(string keyText)
    {
        using (Stream keyStream = OpenUtf8Stream(keyText))
        {
            return ReadPublicKey(keyStream);
        }
    }

    public static PgpPublicKey LoadPublicKeyFile(string path)
    {
        using (Stream keyStream = File.OpenRead(path))
        {
            return ReadPublicKey(keyStream);
        }
    }

    public static PgpPublicKey ReadPublicKey(Stream input)
    {
        // Rings and keys are scanned in bundle order, and the first key with IsEncryptionKey wins.
        // For example, a signing-only primary key is passed over in favour of its encryption
        // subkey.
        foreach (PgpPublicKeyRing ring in new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
        {
            foreach (PgpPublicKey key in ring.GetPublicKeys())
            {
                if (key.IsEncryptionKey)
                {
                    return key;
                }
            }
        }
        // Reached when no ring holds an encryption-capable key, including input with no rings at
        // all.
        throw new ArgumentException(StringDecoder.amx(1200114738));
    }

    public static PgpSecretKey LoadSecretKey(string keyText)
    {
        using (Stream keyStream = OpenUtf8Stream(keyText))
        {
            return ReadSecretKey(keyStream);
        }
    }

    public static PgpSecretKey LoadSecretKeyFile(string path)
    {
        using (Stream keyStream = File.OpenRead(path))
        {
            return ReadSecretKey(keyStream);
        }
    }

    public static PgpSecretKey ReadSecretKey(Stream input)
    {
        foreach (PgpSecretKeyRing ring in new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
        {
            // The first key able to sign is returned, which can be a primary key rather than a
            // subkey.
            foreach (PgpSecretKey key in ring.GetSecretKeys())
            {
                if (key.IsSigningKey)
                {
                    return key;
                }
            }
        }
        throw new ArgumentException(StringDecoder.amx(1200115169));
    }

    public static PgpPrivateKey ExtractPrivateKey(string keyText, string passPhrase)
    {
        using (Stream keyStream = OpenUtf8Stream(keyText))
        {
            PgpSecretKey secretKey = ReadSecretKey(keyStream);
            if (secretKey == null)
            {
                return null;
            }
            // The passphrase is handed over as a char array; a wrong one makes ExtractPrivateKey
            // throw a PgpException.
            return secretKey.ExtractPrivateKey(passPhrase.ToCharArray());
        }
    }

    public static void EncryptFile(string inputPath, string outputPath, PgpPublicKey publicKey, bool armor, bool withIntegrityCheck)
    {
        // File.Create overwrites any existing file, and the using disposes the file stream whether
        // EncryptToStream returns or throws.
        using (Stream output = File.Create(outputPath))
        {
            EncryptToStream(output, inputPath, publicKey, armor, withIntegrityCheck);
        }
    }

    private static void EncryptToStream(Stream output, string inputPath, PgpPublicKey publicKey, bool armor, bool withIntegrityCheck)
    {
        if (armor)
        {
            // The armored wrapper sits over the file stream and must be closed to write its
            // trailing armor lines.
            output = new ArmoredOutputStream(output);
        }
        try
        {
            // The whole compressed file is held in memory so that its length is known before the
            // encrypted packet header is written.
            byte[] compressed = CompressFile(inputPath, CompressionAlgorithmTag.Zip);
            PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, withIntegrityCheck, new SecureRandom());
            generator.AddMethod(publicKey);
            // Passing the length makes a fixed-length packet, so exactly compressed.Length bytes
            // must be written before Close.
            Stream encrypted = generator.Open(output, compressed.Length);
            encrypted.Write(compressed, 0, compressed.Length);
            // Closing finishes the encrypted packet, including the integrity-check packet when
            // withIntegrityCheck is true.
            encrypted.Close();
            if (armor)
            {
                output.Close();
            }
        }
        catch (PgpException error)
        {
            UnityEngine.Debug.LogError(error);
            Exception inner = error.InnerException;
            if (inner != null)
            {
                UnityEngine.Debug.LogError(inner.Message);
                UnityEngine.Debug.LogError(inner.StackTrace);
            }
            // Rethrows the same exception with its original stack trace after logging it and its
            // inner cause.
            throw;
        }
    }

    internal static byte[] CompressFile(string path, CompressionAlgorithmTag algorithm)
    {
        MemoryStream output = new MemoryStream();
        PgpCompressedDataGenerator generator = new PgpCompressedDataGenerator(algorithm);
        // 'b' marks the literal data as binary, and the name and time come from the FileInfo. The
        // literal stream is fully written before generator.Close finishes compression.
        PgpUtilities.WriteFileToLiteralData(generator.Open(output), 'b', new FileInfo(path));
        generator.Close();
        return output.ToArray();
    }

    public static byte[] DecryptBytes(byte[] data, string keyText, string passPhrase)
    {
        PgpObject message;
        PgpSecretKey secretKey;
        PgpPrivateKey privateKey;
        Stream input;
        PgpPublicKeyEncryptedData encryptedData;
        MemoryStream output;
        PgpObjectFactory factory;
        PgpEncryptedDataList dataList;
        Stream keyStream = OpenUtf8Stream(keyText);
        input = new MemoryStream(data);
        // Lets the message arrive armored or binary.
        input = PgpUtilities.GetDecoderStream(input);
        output = new MemoryStream();
        try
        {
            factory = new PgpObjectFactory(input);
            PgpObject first = factory.NextPgpObject();
            // The first object can be a marker packet ahead of the encrypted data list, in which
            // case the next object is taken. Anything else in that position makes the cast throw
            // InvalidCastException.
            if (first is PgpEncryptedDataList)
            {
                dataList = (PgpEncryptedDataList)first;
            }
            else
            {
                dataList = (PgpEncryptedDataList)factory.NextPgpObject();
            }
            privateKey = null;
            encryptedData = null;
            PgpSecretKeyRingBundle bundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyStream));
            // Each entry names a recipient key id. The first entry whose key is in the ring and
            // unlocks is used; entries for other recipients are skipped.
            foreach (PgpPublicKeyEncryptedData candidate in dataList.GetEncryptedDataObjects())
            {
                secretKey = bundle.GetSecretKey(candidate.KeyId);
                if (secretKey != null)
                {
                    privateKey = secretKey.ExtractPrivateKey(passPhrase.ToCharArray());
                }
                if (privateKey != null)
                {
                    encryptedData = candidate;
                    break;
                }
            }
            // No entry matched a secret key in the ring.
            if (privateKey == null)
            {
                throw new ArgumentException(StringDecoder.amx(1200115147));
            }
            message = new PgpObjectFactory(encryptedData.GetDataStream(privateKey)).NextPgpObject();
            // One level of compression is unwrapped before a literal packet is expected.
            if (message is PgpCompressedData)
            {
                message = new PgpObjectFactory(((PgpCompressedData)message).GetDataStream()).NextPgpObject();
            }
            if (message is PgpLiteralData)
            {
                CopyStream(((PgpLiteralData)message).GetInputStream(), output);
            }
            else if (message is PgpOnePassSignatureList)
            {
                throw new PgpException(StringDecoder.amx(1200115123));
            }
            else
            {
                throw new PgpException(StringDecoder.amx(1200115065));
            }
            // Verify runs after CopyStream because the integrity check can only be computed once
            // the whole decrypted stream has been read.
            if (encryptedData.IsIntegrityProtected() && !encryptedData.Verify())
            {
                throw new PgpException("message failed integrity check");
            }
            return output.ToArray();
        }
        catch (Exception)
        {
            throw;
        }
    }

    internal static Stream OpenUtf8Stream(string text)
    {
        return OpenEncodedStream(text, Encoding.UTF8);
    }

    internal static Stream OpenEncodedStream(string text, Encoding encoding)
    {
        // Null text becomes an empty stream instead of throwing.
        return new MemoryStream(encoding.GetBytes(text ?? string.Empty));
    }

    public static void CopyStream(Stream source, Stream destination)
    {
        // Copies in 512-byte chunks until Read returns 0; a short read just writes fewer bytes
        // that round.
        byte[] chunk = new byte[512];
        int bytesRead;
        while ((bytesRead = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            destination.Write(chunk, 0, bytesRead);
        }
    }
}
