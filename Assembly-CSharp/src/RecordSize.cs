/// <summary>
/// Record holding a width and a height through plain getters and setters, and reporting tag 2 from
/// GetTag.
/// </summary>
internal sealed class RecordSize : Record
{
    private int width;
    private int height;

    public RecordSize()
    {
    }

    public int GetWidth()
    {
        return width;
    }

    public void SetWidth(int value)
    {
        width = value;
    }

    public int GetHeight()
    {
        return height;
    }

    public void SetHeight(int value)
    {
        height = value;
    }

    public override byte GetTag()
    {
        return 2;
    }
}
