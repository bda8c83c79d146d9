/*
 * Output helpers. StreamWriterWithBreak creates or overwrites a file and appends an HTML "<br/>"
 * to each written line. ProgressWriter redraws a console counter in place. After writing
 * "current/total" it moves the cursor back with the same number of backspaces; for "3/10" that is
 * 4 characters, then 4 backspaces.
 */
using System;
using System.IO;
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Impl
{
  internal class StreamWriterWithBreak : StreamWriter
  {
    public StreamWriterWithBreak(FileSystemPath path) : base(path.FullPath, false)
    {
    }

    public override void WriteLine(String str)
    {
      base.WriteLine(str + "<br/>");
    }

    public override void WriteLine()
    {
      base.WriteLine("<br/>");
    }
  }

  internal class ProgressWriter
  {
    private int _current;
    private readonly int Total;

    public ProgressWriter(int total)
    {
      Total = total;
    }

    public ProgressWriter(string title, int total) : this(total)
    {
      Console.Write(title + " ");
    }

    public void Advance(int step=1)
    {
      _current += step;
      var txt = _current + "/" + Total;
      var backspace = new string ('\b', txt.Length);
      Console.Write(txt + backspace);
    }

    /// <summary>
    /// Moves past the counter so that later console output starts on a fresh line.
    /// </summary>
    public void End()
    {
      Console.WriteLine();
    }
  }
}
