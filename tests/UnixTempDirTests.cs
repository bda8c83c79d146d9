using System;
using System.IO;
using JetBrains.Unix.Utils;
using Mono.Unix.Native;
using Xunit;

namespace Tests
{
  [Collection("Console")]
  public class UnixTempDirTests
  {
    private static string CalculateIn(string tempDir)
    {
      var old = Environment.GetEnvironmentVariable("TMPDIR");
      Environment.SetEnvironmentVariable("TMPDIR", tempDir);
      try
      {
        return UnixTempDirUtil.CalculatePerUserTempDir();
      }
      finally
      {
        Environment.SetEnvironmentVariable("TMPDIR", old);
      }
    }

    [Fact]
    public void CreatesOwnerOnlyFolderAndReusesIt()
    {
      var tempDir = ConsoleRun.NewTempDir();
      var dir = CalculateIn(tempDir);
      Assert.Equal(tempDir, Path.GetDirectoryName(dir));
      Assert.EndsWith("-" + Syscall.geteuid() + "-1", dir);
      Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(dir));
      Assert.Equal(dir, CalculateIn(tempDir));
    }

    [Fact]
    public void PassesOverFolderWithOtherMode()
    {
      var tempDir = ConsoleRun.NewTempDir();
      var first = CalculateIn(tempDir);
      File.SetUnixFileMode(first, (UnixFileMode) Convert.ToInt32("755", 8));
      var dir = CalculateIn(tempDir);
      Assert.Equal(first.Substring(0, first.Length - 1) + "2", dir);
      Assert.True(Directory.Exists(dir));
    }

    [Fact]
    public void PassesOverSymbolicLinkToOwnerOnlyFolder()
    {
      var tempDir = ConsoleRun.NewTempDir();
      var first = CalculateIn(tempDir);
      Directory.Delete(first);
      var target = Directory.CreateDirectory(Path.Combine(tempDir, "target"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      File.CreateSymbolicLink(first, target.FullName);
      Assert.Equal(first.Substring(0, first.Length - 1) + "2", CalculateIn(tempDir));
    }
  }
}
