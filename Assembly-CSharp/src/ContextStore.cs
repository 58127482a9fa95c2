/// <summary>
/// The shared store behind ResourceLoader.GetContext; it holds nothing, as the embedded resource is
/// not decoded.
/// </summary>
internal sealed class ContextStore
{
    public ContextStore()
    {
    }
}
