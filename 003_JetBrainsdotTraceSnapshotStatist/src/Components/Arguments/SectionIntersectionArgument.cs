/*
 * Argument type for the section-intersection analysis, holding only the snapshot and output paths
 * from the command line.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  internal class SectionIntersectionArgument : BaseArgument
  {
    public SectionIntersectionArgument(FileSystemPath snapshot, FileSystemPath output) : base(snapshot, output) {}
  }
}
