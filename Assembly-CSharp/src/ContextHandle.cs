/// <summary>
/// A handle over the shared ContextStore; ResourceLoader.GetContext returns a new one each call.
/// </summary>
internal sealed class ContextHandle
{
    private readonly ContextStore store;

    public ContextHandle(ContextStore store)
    {
        this.store = store;
    }
}
