using System.Drawing;

namespace ZalbeTra.Words;

/// <summary>
/// Stands in for a layout renderer: nothing is laid out, so the bounds are empty.
/// </summary>
public sealed class NodeRendererStub
{
    public RectangleF BoundsInPoints => RectangleF.Empty;
}
