/*
 * Read-only view of parsed console arguments, help request and error text.
 */
using JetBrains.Application;

namespace JetBrains.dotTrace.ConsoleProfiler
{
  public interface IOptionParser
  {
    IConsoleApplicationArgs ConsoleArgs { get; }
    bool DisplayHelpAndExit { get; }
    string ErrorText { get; }
  }
}
