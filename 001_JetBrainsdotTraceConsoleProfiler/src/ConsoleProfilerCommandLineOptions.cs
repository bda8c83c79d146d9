/*
 * Turns the command line into a config path and a snapshot path, taken from exactly two positional
 * arguments; any other count only sets the help flag and leaves both paths null.
 */
using System.Reflection;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.dotTrace.ConsoleProfiler
{
  public class ConsoleProfilerCommandLineOptions
  {
    public ConsoleProfilerCommandLineOptions(ICommandLine commandLine)
    {
      // Only non-keyed parameters are counted, so keyed switches on the command line never trigger
      // help.
      if (commandLine.NonKeyedParameters.Count != 2)
      {
        DisplayHelpAndExit = true;
        return;
      }

      ConfigurationFileName = commandLine.NonKeyedParameters[0];
      SnapshotFileName = commandLine.NonKeyedParameters[1];
    }

    public string ConfigurationFileName { get; set; }
    public string SnapshotFileName { get; set; }

    public bool DisplayHelpAndExit { get; private set; }
    public string HelpText
    {
      get
      {
        return string.Format("Format:\n{0} <Config file path> <Result snapshot path>\n", typeof(ConsoleProfilerCommandLineOptions).Assembly.GetName().Name);
      }
    }

    public string ErrorText
    {
      get
      {
        return "No valid parameters given";
      }
    }
  }
}
