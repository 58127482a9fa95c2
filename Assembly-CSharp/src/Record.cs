internal abstract class Record
{
    /// <summary>
    /// The record's tag; 0 unless a subclass overrides it.
    /// </summary>
    public virtual byte GetTag()
    {
        return 0;
    }
}
