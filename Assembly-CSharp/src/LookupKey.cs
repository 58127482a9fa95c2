/// <summary>
/// Keys with the same name are equal, so they find the same ItemCache entry.
/// </summary>
internal sealed class LookupKey
{
    private readonly string name;

    public LookupKey(string name)
    {
        this.name = name;
    }

    public override bool Equals(object obj)
    {
        LookupKey other = obj as LookupKey;
        return other != null && string.Equals(name, other.name, System.StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
        return name == null ? 0 : name.GetHashCode();
    }
}
