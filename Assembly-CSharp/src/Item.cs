/// <summary>
/// Declares no members, so instances carry only their object identity.
/// </summary>
internal sealed class Item
{
}
