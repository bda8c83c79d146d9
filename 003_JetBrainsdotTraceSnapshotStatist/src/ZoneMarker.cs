/*
 * Declares that components in this namespace require ISnapshotStatisticsEnvZone, the zone that
 * Program activates through InEnvironmentZone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotTrace.SnapshotStatistics.Descriptors;

namespace JetBrains.dotTrace.SnapshotStatistics
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ISnapshotStatisticsEnvZone>
  {
  }
}
