/// <summary>
/// An RSA key: its modulus and its (public or private) exponent.
/// </summary>
internal sealed class KeyInfo
{
    private readonly bool isPrivate;
    private readonly KeyParams modulus;
    private readonly KeyParams exponent;

    public KeyInfo(bool isPrivate, KeyParams modulus, KeyParams exponent)
    {
        this.isPrivate = isPrivate;
        this.modulus = modulus;
        this.exponent = exponent;
    }

    public KeyParams GetModulus()
    {
        return modulus;
    }

    public KeyParams GetExponent()
    {
        return exponent;
    }
}
