/*
 * Abstract base for console argument sets, holding a snapshot path and an output path that only
 * the constructor sets.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  public abstract class BaseArgument : IConsoleApplicationArgs
  {
    protected BaseArgument(FileSystemPath pattern, FileSystemPath output)
    {
      // The pattern parameter becomes the Snapshot path.
      Snapshot = pattern;
      Output = output;
    }

    public FileSystemPath Snapshot { get; private set; }
    public FileSystemPath Output { get; private set; }
  }
}
