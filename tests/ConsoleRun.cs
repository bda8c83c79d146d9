/*
 * Helpers for the console tests: a collection with parallel runs turned off, a runner that
 * captures Main's console output, and a maker of fresh temporary folders.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Console.SetOut and SetError change process-wide state, so tests that redirect them must not
  /// run in parallel.
  /// </summary>
  [CollectionDefinition("Console", DisableParallelization = true)]
  public class ConsoleCollection
  {
  }

  /// <summary>
  /// Runs a program's Main as a user would, with the console's output and error captured.
  /// </summary>
  public static class ConsoleRun
  {
    public static (int Code, string Out, string Error) Run(Func<string[], int> main, params string[] args)
    {
      var oldOut = Console.Out;
      var oldError = Console.Error;
      var output = new StringWriter();
      var error = new StringWriter();
      Console.SetOut(output);
      Console.SetError(error);
      try
      {
        var code = main(args);
        return (code, output.ToString(), error.ToString());
      }
      finally
      {
        Console.SetOut(oldOut);
        Console.SetError(oldError);
      }
    }

    public static string NewTempDir()
    {
      var dir = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }
  }
}
