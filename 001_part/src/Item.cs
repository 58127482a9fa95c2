internal sealed class Item
{
}
