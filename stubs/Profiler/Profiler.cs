// Stand-in for the profiling engine, which is not rebuilt: it runs the configured program as a
// local process, measures its wall time and writes that run as a snapshot in the plain format of
// shared/snapshot-format.md (one module, one function, one thread).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Profile;
using JetBrains.Util;

namespace JetBrains.Profiler
{
  public interface IHostManager
  {
    Process Start(ProfileConfiguration configuration);
  }

  /// <summary>
  /// Starts the configured program on this machine.
  /// </summary>
  [ShellComponent]
  public class LocalHostManager : IHostManager
  {
    public Process Start(ProfileConfiguration configuration)
    {
      return Process.Start(new ProcessStartInfo(configuration.Executable, configuration.Arguments ?? string.Empty)
        {
          WorkingDirectory = configuration.WorkingDirectory ?? string.Empty,
          UseShellExecute = false
        });
    }
  }

  public class NoHostUI
  {
    public static readonly NoHostUI Instance = new NoHostUI();
  }
}

namespace JetBrains.Profiler.Configuration
{
  public class ProfileConfiguration
  {
    public string Executable { get; private set; }
    public string Arguments { get; private set; }
    public string WorkingDirectory { get; private set; }

    /// <summary>
    /// Reads &lt;Executable&gt;, &lt;Arguments&gt; and &lt;WorkingDirectory&gt; from the element.
    /// </summary>
    public void ReadFromXml(IHostManager hostManager, XmlElement element)
    {
      Executable = ReadChild(element, "Executable");
      Arguments = ReadChild(element, "Arguments");
      WorkingDirectory = ReadChild(element, "WorkingDirectory");
      if (string.IsNullOrEmpty(Executable))
        throw new InvalidDataException("The configuration names no executable");
    }

    private static string ReadChild(XmlElement element, string name)
    {
      var child = element[name];
      return child == null ? null : child.InnerText.Trim();
    }
  }
}

namespace JetBrains.Profiler.Profile
{
  public interface IHostProfile
  {
    IProperty<bool> Finished { get; }
  }

  public interface IHostProfileSubscription : IHostProfile
  {
    ISignal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> SnapshotDone { get; }
    ISignal<ResponsibilityEventArgs<LogDoneEventArgs>> LogDone { get; }
  }

  /// <summary>
  /// Event data that one handler may take responsibility for.
  /// </summary>
  public class ResponsibilityEventArgs<T>
  {
    private readonly T myArgs;

    public ResponsibilityEventArgs(T args)
    {
      myArgs = args;
    }

    public bool IsTaken { get; private set; }

    public T Take()
    {
      IsTaken = true;
      return myArgs;
    }
  }

  public class SnapshotIdentity
  {
    public SnapshotIdentity(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }

    public string ToLog()
    {
      return string.Format(" snapshot='{0}'", Name);
    }
  }

  public class SnapshotDoneEventArgs
  {
    public SnapshotDoneEventArgs(FileSystemPath indexFile, SnapshotIdentity snapshotIdentity)
    {
      IndexFile = indexFile;
      SnapshotIdentity = snapshotIdentity;
    }

    public FileSystemPath IndexFile { get; private set; }
    public SnapshotIdentity SnapshotIdentity { get; private set; }
  }

  public class LogDoneEventArgs
  {
  }
}

namespace JetBrains.Profiler.Launcher
{
  public static class LauncherController
  {
    /// <summary>
    /// Hands the subscription to the callback, starts the program and, when it ends, writes the run
    /// as a snapshot, raises SnapshotDone and sets Finished.
    /// </summary>
    public static IHostProfile RunProfiler(ProfileConfiguration configuration, Lifetime lifetime, IHostManager hostManager, NoHostUI ui,
      IProgressIndicator progress, Action<IHostProfileSubscription> subscribe)
    {
      var profile = new HostProfile();
      subscribe(profile);
      var stopwatch = Stopwatch.StartNew();
      var process = hostManager.Start(configuration);
      new Thread(() =>
        {
          try
          {
            process.WaitForExit();
            var ticks = stopwatch.Elapsed.Ticks;
            var file = FileSystemPath.Parse(Path.GetTempFileName());
            new XElement("Snapshot", new XAttribute("TimeResolution", TimeSpan.TicksPerSecond),
              new XElement("Module", new XAttribute("Path", Path.GetFullPath(configuration.Executable))),
              new XElement("Function", new XAttribute("Id", 1), new XAttribute("Module", 0),
                new XAttribute("Name", Path.GetFileName(configuration.Executable)), new XAttribute("Parameters", configuration.Arguments ?? string.Empty)),
              new XElement("Thread", new XAttribute("Id", process.Id),
                new XElement("Call", new XAttribute("Function", 1), new XAttribute("Total", ticks), new XAttribute("Own", ticks), new XAttribute("Calls", 1))))
              .Save(file.FullPath);
            var args = new ResponsibilityEventArgs<SnapshotDoneEventArgs>(new SnapshotDoneEventArgs(file, new SnapshotIdentity(Path.GetFileName(configuration.Executable))));
            profile.SnapshotDone.Fire(args);
            if (!args.IsTaken)
              File.Delete(file.FullPath);
          }
          finally
          {
            profile.Finished.Value = true;
          }
        }) { IsBackground = true }.Start();
      return profile;
    }

    private class HostProfile : IHostProfileSubscription
    {
      private readonly IProperty<bool> myFinished = new Property<bool>(false);
      private readonly ISignal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> mySnapshotDone = new Signal<ResponsibilityEventArgs<SnapshotDoneEventArgs>>();
      private readonly ISignal<ResponsibilityEventArgs<LogDoneEventArgs>> myLogDone = new Signal<ResponsibilityEventArgs<LogDoneEventArgs>>();

      public IProperty<bool> Finished
      {
        get { return myFinished; }
      }

      public ISignal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> SnapshotDone
      {
        get { return mySnapshotDone; }
      }

      public ISignal<ResponsibilityEventArgs<LogDoneEventArgs>> LogDone
      {
        get { return myLogDone; }
      }
    }
  }
}

namespace JetBrains.Profiler.Snapshot.Storage
{
  public static class SnapshotUtil
  {
    /// <summary>
    /// Moves the snapshot file onto the target, replacing a file there.
    /// </summary>
    public static void Move(IProgressIndicator progress, FileSystemPath source, FileSystemPath target)
    {
      File.Move(source.FullPath, target.FullPath, true);
    }
  }
}
