/*
 * Callbacks invoked when the profiler has written a snapshot or a log.
 */
using JetBrains.Profiler.Profile;

namespace JetBrains.dotTrace.ConsoleProfiler
{
  public interface IDoneStrategy
  {
    void OnSnapshotDone(ResponsibilityEventArgs<SnapshotDoneEventArgs> args);
    void OnLogDone(ResponsibilityEventArgs<LogDoneEventArgs> args);
  }
}
