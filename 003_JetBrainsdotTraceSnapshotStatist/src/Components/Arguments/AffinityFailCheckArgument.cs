/*
 * Argument type for the affinity-consistency check, carrying only the snapshot and output paths.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  internal class AffinityFailCheckArgument : BaseArgument
  {
    public AffinityFailCheckArgument(FileSystemPath snapshot, FileSystemPath output) : base(snapshot, output) { }
  }
}
