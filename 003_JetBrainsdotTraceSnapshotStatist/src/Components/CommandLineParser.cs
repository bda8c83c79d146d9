/*
 * Turns the command line into a help request or one typed argument object, all of it inside the
 * constructor. A help key wins over everything else. Otherwise the line must hold exactly two
 * positional paths and exactly one key. That key picks one of the four computations, and for
 * statistics it also picks which sections to run. When the input is malformed or the key is
 * unknown, ConsoleArgs stays null and DisplayHelpAndExit stays false, and RunApplication reports
 * that as a missing option.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Util;
using JetBrains.Profiler.Util;
using JetBrains.Application;
using JetBrains.dotTrace.SnapshotStatistics.Components.Arguments;

namespace JetBrains.dotTrace.SnapshotStatistics.Components
{
  internal class CommandLineParser
  {
    /// <summary>
    /// Statistics covers every section-flag option, and each of the other three values maps to its
    /// own argument type in the switch below.
    /// </summary>
    private enum Computations { Statistics, AffinityCheck, ThreadTimes, SectionIntersection }
    private Computations Mode { get; set; }
    private readonly IConsoleApplicationArgs myConsoleArgs;
    private readonly Boolean myIsSnapshotAnalysis;
    private readonly Boolean myIsApplicationAnalysis;
    private readonly Boolean myIsTreeAnalysis;
    private readonly Boolean myIsBitsCompactionAnalysis;

    /// <summary>
    /// Computed once, when the type is initialised, from the running process's main module file
    /// name with the extension removed. It is used only in the usage line of HelpText.
    /// </summary>
    private static readonly string ExecutableName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);

    public CommandLineParser(ICommandLine commandLine)
    {
      // The help keys are checked before the shape check, so "/?" combined with any other
      // parameters still shows help.
      if (commandLine.IsKeyDefined("h", false) ||
          commandLine.IsKeyDefined("help", false) ||
          commandLine.IsKeyDefined("?", false))
      {
        DisplayHelpAndExit = true;
        return;
      }
        
      // Exactly two positional values (the input snapshot, then the output file) and exactly one
      // key are required. For example, "/full a.dtp b.html" passes, while a bare "a.dtp b.html"
      // returns here with no arguments set.
      if (!((commandLine.NonKeyedParameters.Count == 2) && 
            (commandLine.Keys.Count == 1)))
        return;

      // This is set before the key chain because the six section keys only set flags and rely on
      // Mode already being Statistics.
      Mode = Computations.Statistics;

      // Only one key can be present at this point, so the order of this chain only decides which
      // branch handles that key. "/full" sets the snapshot, application and tree flags and leaves
      // bits off.
      if (commandLine.IsKeyDefined("base", false))
        myIsSnapshotAnalysis = myIsApplicationAnalysis = true;
      else if (commandLine.IsKeyDefined("full", false))
        myIsSnapshotAnalysis = myIsApplicationAnalysis = myIsTreeAnalysis = true;
      else if (commandLine.IsKeyDefined("snapshot", false))
        myIsSnapshotAnalysis = true;
      else if (commandLine.IsKeyDefined("app", false))
        myIsApplicationAnalysis = true;
      else if (commandLine.IsKeyDefined("tree", false))
        myIsTreeAnalysis = true;
      else if (commandLine.IsKeyDefined("bits", false))
        myIsBitsCompactionAnalysis = true;
      else if (commandLine.IsKeyDefined("affinitycheck", false))
        Mode = Computations.AffinityCheck;
      else if (commandLine.IsKeyDefined("threadtime", false))
        Mode = Computations.ThreadTimes;
      else if (commandLine.IsKeyDefined("intersection", false))
        Mode = Computations.SectionIntersection;
      else
        return;

      // Position matters: the first positional value is the snapshot and the second is the output.
      var snapshot = FileSystemPathHelper.BuildAbsolutePath(commandLine.NonKeyedParameters[0]);
      var output = FileSystemPathHelper.BuildAbsolutePath(commandLine.NonKeyedParameters[1]);

      // Every Mode value set above has a case, so the default branch cannot be reached with the
      // current enum.
      switch (Mode)
      {
      case Computations.Statistics:
          myConsoleArgs = new StatisticsArguments(snapshot, output)
          {
            SnapshotAnalysis = myIsSnapshotAnalysis,
            AppdataAnalysis = myIsApplicationAnalysis,
            TreeAnalysis = myIsTreeAnalysis,
            BitsAnalysis = myIsBitsCompactionAnalysis
          };
          break;
      case Computations.AffinityCheck:
          myConsoleArgs = new AffinityFailCheckArgument(snapshot, output);
          break;
      case Computations.ThreadTimes:
          myConsoleArgs = new ThreadTimesArgument(snapshot, output);
          break;
      case Computations.SectionIntersection:
          myConsoleArgs = new SectionIntersectionArgument(snapshot, output);
          break;
      default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// The text is built on each read, and RunApplication logs it both when help is requested and
    /// when no arguments were produced.
    /// </summary>
    public string HelpText
    {
      get
      {
        return
          "\nUsage: " + ExecutableName + " <input snapshot> <output data file>\n" +
          "Available options: \n" +
          "/h, /?, /help\tDisplay help\n" +
          "\n" +
          "/base\t\t\tPerform basic steps including \"Snapshot structure\" and \"Application data\" analysis. This is a default mode when no option is given\n" +
          "\n" +
          "/full\t\t\tPerform all steps including \"Snapshot structure\", \"Application data\", \"Tree structure\" and \"Module calltree\" analysis\n" +
          "\n" +
          "/snapshot\t\tSnapshot structure analysis. Compute: (1) section size and %, (2) headers # and structure\n" +
          "\n" +
          "/app\t\t\tApplication data analysis. Compute: (1) modules # and their characteristics, (2) threads # and structure\n" +
          "\n" +
          "/tree\t\t\tTree structure analysis. Compute: (1) leaf nodes #, (2) children distribution, (3) top F with max children, (4) distribution of children by level, (5) distribution of nodes by level\n" +
          "\n" +
          "/bits\t\t\tAnalysis of bits amount necessary for storing counters information: Total time, Own time and Calls count\n" +
          "/affinitycheck\tCheck the affinity switching consistency. When different CPU cores have non-identical time counters switching an application execution between them leads to the inconsistent time stamps in the snapshot. As a consequence, timing in the child can be greater than in its parent. We check this case in the snapshot\n" +
          "\n" +
          "/threadtime\t\tCompute distribution of time spent in usercode/GC/waiting-functions. \"Waiting function\" is defined in terms of a list of method signatures stored in the dotTrace.\n" +
          "/intersection\tCompute a degree of intersection between different sections for the same thread\n";
      }
    }

    /// <summary>
    /// True only when a help key was found, in which case the constructor returns early and
    /// ConsoleArgs is null.
    /// </summary>
    public Boolean DisplayHelpAndExit
    {
      get;
      private set;
    }

    /// <summary>
    /// Null whenever the input failed the shape check or used an unrecognised key.
    /// </summary>
    public IConsoleApplicationArgs ConsoleArgs
    {
      get
      {
        return myConsoleArgs;
      }
    }
  }
}
