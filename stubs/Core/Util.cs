// Stand-in for the file-system path, logging, threading, progress and message-box utilities that
// the parts use: paths over System.IO, a console logger, a dispatcher loop and no-op progress.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains
{
  /// <summary>
  /// Parsed arguments of a console program.
  /// </summary>
  public interface IConsoleApplicationArgs
  {
  }
}

namespace JetBrains.Util
{
  /// <summary>
  /// An absolute path; both '/' and '\' separate its parts.
  /// </summary>
  public sealed class FileSystemPath
  {
    public static readonly FileSystemPath Empty = new FileSystemPath(string.Empty);

    private FileSystemPath(string fullPath)
    {
      FullPath = fullPath;
    }

    public static FileSystemPath Parse(string path)
    {
      if (string.IsNullOrEmpty(path))
        return Empty;
      var fullPath = Path.GetFullPath(path.Replace('\\', '/'));
      return new FileSystemPath(fullPath.Length > 1 ? fullPath.TrimEnd('/') : fullPath);
    }

    public string FullPath { get; private set; }

    public bool IsEmpty
    {
      get { return FullPath.Length == 0; }
    }

    public string Name
    {
      get { return Path.GetFileName(FullPath); }
    }

    public FileSystemPath Directory
    {
      get { return IsEmpty ? Empty : Parse(Path.GetDirectoryName(FullPath)); }
    }

    public bool ExistsFile
    {
      get { return File.Exists(FullPath); }
    }

    public bool ExistsDirectory
    {
      get { return System.IO.Directory.Exists(FullPath); }
    }

    public FileSystemPath Combine(string name)
    {
      return Parse(Path.Combine(FullPath, name ?? string.Empty));
    }

    public long GetFileLength()
    {
      return new FileInfo(FullPath).Length;
    }

    public override string ToString()
    {
      return FullPath;
    }
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(FileSystemPath path)
    {
      return path == null || path.IsEmpty;
    }

    public static string QuoteIfNeeded(FileSystemPath path)
    {
      var text = path == null ? string.Empty : path.FullPath;
      return text.IndexOfAny(new[] { ' ', '\t' }) >= 0 ? "\"" + text + "\"" : text;
    }

    public static FileSystemPath GetPath(this Assembly assembly)
    {
      return FileSystemPath.Parse(assembly.Location);
    }
  }

  public static class FileSystemUtil
  {
    public static FileSystemPath GetCurrentDirectory()
    {
      return FileSystemPath.Parse(Environment.CurrentDirectory);
    }
  }

  public static class FileSystemDefinition
  {
    /// <summary>
    /// Creates a fresh empty file with a random name in the folder.
    /// </summary>
    public static FileSystemPath CreateTemporaryFile(FileSystemPath directory, string extension)
    {
      while (true)
      {
        var path = directory.Combine(Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension);
        try
        {
          using (new FileStream(path.FullPath, FileMode.CreateNew))
            return path;
        }
        catch (IOException) when (path.ExistsFile)
        {
        }
      }
    }
  }

  public static class EmptyAction<T1, T2>
  {
    public static readonly Action<T1, T2> Instance = delegate { };
  }

  public enum LoggingLevel
  {
    ERROR,
    INFO
  }

  public interface ILogger
  {
    void LogMessage(LoggingLevel level, string message);
    void LogException(Exception exception);
  }

  /// <summary>
  /// Writes information to the console's output and errors to its error stream; remembers whether
  /// an error was logged.
  /// </summary>
  public class ConsoleLogger : ILogger
  {
    private int myErrorCount;

    public bool HasErrors
    {
      get { return myErrorCount > 0; }
    }

    public void LogMessage(LoggingLevel level, string message)
    {
      if (level != LoggingLevel.ERROR)
      {
        Console.Out.WriteLine(message);
        return;
      }
      Interlocked.Increment(ref myErrorCount);
      Console.Error.WriteLine("ERROR: " + message);
    }

    public void LogException(Exception exception)
    {
      var message = exception.Message;
      for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        message += Environment.NewLine + "  " + inner.Message;
      LogMessage(LoggingLevel.ERROR, message);
    }
  }

  public static class Logger
  {
    public static ILogger Root = new ConsoleLogger();

    public static void LogMessage(string format, params object[] args)
    {
      Root.LogMessage(LoggingLevel.INFO, string.Format(format, args));
    }
  }

  public static class LoggerEx
  {
    public static void Info(this ILogger logger, string message)
    {
      logger.LogMessage(LoggingLevel.INFO, message);
    }

    public static void Error(this ILogger logger, string message)
    {
      logger.LogMessage(LoggingLevel.ERROR, message);
    }

