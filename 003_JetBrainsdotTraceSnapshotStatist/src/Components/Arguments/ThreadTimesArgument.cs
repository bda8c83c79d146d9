/*
 * Argument type for the thread-time distribution, carrying only the snapshot and output paths.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  internal class ThreadTimesArgument : BaseArgument
  {
    public ThreadTimesArgument(FileSystemPath snapshot, FileSystemPath output) : base(snapshot, output) {}
  }
}
