/*
 * Runs the console profiler's Main in-process through ConsoleRun on a config that starts
 * /bin/sleep with argument 0.2. Each test then checks the exit code, the console text and the
 * snapshot XML that was saved. Configs and targets all live in the test's own temporary folder.
 * The Console collection keeps these tests from running alongside others that also swap the
 * process-wide console writers.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ConsoleProfilerProgram = JetBrains.dotTrace.ConsoleProfiler.Descriptors.Program;

namespace Tests
{
  [Collection("Console")]
  public class ConsoleProfilerTests
  {
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh folder; nothing
    /// here deletes it.
    /// </summary>
    private readonly string myDir = ConsoleRun.NewTempDir();

    private string WriteConfig(string content)
    {
      var path = Path.Combine(myDir, "config.xml");
      File.WriteAllText(path, content);
      return path;
    }

    private string SleepConfig()
    {
      return WriteConfig("<Configuration><Executable>/bin/sleep</Executable><Arguments>0.2</Arguments><WorkingDirectory>.</WorkingDirectory></Configuration>");
    }

    [Fact]
    public void ProfilesProgramIntoSnapshot()
    {
      var target = Path.Combine(myDir, "run1.snapshot");
      var run = ConsoleRun.Run(ConsoleProfilerProgram.Main, SleepConfig(), target);
      Assert.Equal(0, run.Code);
      Assert.StartsWith("Console Profiler", run.Out);
      var snapshot = XElement.Load(target);
      Assert.Equal("/bin/sleep", snapshot.Element("Module").Attribute("Path").Value);
      Assert.Equal("sleep", snapshot.Element("Function").Attribute("Name").Value);
      var call = snapshot.Element("Thread").Element("Call");
      // Total divided by TimeResolution gives seconds, e.g. Total 250 at resolution 1000 is 0.25
      // s; the lower bound 0.2 is the sleep length.
      var seconds = (double) call.Attribute("Total") / (double) snapshot.Attribute("TimeResolution");
      Assert.InRange(seconds, 0.2, 10);
      Assert.Equal("1", call.Attribute("Calls").Value);
    }

    [Fact]
    public void WrongParameterCountPrintsUsage()
    {
      var run = ConsoleRun.Run(ConsoleProfilerProgram.Main, SleepConfig());
      Assert.Equal(1, run.Code);
      Assert.Contains("No valid parameters given", run.Error);
      Assert.Contains("Format:", run.Out);
    }

    [Theory]
    [InlineData("out/", "out")]
    [InlineData("out/named.snapshot", "out/named.snapshot")]
    public void SavesIntoFolderOrUnderName(string target, string expected)
    {
      Directory.CreateDirectory(Path.Combine(myDir, "out"));
      // With "out/" the path ends in a separator, so only the single file count in out is checked;
      // with "out/named.snapshot" the saved file must have exactly that path.
      var run = ConsoleRun.Run(ConsoleProfilerProgram.Main, SleepConfig(), Path.Combine(myDir, target));
      Assert.Equal(0, run.Code);
      var saved = Directory.GetFiles(Path.Combine(myDir, "out")).Single();
      if (expected != "out")
        Assert.Equal(Path.Combine(myDir, expected), saved);
      Assert.Equal("Snapshot", XElement.Load(saved).Name.LocalName);
    }

    [Theory]
    [InlineData("exists", "File already exists")]
    [InlineData("missing/", "missing doesn't exist")]
    [InlineData("missing/.", "missing doesn't exist")]
    [InlineData("missing/sub/..", "missing doesn't exist")]
    [InlineData("notxml", "Invalid config file format:")]
    [InlineData("noconfig", "noconfig.xml")]
    public void ReportsMistakes(string mistake, string expected)
    {
      var config = mistake == "notxml" ? WriteConfig("not xml") : mistake == "noconfig" ? Path.Combine(myDir, "noconfig.xml") : SleepConfig();
      // Mistakes starting with missing aim into a folder that was never created, also through "."
      // and ".." segments; all other cases target old.snapshot, which the next line creates.
      var target = Path.Combine(myDir, mistake.StartsWith("missing") ? mistake : "old.snapshot");
      File.WriteAllText(Path.Combine(myDir, "old.snapshot"), "old");
      var run = ConsoleRun.Run(ConsoleProfilerProgram.Main, config, target);
      Assert.Equal(1, run.Code);
      Assert.Contains(expected, run.Error);
      // No failing run may overwrite the file that already existed.
      Assert.Equal("old", File.ReadAllText(Path.Combine(myDir, "old.snapshot")));
    }
  }
}
