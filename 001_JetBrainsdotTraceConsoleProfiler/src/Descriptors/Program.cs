/*
 * Boots the console host. It configures a console engine with packages from the executing
 * assembly's folder, the console profiler environment zone, a greeting built from the entry
 * assembly's version properties and an exit-code mix-in, then runs it. The process returns the
 * mix-in's code if nonzero, else 1 when the start verdict has errors, else 0.
 */
using System;
using System.Reflection;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Common.Util.Shell;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Util.Logging;

namespace JetBrains.dotTrace.ConsoleProfiler.Descriptors
{
  public static class Program
  {
    [STAThread]
    public static int Main(string[] args)
    {
      ConsoleHelpers.ExitCodeMixIn exitCodeMixIn = new ConsoleHelpers.ExitCodeMixIn();
      ProductCanBeStartedVerdict productCanBeStartedVerdict
        = JetHost.New
                 .OnConsoleEngine(args)
                 .OnPackagesInFlatFolder(Lazy.Of(() => new ProductBinariesDirArtifact(Assembly.GetExecutingAssembly().GetPath().Directory)))
                 .Hosted(HostInfo.CreateForCurrentWave("ConsoleProfiler"), LogSubconfiguration.Default)
                 .InEnvironmentZone<IConsoleProfilerEnvZone>()
                 .CustomConsoleGreeting(() =>
                   {
                     // The entry assembly can be null, so this assembly is used instead.
                     var productAssembly = Assembly.GetEntryAssembly() ?? typeof(Program).Assembly;
                     return String.Format("Console Profiler {0} build {1} Copyright (C) 2011-2015 Example Vendor Ltd.",
                       productAssembly.GetAssemblyCustomBuildProperty_WaveMarketingName(),
                       productAssembly.GetAssemblyCustomBuildProperty_SemanticVersion());
                   })
                 .CustomAdd(exitCodeMixIn)
                 .CreateAndRun();

      // A nonzero code set through the mix-in takes precedence over the start verdict.
      if (exitCodeMixIn.ExitCode != 0)
        return exitCodeMixIn.ExitCode;

      return productCanBeStartedVerdict.IsWithErrors()
        ? 1
        : 0;
    }
  }
}