    public static void ErrorOuterWorld(this ILogger logger, string message)
    {
      logger.Error(message);
    }

    public static void LogOuterDataException(this ILogger logger, Exception exception)
    {
      logger.LogException(exception);
    }

    /// <summary>
    /// Runs the action; an exception it throws is logged and swallowed.
    /// </summary>
    public static void Catch(this ILogger logger, Action action)
    {
      try
      {
        action();
      }
      catch (Exception exception)
      {
        logger.LogException(exception);
      }
    }

    public static void CatchAsOuterDataError(this ILogger logger, Action action)
    {
      logger.Catch(action);
    }
  }
}

namespace JetBrains.Util.Logging
{
  public class LogSubconfiguration
  {
    public static readonly LogSubconfiguration Default = new LogSubconfiguration();
  }
}

namespace JetBrains.Profiler.Util
{
  public static class FileSystemPathHelper
  {
    public static FileSystemPath BuildAbsolutePath(string path)
    {
      return string.IsNullOrEmpty(path) ? null : FileSystemPath.Parse(path);
    }

    public static FileSystemPath BuildAbsolutePathFromCommandLine(string path)
    {
      return BuildAbsolutePath(path);
    }
  }
}

namespace JetBrains.Application
{
  public interface IThreading
  {
    JetDispatcher Dispatcher { get; }
  }
}

namespace JetBrains.Threading
{
  /// <summary>
  /// The message loop of the thread that created it.
  /// </summary>
  public class JetDispatcher
  {
    [ThreadStatic] private static JetDispatcher ourCurrent;
    private bool myIsShutDown;

    public JetDispatcher()
    {
      ourCurrent = this;
    }

    public void BeginInvokeShutdown()
    {
      lock (this)
      {
        myIsShutDown = true;
        Monitor.PulseAll(this);
      }
    }

    /// <summary>
    /// Waits on the current thread's dispatcher until the condition turns false, a shutdown comes or
    /// the time-out passes (TimeSpan.MaxValue: none). Returns whether the condition turned false.
    /// </summary>
    public static bool Run(IProperty<bool> condition, TimeSpan timeout, bool throwOnTimeout)
    {
      var dispatcher = ourCurrent ?? new JetDispatcher();
      var deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
      var lifetime = new Lifetime();
      condition.Change.Advise(lifetime, args => { lock (dispatcher) Monitor.PulseAll(dispatcher); });
      try
      {
        lock (dispatcher)
        {
          while (condition.Value && !dispatcher.myIsShutDown)
          {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
              if (throwOnTimeout)
                throw new TimeoutException();
              break;
            }
            Monitor.Wait(dispatcher, left > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : left);
          }
          return !condition.Value;
        }
      }
      finally
      {
        lifetime.Terminate();
      }
    }
  }
}

namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
  }

  public class NullProgressIndicator : IProgressIndicator
  {
    public static readonly NullProgressIndicator Instance = new NullProgressIndicator();
  }
}

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Only the Win32 button-type values of the MB_ flags are defined here, with their Win32 numbers
  /// and the type mask. Win32 also defines icon, default-button and modality flags, which this stub
  /// lacks.
  /// </summary>
  [Flags]
  public enum MessageBoxFlags
  {
    MB_OK = 0,
    MB_OKCANCEL = 1,
    MB_ABORTRETRYIGNORE = 2,
    MB_YESNOCANCEL = 3,
    MB_YESNO = 4,
    MB_RETRYCANCEL = 5,
    MB_CANCELTRYCONTINUE = 6,
    MB_TYPEMASK = 0xF
  }

  /// <summary>
  /// Only IDOK is defined, with its Win32 value. Win32 also defines IDCANCEL, IDABORT, IDRETRY,
  /// IDIGNORE, IDYES and IDNO, which this stub does not define.
  /// </summary>
  public enum DialogBoxCommandId
  {
    IDOK = 1
  }

  public delegate DialogBoxCommandId? MessageBoxHandler(IntPtr owner, string text, string caption, MessageBoxFlags flags);

  /// <summary>
  /// The console has no message boxes: handlers are kept for their lifetime, to be asked before a
  /// box would be shown.
  /// </summary>
  public static class MessageBox
  {
    public static readonly MessageBoxHandlerList MessageBoxHandlers = new MessageBoxHandlerList();
  }

  public class MessageBoxHandlerList
  {
    private readonly List<MessageBoxHandler> myHandlers = new List<MessageBoxHandler>();

    public void Add(Lifetime lifetime, MessageBoxHandler handler)
    {
      lock (myHandlers)
        myHandlers.Add(handler);
      lifetime.Add(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }
  }
}
