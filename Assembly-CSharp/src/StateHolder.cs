/// <summary>
/// Stores a count, starting at zero, and an enabled flag, starting false, each replaced unchecked
/// by its setter.
/// </summary>
internal sealed class StateHolder
{
    private int _count;
    private bool _enabled;

    public int GetCount()
    {
        return _count;
    }

    public void SetCount(int count)
    {
        _count = count;
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
    }
}
