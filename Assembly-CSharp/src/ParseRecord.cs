/// <summary>
/// Holds text, two flags, an item array and two indices, with both indices starting at -1 instead
/// of 0.
/// </summary>
internal sealed class ParseRecord : Record
{
    private string text;
    private bool firstFlag;
    private bool secondFlag;
    private Item[] items;
    private int firstIndex;
    private int secondIndex;

    public ParseRecord()
    {
        firstIndex = -1;
        secondIndex = -1;
    }
}
