using A = DocumentFormat.OpenXml.Drawing;
using V = DocumentFormat.OpenXml.Vml;

namespace ZalbeTra.Words;

/// <summary>The image of a shape: its VML image data and/or its DrawingML blip.</summary>
public sealed class ImageData
{
    private readonly V.ImageData _vml;
    private readonly A.Blip _blip;
    private readonly Document _doc;

    internal ImageData(V.ImageData vml, A.Blip blip, Document doc)
    {
        _vml = vml;
        _blip = blip;
        _doc = doc;
    }
}
