/*
 * Runs the snapshot statistics program's Main in-process on snapshot text written to a fresh
 * temporary folder. Each test then checks the exit code and searches the console output joined
 * with the HTML report for expected lines. Most expected values can be traced by hand through the
 * HandMade snapshot.
 */
using System.IO;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Runs part 003's jobs through its Program.Main on a hand-made snapshot: three threads in four groups
  /// (thread 3 has two), Fib recursive in thread 1 and single in thread 2, Wait a waiting function with
  /// two nodes in thread 1, GC nodes, a system and a GAC module, and Read, whose Total exceeds its parent's.
  /// </summary>
  [Collection("Console")]
  public class SnapshotStatisticsTests
  {
    private const string HandMade = @"<Snapshot TimeResolution='1000'>
  <Module Path='/opt/app/App.dll'/>
  <Module Path='/usr/lib/dotnet/System.Private.CoreLib.dll'/>
  <Module Path='/win/assembly/GAC_MSIL/System.Xml/System.Xml.dll'/>
  <Function Id='0' Name='[Garbage collection]'/>
  <Function Id='1' Module='0' Name='App.Program.Main' Parameters='string[] args'/>
  <Function Id='2' Module='0' Name='App.Worker.Run'/>
  <Function Id='3' Module='0' Name='App.Worker.Fib' Parameters='int n'/>
  <Function Id='4' Module='1' Name='System.Threading.Monitor.Wait' Parameters='object obj'/>
  <Function Id='5' Module='2' Name='System.Xml.XmlReader.Read'/>
  <Function Id='6' Module='0' Name='App.Worker.Step'/>
  <Function Id='7' Module='0' Name='App.Worker.Poll'/>
  <Thread Id='1'>
    <Call Function='1' Total='1000' Own='100' Calls='1'>
      <Call Function='3' Total='400' Own='100' Calls='1'>
        <Call Function='3' Total='300' Own='300' Calls='2'/>
      </Call>
      <Call Function='4' Total='200' Own='200' Calls='1'/>
      <Call Function='2' Total='300' Own='50' Calls='1'>
        <Call Function='4' Total='100' Own='100' Calls='3'/>
        <Call Function='0' Total='150' Own='150' Calls='1'/>
      </Call>
    </Call>
  </Thread>
  <Thread Id='2'>
    <Call Function='2' Total='500' Own='100' Calls='1'>
      <Call Function='6' Total='100' Own='100' Calls='1'/>
      <Call Function='6' Total='100' Own='100' Calls='1'/>
      <Call Function='6' Total='100' Own='0' Calls='1'>
        <Call Function='5' Total='150' Own='150' Calls='1'/>
      </Call>
      <Call Function='3' Total='50' Own='50' Calls='1'/>
      <Call Function='0' Total='20' Own='20' Calls='1'/>
    </Call>
  </Thread>
  <Thread Id='3'>
    <Call Function='1' Total='100' Own='40' Calls='1'>
      <Call Function='7' Total='30' Own='30' Calls='1'/>
      <Call Function='4' Total='30' Own='30' Calls='1'/>
    </Call>
  </Thread>
  <Thread Id='3'>
    <Call Function='1' Total='80' Own='50' Calls='1'>
      <Call Function='7' Total='30' Own='30' Calls='1'/>
    </Call>
  </Thread>
</Snapshot>";

    /// <summary>
    /// One thread with one childless call whose Own equals its Total, so there is no parent whose
    /// Total a child could exceed.
    /// </summary>
    private const string Consistent = @"<Snapshot TimeResolution='1000'><Module Path='/bin/sleep'/>
  <Function Id='1' Module='0' Name='sleep' Parameters='1'/>
  <Thread Id='7'><Call Function='1' Total='1000' Own='1000' Calls='1'/></Thread></Snapshot>";

    private static (int Code, string Out, string Error) Run(params string[] args)
    {
      return ConsoleRun.Run(JetBrains.dotTrace.SnapshotStatistics.Descriptors.Program.Main, args);
    }

    /// <summary>
    /// Runs the mode on the snapshot text; returns the console output followed by the report, if any.
    /// </summary>
    private static (int Code, string Text, string Error) RunOn(string mode, string snapshotText = HandMade)
    {
      // Each call uses its own folder, so a report left by one run never shows up in another; when
      // a mode writes no report, only console output is searched.
      var dir = ConsoleRun.NewTempDir();
      var snapshot = Path.Combine(dir, "snapshot.xml");
      var report = Path.Combine(dir, "report.html");
      File.WriteAllText(snapshot, snapshotText);
      var result = Run(mode, snapshot, report);
      return (result.Code, result.Out + (File.Exists(report) ? File.ReadAllText(report) : ""), result.Error);
    }

    /// <summary>
    /// /app: thread ids 1, 2 and 3 spread over four Thread elements; /tree: 12 of the 19 Call
    /// elements hold no Call; /base: all 8 Function ids are called across 4 Thread elements; /full:
    /// thread 2's Run has 5 children, the most of any node.
    /// </summary>
    [Theory]
    [InlineData("/snapshot", "<td align=\"right\">15</td><td align=\"right\">3</td><td align=\"right\">12</td>")]
    [InlineData("/app", "Threads/groups: 3/4, merged threads: 1")]
    [InlineData("/tree", "Leaf nodes: 12(63.1%)")]
    [InlineData("/bits", "10 bits: 1<br/>\n9 bits: 4<br/>")]
    [InlineData("/base", "Distinct functions: 8 in 4 snapshot groups")]
    [InlineData("/full", "Max children: 5")]
    public void StatisticsReport(string mode, string expected)
    {
      var result = RunOn(mode);
      Assert.Equal(0, result.Code);
      // Dropping carriage returns lets the "\n" expected for /bits match Windows line endings too.
      Assert.Contains(expected, result.Text.Replace("\r", ""));
    }

    [Fact]
    public void AffinityCheck()
    {
      // In HandMade only Read (Total 150) exceeds its parent Step (Total 100), hence one
      // suspicious node.
      var failed = RunOn("/affinitycheck");
      Assert.Equal(0, failed.Code);
      Assert.Contains("Affinity switching check failed, 1 suspicious nodes identified:", failed.Text);
      Assert.Contains("\tat System.Xml.XmlReader.Read", failed.Text);
      Assert.Contains("Affinity switching check passed", RunOn("/affinitycheck", Consistent).Text);
    }

    [Fact]
    public void ThreadTime()
    {
      var result = RunOn("/threadtime");
      Assert.Equal(0, result.Code);
      // Thread 1: root Main Total 1000; its children 400+200+300 = 900; Own over all seven nodes
      // sums to 1000; Wait nodes 200+100 = 300; GC 150. Thread 2's Own sum 520 exceeds its root's
      // 500 because Read's 150 sits under a Step owning 0.
      Assert.Contains("#1: Root time 1000ms, children tTime 900ms, summary Otime 1000ms, Waiting 300ms, GC 150ms", result.Text);
      Assert.Contains("#2: Root time 500ms, children tTime 370ms, summary Otime 520ms, Waiting 0, GC 20ms", result.Text);
      // The two thread-3 groups have roots 100 and 80; only the line of the second is asserted.
      Assert.Contains("#3: Root time 80ms, children tTime 30ms, summary Otime 80ms, Waiting 0, GC 0", result.Text);
    }

    [Fact]
    public void Intersection()
    {
      var result = RunOn("/intersection");
      Assert.Equal(0, result.Code);
      // Threads 1 and 2 each have one Thread element; thread 3's two elements make the group of
      // cardinality 2.
      Assert.Contains("Thread: 1 is single", result.Text);
      Assert.Contains("Thread: 2 is single", result.Text);
      Assert.Contains("For group X with cardinality 2: union = 5 intersection = 3", result.Text);
    }

    [Theory]
    [InlineData("/h")]
    [InlineData("/?")]
    [InlineData("/help")]
    [InlineData()]
    [InlineData("/unknown", "a.xml", "b.html")]
    public void UsageAndOptionErrors(params string[] args)
    {
      var result = Run(args);
      // The three help switches are the only one-argument cases; the empty InlineData gives no
      // arguments and /unknown comes with two file names, and both of those must exit with 1.
      var isHelp = args.Length == 1;
      Assert.Equal(isHelp ? 0 : 1, result.Code);
      Assert.Contains("Usage: ", result.Out);
      Assert.Contains("/intersection\t", result.Out);
      Assert.Equal(!isHelp, result.Error.Contains("Error: No option is specified"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not a snapshot")]
    public void BadSnapshot(string text)
    {
      var dir = ConsoleRun.NewTempDir();
      var snapshot = Path.Combine(dir, "bad.xml");
      // With null no file is written, so the path names a missing file; otherwise the file holds
      // text that is not XML. Either way the error must name the path.
      if (text != null)
        File.WriteAllText(snapshot, text);
      var result = Run("/threadtime", snapshot, Path.Combine(dir, "out.html"));
      Assert.Equal(1, result.Code);
      Assert.Contains(snapshot, result.Error);
    }

    [Theory]
    [InlineData("/app", "<tr><td align=\"right\">3:</td><td align=\"left\">App.Worker<strong>.Step()</strong>")]
    [InlineData("/app", "Recursive functions: 1<br/>")]
    public void MendedSlips(string mode, string expected)
    {
      // Step appears in three Call elements under Run in thread 2 and has no Parameters attribute;
      // Fib inside Fib in thread 1 is the only Call nested in a Call of the same function.
      Assert.Contains(expected, RunOn(mode).Text.Replace("\r", ""));
    }
  }
}
