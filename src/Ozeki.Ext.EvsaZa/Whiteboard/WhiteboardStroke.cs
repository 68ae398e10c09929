namespace Ozeki.Ext.EvsaZa.Whiteboard;

/// <summary>
/// RenderPng multiplies X by image width and Y by image height.
/// </summary>
public sealed class WhiteboardPoint
{
    public float X { get; set; }
    public float Y { get; set; }
}

public sealed class WhiteboardStroke
{
    public string Color { get; set; } = "#FFFF0000";
    public float Width { get; set; } = 3;
    public bool Erase { get; set; }
    public List<WhiteboardPoint> Points { get; set; } = new ();
}
