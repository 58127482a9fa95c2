/// <summary>
/// Hidden strings: returns the id in decimal as a placeholder; nothing is decoded.
/// </summary>
public static class StringDecoder
{
    public static string amx(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
