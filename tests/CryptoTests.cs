/*
 * Unit tests for the launcher's crypto helpers: a small RSA block cipher checked against a
 * textbook key, signature checks and keyed hashing, and OpenPGP file encryption and key loading.
 * The cipher tests build keys by hand from a modulus and an exponent. The PGP tests make a fresh
 * 1024-bit RSA key with BouncyCastle, armor its public and secret rings to text and pass that text
 * to PgpKeyHelper. One test alters an encoded secret key packet to reach an error path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

public class CryptoTests
{
    // Textbook RSA: n = 61 * 53 = 3233 (12 bits), e = 17, d = 2753; 65 encrypts to 2790.
    static FallbackCipher SmallKeyCipher(bool forEncryption, ulong exponent)
    {
        // Both directions use the modulus 3233; only the exponent and the first KeyInfo flag
        // change with forEncryption.
        return new FallbackCipher(forEncryption, new KeyInfo(!forEncryption, KeyParams.ValueOf(3233), KeyParams.ValueOf(exponent)));
    }

    [Theory]
    [InlineData(12, true, 1, 2)]
    [InlineData(12, false, 2, 1)]
    public void FallbackCipher_BlockSizes(int bits, bool forEncryption, int input, int output)
    {
        // A 12-bit modulus needs (12 + 7) / 8 = 2 bytes, and bit (12 - 1) % 8 = 3 of the first
        // byte is set, giving 0x0800 = 2048, the smallest 12-bit number. The rows expect
        // encryption to take 1 byte in and give 2 out, and decryption the reverse.
        var modulus = new byte[(bits + 7) / 8];
        modulus[0] = (byte)(1 << ((bits - 1) % 8));
        var cipher = new FallbackCipher(forEncryption, new KeyInfo(false, new KeyParams(1, modulus), KeyParams.ValueOf(3)));
        Assert.Equal(input, cipher.GetInputByteCount());
        Assert.Equal(output, cipher.GetOutputByteCount());
    }

    [Fact]
    public void FallbackCipher_EncryptsAndDecryptsABlock()
    {
        var encrypted = new byte[2];
        // 65^17 mod 3233 = 2790 = 0x0AE6, so the output block holds the two bytes 0x0A, 0xE6.
        Assert.Equal(2, SmallKeyCipher(true, 17).ProcessBlock(new byte[] { 65 }, 0, 1, encrypted, 0, null));
        Assert.Equal(new byte[] { 0x0A, 0xE6 }, encrypted);
        var decrypted = new byte[1];
        SmallKeyCipher(false, 2753).ProcessBlock(encrypted, 0, 2, decrypted, 0, null);
        Assert.Equal(new byte[] { 65 }, decrypted);
        // A 2-byte input is larger than the 1-byte input block of a 12-bit key, so encryption must
        // throw.
        Assert.Throws<CryptographicException>(() => SmallKeyCipher(true, 17).ProcessBlock(new byte[2], 0, 2, encrypted, 0, null));
    }

    [Fact]
    public void SignatureVerifier_NullsAreFalseAndWithoutKeyNothingVerifies()
    {
        Assert.False(SignatureVerifier.Verify("value", null, 1));
        Assert.False(SignatureVerifier.Verify(null, new byte[32], 1));
        // No modulus: the cipher takes no block, so no signature can match.
        foreach (var signature in new[] { new byte[0], new byte[1], new byte[32], new byte[256] })
        {
            // Every signature length, from empty to 256 bytes, throws instead of returning false.
            Assert.Throws<CryptographicException>(() => SignatureVerifier.Verify("value", signature, 1));
        }
    }

    [Fact]
    public void ComputeHash_OrderMattersAndNullsThrow()
    {
        var key = new byte[] { 1, 2, 3 };
        // The hash is 32 bytes and deterministic. It changes with the item order, with how the
        // text is split into items ("a","b" against "ab") and with the third argument.
        var ab = SignatureVerifier.ComputeHash(new object[] { "a", "b" }, key, 9);
        Assert.Equal(32, ab.Length);
        Assert.Equal(ab, SignatureVerifier.ComputeHash(new object[] { "a", "b" }, key, 9));
        Assert.NotEqual(ab, SignatureVerifier.ComputeHash(new object[] { "b", "a" }, key, 9));
        Assert.NotEqual(ab, SignatureVerifier.ComputeHash(new object[] { "ab" }, key, 9));
        Assert.NotEqual(ab, SignatureVerifier.ComputeHash(new object[] { "a", "b" }, key, 10));
        // Each null argument throws ArgumentNullException naming its own parameter.
        Assert.Equal("sourceHashData", Assert.Throws<ArgumentNullException>(() => SignatureVerifier.ComputeHash(null, key, 9)).ParamName);
        Assert.Equal("privateKey", Assert.Throws<ArgumentNullException>(() => SignatureVerifier.ComputeHash(new object[0], null, 9)).ParamName);
    }

    static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair RsaKeys()
    {
        var generator = new RsaKeyPairGenerator();
        // BouncyCastle's arguments are the public exponent 65537, the random source, the key size
        // of 1024 bits and the prime certainty of 12.
        generator.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), new SecureRandom(), 1024, 12));
        return generator.GenerateKeyPair();
    }

    static string Armored(Action<Stream> encode)
    {
        var stream = new MemoryStream();
        // The armored stream must be disposed before the bytes are read, so that its closing armor
        // lines are written; MemoryStream.ToArray still works after the stream is closed.
        using (var armored = new ArmoredOutputStream(stream))
        {
            encode(armored);
        }
        return Encoding.ASCII.GetString(stream.ToArray());
    }

    [Fact]
    public void PgpKeyHelper_EncryptThenDecryptGivesOriginal_AndFailuresThrow()
    {
        var pair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, RsaKeys(), DateTime.UtcNow);
        // The ring holds only the master key, and its secret part is protected by the passphrase
        // "pass" with AES-128.
        var ring = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, pair, "test", SymmetricKeyAlgorithmTag.Aes128, "pass".ToCharArray(), true, null, null, new SecureRandom());
        var publicText = Armored(ring.GeneratePublicKeyRing().Encode);
        var secretText = Armored(ring.GenerateSecretKeyRing().Encode);
        // The folder has a fresh GUID name, and the finally block deletes it with everything in
        // it, even when an assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The text includes a non-ASCII character, so the round trip also checks the UTF-8
            // bytes byte for byte.
            var original = Encoding.UTF8.GetBytes("launcher data \u00e4");
            File.WriteAllBytes(Path.Combine(dir, "in"), original);
            PgpKeyHelper.EncryptFile(Path.Combine(dir, "in"), Path.Combine(dir, "out"), PgpKeyHelper.LoadPublicKey(publicText), true, true);
            var encrypted = File.ReadAllBytes(Path.Combine(dir, "out"));
            Assert.Equal(original, PgpKeyHelper.DecryptBytes(encrypted, secretText, "pass"));
            // A wrong passphrase must throw a PgpException or a subclass of it, never return data.
            Assert.ThrowsAny<PgpException>(() => PgpKeyHelper.DecryptBytes(encrypted, secretText, "wrong"));
            Assert.NotNull(PgpKeyHelper.ExtractPrivateKey(secretText, "pass"));

            // A 128-bit RSA key cannot hold the session key, so encryption fails.
            var random = new SecureRandom();
            var modulus = Org.BouncyCastle.Math.BigInteger.ProbablePrime(64, random).Multiply(Org.BouncyCastle.Math.BigInteger.ProbablePrime(64, random));
            var tooSmall = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, new RsaKeyParameters(false, modulus, Org.BouncyCastle.Math.BigInteger.ValueOf(65537)), DateTime.UtcNow);
            Assert.ThrowsAny<PgpException>(() => PgpKeyHelper.EncryptFile(Path.Combine(dir, "in"), Path.Combine(dir, "out2"), tooSmall, true, true));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PgpKeyHelper_RingWithoutEncryptionOrSigningKeyThrows()
    {
        var keys = RsaKeys();
        // An RSA key tagged sign-only cannot encrypt, so reading it as a public key must throw
        // ArgumentException.
        var signOnly = new PgpPublicKey(PublicKeyAlgorithmTag.RsaSign, keys.Public, DateTime.UtcNow).GetEncoded();
        Assert.Throws<ArgumentException>(() => PgpKeyHelper.ReadPublicKey(new MemoryStream(signOnly)));
        var secret = new PgpSecretKey(PgpSignature.PositiveCertification, new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, keys, DateTime.UtcNow), "test", SymmetricKeyAlgorithmTag.Aes128, "pass".ToCharArray(), true, null, null, new SecureRandom()).GetEncoded();
        // The key packet's algorithm byte follows the header, the version and the 4-byte time:
        // marking it encrypt-only leaves the ring without a signing key.
        int header = (secret[0] & 0x40) == 0 ? 1 + (1 << (secret[0] & 3)) : secret[1] < 192 ? 2 : secret[1] < 224 ? 3 : 6;
        // This confirms that the computed offset really lands on the algorithm byte before the
        // byte is overwritten.
        Assert.Equal((byte)PublicKeyAlgorithmTag.RsaGeneral, secret[header + 5]);
        secret[header + 5] = (byte)PublicKeyAlgorithmTag.RsaEncrypt;
        Assert.Throws<ArgumentException>(() => PgpKeyHelper.ReadSecretKey(new MemoryStream(secret)));
    }
}
