/*
 * Starts a profiling session from a parsed XML configuration with no UI and no progress reporting,
 * then blocks until the profiled host reports finished. RunProfiler builds the configuration and
 * launches it. In the subscription callback it routes snapshot and log events to the given
 * IDoneStrategy, and a change of the Finished signal requests a dispatcher shutdown. Every
 * subscription is tied to the injected lifetime, and exceptions thrown by the strategy are logged
 * rather than propagated.
 */
using System;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Application.Progress;
using JetBrains.Threading;

namespace JetBrains.dotTrace.ConsoleProfiler
{
  [ShellComponent]
  public class ConsoleProfilerRunner
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly IThreading myThreading;
    private readonly IHostManager myHostManager;

    public ConsoleProfilerRunner([NotNull] Lifetime lifetime, [NotNull] ILogger logger, [NotNull] IThreading threading, [NotNull] IHostManager hostManager)
    {
      // Only the logger is null-checked; the other dependencies are stored as given.
      if(logger == null) throw new ArgumentNullException("logger");
      myLifetime = lifetime;
      myLogger = logger;
      myThreading = threading;
      myHostManager = hostManager;
    }

    public void RunProfiler(XmlDocument xmlDocument, ConsoleProfilerCommandLineOptions options, IDoneStrategy callback)
    {
      var ui = NoHostUI.Instance;
      // A no-op hook, called once with the subscription so the session runs with nothing shown.
      Action<Lifetime, IHostProfile> showUi = EmptyAction<Lifetime, IHostProfile>.Instance;
      var configuration = CreateProfileConfiguration(xmlDocument, myHostManager);
      IHostProfile hostProfile = LauncherController
        .RunProfiler(configuration, myLifetime, myHostManager, ui, NullProgressIndicator.Instance, delegate (IHostProfileSubscription hostSubscription) {

            // Any change of Finished requests a shutdown of the dispatcher.
            hostSubscription.Finished.Change.Advise_RaisingFront(myLifetime, myThreading.Dispatcher.BeginInvokeShutdown);
            // The strategy call is wrapped, so a failing save is logged instead of being thrown
            // into the profiler's event handling.
            hostSubscription.SnapshotDone.Advise(myLifetime, args => OnSnapshotDone(myThreading.Dispatcher, callback, args));
            hostSubscription.LogDone.Advise(myLifetime, args => OnLogDone(myThreading.Dispatcher, callback, args));
            showUi(myLifetime, hostSubscription);
          });
      // Blocks the calling thread in a dispatcher loop until the host profile is finished.
      hostProfile.WaitForFinished();
    }

    [NotNull]
    private static ProfileConfiguration CreateProfileConfiguration([NotNull] XmlDocument xmlDocument, [NotNull] IHostManager hostManager)
    {
      if (xmlDocument == null) throw new ArgumentNullException("xmlDocument");
      var configuration = new ProfileConfiguration();
      configuration.ReadFromXml(hostManager, xmlDocument.DocumentElement);
      return configuration;
    }

    /// <summary>
    /// Any exception from the strategy, such as DoneStrategy failing to move a snapshot, is passed
    /// to the logger and swallowed.
    /// </summary>
    private void OnSnapshotDone([NotNull] JetDispatcher dispatcher, [NotNull] IDoneStrategy clientStrategy, ResponsibilityEventArgs<SnapshotDoneEventArgs> args)
    {
      if (dispatcher == null) throw new ArgumentNullException("dispatcher");
      if (clientStrategy == null) throw new ArgumentNullException("clientStrategy");
      try
      {
        clientStrategy.OnSnapshotDone(args);
      }
      catch (Exception exception)
      {
        myLogger.LogOuterDataException(exception);
      }
    }

    /// <summary>
    /// Same pattern as OnSnapshotDone, applied to log completion.
    /// </summary>
    private void OnLogDone([NotNull] JetDispatcher dispatcher, [NotNull] IDoneStrategy clientStrategy, ResponsibilityEventArgs<LogDoneEventArgs> args)
    {
      if (dispatcher == null) throw new ArgumentNullException("dispatcher");
      if (clientStrategy == null) throw new ArgumentNullException("clientStrategy");
      try
      {
        clientStrategy.OnLogDone(args);
      }
      catch (Exception exception)
      {
        myLogger.LogOuterDataException(exception);
      }
    }
  }

  internal static class HostProfileExtensions
  {
    /// <summary>
    /// Runs the dispatcher while the inverted Finished property holds, that is until the profile
    /// finishes, with no timeout; the transient lifetime releases the binding afterwards.
    /// </summary>
    public static bool WaitForFinished(this IHostProfile hostProfile)
    {
      using (var transientLifetime = new JetBrains.Common.Util.TransientLifetime())
      {
        return JetDispatcher.Run(PropertyBinding.CreateNot(hostProfile.Finished, transientLifetime), TimeSpan.MaxValue, false);
      }
    }
  }
}
