namespace ZalbeTra.Words.Loading;

/// <summary>
/// Auto (the default) lets the document detect the format from the stream's content.
/// </summary>
public class LoadOptions
{
    public LoadFormat LoadFormat { get; set; }
}

public class HtmlLoadOptions : LoadOptions
{
    public HtmlLoadOptions() => LoadFormat = LoadFormat.Html;
}
