/*
 * Declares an empty interface that has no members and is used only as a type.
 */
namespace JetBrains.dotTrace.SnapshotStatistics.Descriptors
{
  public interface ISnapshotStatisticsEnvZone
  {
  }
}
