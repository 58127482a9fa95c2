/// <summary>
/// One type modifier: Kind 0 array (of Rank), 1 pointer, 2 by-ref.
/// </summary>
internal sealed class TypeSpecPart
{
    public int Kind;
    public int Rank;
}
