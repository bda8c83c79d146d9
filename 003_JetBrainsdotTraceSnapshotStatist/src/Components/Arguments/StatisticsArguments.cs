/*
 * Argument type for the statistics report: the snapshot and output paths, plus one flag per
 * analysis section that the report builder receives.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  internal class StatisticsArguments : BaseArgument
  {
    public StatisticsArguments(FileSystemPath snapshot, FileSystemPath output) : base(snapshot, output)
    {
    }

    /// <summary>
    /// CommandLineParser sets these four flags, and a single option may turn on several of them at
    /// once.
    /// </summary>
    public bool SnapshotAnalysis { get; set; }
    public bool AppdataAnalysis { get; set; }
    public bool TreeAnalysis { get; set; }
    public bool BitsAnalysis { get; set; }
  }
}
