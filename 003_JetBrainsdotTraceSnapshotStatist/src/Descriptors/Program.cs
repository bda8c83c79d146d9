/*
 * Process entry point that starts the JetBrains application host in console mode. It loads
 * packages from the executable's own folder and activates the ISnapshotStatisticsEnvZone zone,
 * which lets RunApplication run. A mix-in collects any explicit exit code. The process result is
 * that code if it is nonzero, otherwise 0 for a clean start verdict and 1 if the verdict has
 * errors.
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

namespace JetBrains.dotTrace.SnapshotStatistics.Descriptors
{
  public static class Program
  {
    [STAThread]
    public static int Main(string[] args)
    {
      // Registered through CustomAdd so the hosted components can set the exit code that Main
      // checks after CreateAndRun returns.
      ConsoleHelpers.ExitCodeMixIn exitCodeMixIn = new ConsoleHelpers.ExitCodeMixIn();
      ProductCanBeStartedVerdict verdict
        = JetHost.New
                 .OnConsoleEngine(args)
                 .OnPackagesInFlatFolder(Lazy.Of(() => new ProductBinariesDirArtifact(Assembly.GetExecutingAssembly().GetPath().Directory)))
                 .Hosted(HostInfo.CreateForCurrentWave("SnapshotStatistics"))
                 .InEnvironmentZone<ISnapshotStatisticsEnvZone>()
                 .CustomConsoleGreeting(() =>
                   {
                     // GetEntryAssembly can return null, for example when the code is loaded by an
                     // unmanaged host, so the assembly holding Program is used instead.
                     Assembly assembly = Assembly.GetEntryAssembly() ?? typeof (Program).Assembly;
                     return string.Format("Snapshot Statistics {0} build {1} Copyright (C) 2011-2015 Sample Vendor Ltd.", assembly.GetAssemblyCustomBuildProperty_WaveMarketingName(), assembly.GetAssemblyCustomBuildProperty_SemanticVersion());
                   })
                 .CustomAdd(exitCodeMixIn)
                 .CreateAndRun();
      // An exit code set explicitly takes precedence over the host's start verdict.
      if (exitCodeMixIn.ExitCode != 0)
        return exitCodeMixIn.ExitCode;
      if (!verdict.IsWithErrors())
        return 0;
      return 1;
    }
  }
}
