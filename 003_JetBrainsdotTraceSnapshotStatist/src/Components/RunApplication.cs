/*
 * Entry component that reads the parsed command line and calls one SnapshotStatistics operation.
 * It checks its injected dependencies first, then builds a CommandLineParser. If help was
 * requested it logs the help text and stops. Otherwise it selects the operation by the runtime
 * type of ConsoleArgs, inside logger.Catch. A null ConsoleArgs matches none of the type checks, so
 * it ends in the error-and-help branch.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Util;
using JetBrains.DataFlow;

namespace JetBrains.dotTrace.SnapshotStatistics.Components
{
  [UsedImplicitly]
  internal sealed class RunApplication
  {
    [PublicStaticIntMain]
    public static void Main([NotNull] Lifetime lifetime, [NotNull] ICommandLine commandLine, [NotNull] ILogger logger, [NotNull] Impl.SnapshotStatistics snapshotStatistics)
    {
      if (commandLine == null) throw new ArgumentNullException("commandLine");
      if (logger == null) throw new ArgumentNullException("logger");
      if (snapshotStatistics == null) throw new ArgumentNullException("snapshotStatistics");

      var parser = new CommandLineParser(commandLine);

      // Help returns before logger.Catch, so printing help never touches the snapshot.
      if (parser.DisplayHelpAndExit)
      {
        logger.Info(parser.HelpText);
        return;
      }

      logger.Catch(() =>
      {
        var args = parser.ConsoleArgs;

        // Only the statistics report gets the output path and flags; the other three operations
        // are passed only the snapshot path.
        if (args is Arguments.StatisticsArguments)
        {
          var nargs = args as Arguments.StatisticsArguments;
          snapshotStatistics.BuildStatisticsReport(nargs.Snapshot, nargs.Output, nargs.SnapshotAnalysis, nargs.AppdataAnalysis, nargs.TreeAnalysis, nargs.BitsAnalysis);
        }
        else if (args is Arguments.AffinityFailCheckArgument)
        {
          var nargs = args as Arguments.AffinityFailCheckArgument;
          snapshotStatistics.CheckAffinitySwitchingConsistency(nargs.Snapshot);
        }
        else if (args is Arguments.ThreadTimesArgument)
        {
          var nargs = args as Arguments.ThreadTimesArgument;
          snapshotStatistics.ComputeThreadsStatistics(nargs.Snapshot);
        }
        else if (args is Arguments.SectionIntersectionArgument)
        {
          var nargs = args as Arguments.SectionIntersectionArgument;
          snapshotStatistics.AnalyzeCalltreeIntersections(nargs.Snapshot);
        }
        else
        {
          // Reached when the parser rejected the shape of the command line or its key, because
          // ConsoleArgs is then null.
          logger.Error("Error: No option is specified");
          logger.Info(parser.HelpText);
        }
      });
    }
  }
}
