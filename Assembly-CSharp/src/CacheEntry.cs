/// <summary>
/// Wraps one LookupKey, kept private and fixed at construction.
/// </summary>
internal sealed class CacheEntry
{
    private readonly LookupKey key;

    public CacheEntry(LookupKey key)
    {
        this.key = key;
    }
}
