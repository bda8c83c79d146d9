namespace JetBrains.dotTrace.ConsoleProfiler.Descriptors
{
  /// <summary>
  /// The environment zone of the console profiler; its zone marker requires it.
  /// </summary>
  public interface IConsoleProfilerEnvZone
  {
  }
}
