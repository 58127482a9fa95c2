/// <summary>
/// Returns one CacheEntry per key, creating it on first request; GetOrCreate locks a private object
/// so concurrent callers share one lazily built dictionary and one entry for each key.
/// </summary>
internal sealed class ItemCache
{
	private System.Collections.Generic.Dictionary<LookupKey, CacheEntry> entries;

	private object syncRoot = new object();

	public ItemCache()
	{
	}

	internal CacheEntry GetOrCreate(LookupKey key)
	{
		if (key == null)
		{
			throw new System.ArgumentNullException();
		}
		object lockObject = syncRoot;
		System.Threading.Monitor.Enter(lockObject);
		try
		{
			// The dictionary is created inside the lock, so two first callers cannot each build
			// their own.
			if (entries == null)
			{
				entries = new System.Collections.Generic.Dictionary<LookupKey, CacheEntry>();
			}
			CacheEntry value;
			if (!entries.TryGetValue(key, out value))
			{
				value = new CacheEntry(key);
				entries[key] = value;
			}
			return value;
		}
		finally
		{
			System.Threading.Monitor.Exit(lockObject);
		}
	}
}
