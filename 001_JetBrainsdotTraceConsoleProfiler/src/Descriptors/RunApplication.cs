/*
 * Host entry method that parses the arguments, installs automatic answers for message boxes, and
 * then either prints help or runs a profiling session. A session loads the XML config file, builds
 * a DoneStrategy from the snapshot argument and runs the profiler until it finishes. Errors inside
 * the run go to the logger as outer-data errors, and XML parse failures are rewrapped as an
 * invalid-config exception.
 */
using System;
using System.IO;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Profiler.Util;
using JetBrains.Util;

namespace JetBrains.dotTrace.ConsoleProfiler.Descriptors
{
  [UsedImplicitly]
  internal sealed class RunApplication
  {
    [PublicStaticIntMain]
    public static void Main([NotNull] Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ICommandLine commandLine, [NotNull] ConsoleProfilerRunner runner)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (logger == null) throw new ArgumentNullException("logger");
      if (commandLine == null) throw new ArgumentNullException("commandLine");

      var consoleProfilerCommandLineOptions = new ConsoleProfilerCommandLineOptions(commandLine);
      // For the whole lifetime, message boxes are answered without user input: OK-cancel and
      // unlisted types get OK, while retry, abort and yes/no types get null.
      MessageBox.MessageBoxHandlers.Add(lifetime, (owner, text, caption, flags) =>
        {
          switch(flags & MessageBoxFlags.MB_TYPEMASK)
          {
            case MessageBoxFlags.MB_OKCANCEL:
              return DialogBoxCommandId.IDOK;
            case MessageBoxFlags.MB_RETRYCANCEL:
            case MessageBoxFlags.MB_CANCELTRYCONTINUE:
              return null;
            case MessageBoxFlags.MB_ABORTRETRYIGNORE:
              return null;
            case MessageBoxFlags.MB_YESNOCANCEL:
            case MessageBoxFlags.MB_YESNO:
              return null;
            default:
              return DialogBoxCommandId.IDOK;
          }
        });

      // ErrorText is a fixed non-empty string, so the help path always logs the error before the
      // usage text.
      if (consoleProfilerCommandLineOptions.DisplayHelpAndExit)
      {
        if (!string.IsNullOrEmpty(consoleProfilerCommandLineOptions.ErrorText))
          logger.ErrorOuterWorld(consoleProfilerCommandLineOptions.ErrorText);
        logger.LogMessage(LoggingLevel.INFO, consoleProfilerCommandLineOptions.HelpText);
        return;
      }

      logger.CatchAsOuterDataError(() =>
        {
          try
          {
            var xmlConfigurationContent = LoadProfilerConfiguration(consoleProfilerCommandLineOptions.ConfigurationFileName);
            var xmlDocument = new XmlDocument();

            // The whole file is read into memory first and then parsed from a stream.
            using(var memoryStream = new MemoryStream(xmlConfigurationContent))
              xmlDocument.Load(memoryStream);

            // It is created inside the error handler, so a missing snapshot directory is reported
            // like any other error.
            var doneStrategy =
              new DoneStrategy(consoleProfilerCommandLineOptions);

            runner.RunProfiler(xmlDocument, consoleProfilerCommandLineOptions, doneStrategy);
          }
          catch(XmlException exception)
          {
            throw new Exception("Invalid config file format:", exception);
          }
        });
    }

    [NotNull]
    private static byte[] LoadProfilerConfiguration(string configFilename)
    {
      // An empty path throws ArgumentNullException, which the surrounding error handler reports.
      if (string.IsNullOrEmpty(configFilename))
        throw new ArgumentNullException("configFilename");

      return File.ReadAllBytes(configFilename);
    }
  }
}
