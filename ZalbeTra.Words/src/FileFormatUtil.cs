using System.Text;

namespace ZalbeTra.Words;

public sealed class FileFormatInfo
{
    internal FileFormatInfo(LoadFormat format) => LoadFormat = format;
    public LoadFormat LoadFormat { get; }
}

public static class FileFormatUtil
{
    /// <summary>
    /// Docx for a zip package, Rtf for text starting {\rtf, Html for text starting with an HTML
    /// tag, else Unknown. Reads the head of the stream and puts the position back.
    /// </summary>
    public static FileFormatInfo DetectFileFormat(Stream stream)
    {
        long pos = stream.Position;
        var head = new byte[1024];
        int n = stream.Read(head, 0, head.Length);
        stream.Position = pos;
        if (n >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4)
            return new(LoadFormat.Docx);
        var text = Encoding.UTF8.GetString(head, 0, n).TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\0');
        if (text.StartsWith(@"{\rtf", StringComparison.Ordinal))
            return new(LoadFormat.Rtf);
        if (System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^<(!doctype\s+html|html|head|body|meta|table|div|p|span|h[1-6]|b|i|u|br)[\s>/]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return new(LoadFormat.Html);
        return new(LoadFormat.Unknown);
    }
}
