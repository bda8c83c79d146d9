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
      ConsoleHelpers.ExitCodeMixIn exitCodeMixIn = new ConsoleHelpers.ExitCodeMixIn();
      ProductCanBeStartedVerdict verdict = JetHostItems.CreateAndRun(JetHostItems.CustomAdd(WindowsApplicationHost.CustomConsoleGreeting(WindowsApplicationHost.InEnvironmentZone<ISnapshotStatisticsEnvZone>(WindowsApplicationHost.Hosted(WindowsApplicationHost.OnPackagesInFlatFolder(WindowsApplicationHost.OnConsoleEngine(JetHost.New, args), Lazy.Of((Func<ProductBinariesDirArtifact>) (() => new ProductBinariesDirArtifact(FileSystemPathEx.GetPath(Assembly.GetExecutingAssembly()).Directory))), null, null), HostInfo.CreateForCurrentWave("SnapshotStatistics"))), () =>
      {
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof (Program).Assembly;
        return string.Format("Snapshot Statistics {0} build {1} Copyright (C) 2011-2015 Sample Vendor Ltd.", assembly.GetAssemblyCustomBuildProperty_WaveMarketingName(), assembly.GetAssemblyCustomBuildProperty_SemanticVersion());
      }), exitCodeMixIn));
      if (exitCodeMixIn.ExitCode != 0)
        return exitCodeMixIn.ExitCode;
      if (!ProductCanBeStartedVerdictEx.IsWithErrors(verdict))
        return 0;
      return 1;
    }
  }
}
