/*
 * Describes a parser exposing a help flag, the parsed arguments and error text.
 */
namespace JetBrains.dotTrace.SnapshotStatistics.Components.Arguments
{
  public interface IOptionParser
  {
    bool DisplayHelpAndExit { get; }
    IConsoleApplicationArgs ConsoleArgs { get; }
    string GetErrorText();
  }
}
