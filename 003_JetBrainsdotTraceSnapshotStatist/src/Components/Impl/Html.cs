/*
 * Writes raw HTML fragments to a StreamWriter: page wrappers, headings and tables. Callers must
 * open and close tables themselves. The row helpers use Write rather than WriteLine, so a whole
 * table's rows stay on one text line until TableEnd emits a newline. Arguments are inserted
 * verbatim, with no escaping.
 */
using System.IO;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Impl
{
  public static class Html
  {
    public static void WriteHeader(StreamWriter output)
    {
      output.WriteLine("<html>");
    }
    public static void WriteFooter(StreamWriter output)
    {
      output.WriteLine("</html>");
    }
    public static void WriteTitle(StreamWriter output, string text)
    {
      output.WriteLine("<h1>{0}</h1>", text);
    }
    public static void WriteSubtitle(StreamWriter output, string text)
    {
      output.WriteLine("<h2>{0}</h2>", text);
    }
    public static void WriteSubtitle3(StreamWriter output, string text)
    {
      output.WriteLine("<h3>{0}</h3>", text);
    }
    /// <summary>
    /// A border of 0 leaves out the attribute entirely, so "&lt;table&gt;" is written, while 2
    /// gives "&lt;table border="2"&gt;".
    /// </summary>
    public static void TableStart(StreamWriter output, int border=0)
    {
      if (border == 0)
        output.WriteLine("<table>");
      else
        output.WriteLine("<table border=\"{0}\">", border);
    }
    /// <summary>
    /// The first header cell is right-aligned and the rest are left-aligned, matching the alignment
    /// TableRowAligned uses for data rows.
    /// </summary>
    public static void TableRowHeader(StreamWriter output, params string[] args)
    {
      output.Write("<tr>");
      var first = true;
      foreach (var arg in args)
      {
        var align = first ? "right" : "left";
        output.Write("<th align=\"" + align + "\">" + arg + "</th>");

        first = false;
      }
      output.Write("</tr>");

    }
    /// <summary>
    /// Every cell is right-aligned, which suits rows of numbers.
    /// </summary>
    public static void TableRow(StreamWriter output, params string[] args)
    {
      output.Write("<tr>");
      foreach (var arg in args)
      {
        output.Write("<td align=\"right\">" + arg + "</td>");
      }
      output.Write("</tr>");
    }
    public static void TableRowAligned(StreamWriter output, params string[] args)
    {
      output.Write("<tr>");
      var first = true;
      foreach (var arg in args)
      {
        var align = first ? "right" : "left";
        output.Write("<td align=\"" + align + "\">" + arg + "</td>");

        first = false;
      }
      output.Write("</tr>");
    }
    public static void TableEnd(StreamWriter output)
    {
      output.WriteLine("</table>");
    }
  }
}
