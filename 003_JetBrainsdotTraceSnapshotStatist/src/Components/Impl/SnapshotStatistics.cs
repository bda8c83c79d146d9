/*
 * Collects structural statistics from a profiler performance snapshot and writes them to the
 * console and to an HTML report. Each public entry point goes through ProcessSnapshot, which opens
 * the file with the injected snapshot manager, runs a callback on the resulting
 * PerformanceSnapshot and closes it again. The snapshot's section groups (call tree, header index,
 * header data and header singles) are walked group by group, and groups that share one call-tree
 * section id are treated as one thread. Per-function instance counts, recursion flags, per-module
 * totals and suspicious nodes live in instance fields: the analysis methods fill them, the
 * reporting code reads them back, and nothing ever clears them, so results accumulate over calls
 * on the same instance. mySysModules is set when a snapshot is opened, so every method that sorts
 * functions into system and user must run inside ProcessSnapshot.
 */
namespace JetBrains.dotTrace.SnapshotStatistics.Components.Impl
{
#region

  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.Components;
  using JetBrains.Common.Util;
  using JetBrains.Common.Util.Metadata;
  using JetBrains.Common.Util.SignatureTree;
  using JetBrains.dotTrace.Snapshot.Performance.Interface.Section;
  using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTree;
  using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeader;
  using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex;
  using JetBrains.dotTrace.SnapShotApi;
  using JetBrains.dotTrace.SnapShotApi.Components;
  using JetBrains.dotTrace.SnapShotApi.Nodes;
  using JetBrains.dotTrace.SnapShotApi.Performance;
  using JetBrains.dotTrace.SnapShotApi.Signatures;
  using JetBrains.dotTrace.SnapshotsManagement;
  using JetBrains.Profiler.Snapshot.Interface.Section;
  using JetBrains.Profiler.Snapshot.Interface.Section.Metadata;
  using JetBrains.Profiler.Snapshot.Legacy.Section;
  using JetBrains.Util;

#endregion

  [ShellComponent]
  public class SnapshotStatistics
  {
    /// <summary>
    /// Call-tree nodes whose total time exceeds their parent's, appended by CheckSubTree and
    /// printed by CheckAffinitySwitchingConsistency; the list is never emptied, so a later check on
    /// the same instance also reports nodes found earlier.
    /// </summary>
    private readonly List<CallTreeSectionNode> reasonNodes = new List<CallTreeSectionNode>();
    /// <summary>
    /// Row limit for the "Top N" tables; GetTopByInstanceList and GetTopByInstanceUser can still
    /// return more when several functions share the last instance count reached.
    /// </summary>
    private const int cTopCount = 20;

    private readonly ISnapshotManager mySnapshotManager;
    /// <summary>
    /// Function id to the number of call-tree nodes (instances) seen for it, summed over every
    /// group passed to AnalyzeMethodsInGroup; header entries add their NodesCount, single entries
    /// add 1.
    /// </summary>
    private readonly Dictionary<FunctionId, uint>  myFuncInstances = new Dictionary<FunctionId, uint>();
    /// <summary>
    /// Function id to whether any of its headers reported recursion; once true it stays true
    /// because AnalyzeMethodsInGroup ORs new flags in, and single entries only add false where no
    /// value exists yet.
    /// </summary>
    private readonly Dictionary<FunctionId, bool>  myFuncRecursion = new Dictionary<FunctionId, bool>();

    /// <summary>
    /// Assembly name to the instance count of system functions from that assembly, filled only when
    /// the function-to-assembly map gives a non-empty name.
    /// </summary>
    private readonly Dictionary<string, uint> mySysModulesDistrib = new Dictionary<string, uint>();
    /// <summary>
    /// Fetched with TryGetComponent on every open; the system/user classification in
    /// AnalyzeModules, ComputeSystemFunctions, AnalyzeMethodsInGroup, GetTopByInstanceUser and
    /// AnalyzeSubTree reads it.
    /// </summary>
    private SystemModulesSnapshotComponent mySysModules;
    /// <summary>
    /// Set only by ComputeThreadsStatistics, before any ComputeThreadTimes call reads it.
    /// </summary>
    private EventWaitingFunctionsManager myEventFunctions;

    public SnapshotStatistics([NotNull] ISnapshotManager snapshotManager)
    {
      if (snapshotManager == null)
      {
        throw new ArgumentNullException("snapshotManager");
      }
      mySnapshotManager = snapshotManager;
    }

    /// <summary>
    /// For each call-tree section id, reports either that a single group uses it or, when several
    /// do, compares the summed instances of those groups with the node count of their merged tree
    /// (see AnalyzeGroupsIntersection).
    /// </summary>
    public void AnalyzeCalltreeIntersections( FileSystemPath sshotFileName )
    {
      ProcessSnapshot(sshotFileName,
                      host =>
                      {
                        // Groups are bucketed by call-tree section id; a bucket with more than one
                        // group means the same thread's tree is split over several groups.
                        OneToListMap<uint, SectionGroup> sectionPerThread = new OneToListMap<uint, SectionGroup>();
                        foreach (var group in host.RawSnapshot.Groups)
                        {
                          sectionPerThread.AddValue(group.CallTreeSection.Id, group);
                        }
                        foreach (var key in sectionPerThread.Keys)
                        {
                          OneToListMap<uint, SectionGroup>.ValueCollection sections = sectionPerThread[key];
                          // A section id used by one group has nothing to merge, so it is only
                          // reported.
                          if (sections.Count == 1)
                          {
                            Console.WriteLine("Thread: {0} is single", sections.First().CallTreeSection.Id);
                          }
                          else
                          {
                            AnalyzeGroupsIntersection( host, sections );
                          }
                        }
                      });
    }

    /// <summary>
    /// Prints two numbers for groups that share one section id: "union", the sum of each group's
    /// instance count taken from its headers, and "intersection", the node count that ProcessRoot
    /// derives by overlaying the groups' trees.
    /// </summary>
    private void AnalyzeGroupsIntersection( PerformanceSnapshot host, OneToListMap<uint, SectionGroup>.ValueCollection groups )
    {
      var starts = new List<CallTreeSectionNode>();
      groups.ForEach(group =>
                       {
                         var startNode = host.LoadFunctionNode(group.CallTreeSection.Root);
                         starts.Add(startNode);
                       });
      var totalSum = 0u;
      // Every function id maps to null so that the sysModConvert lookups in AnalyzeMethodsInGroup
      // find a key, while the null value keeps these groups out of mySysModulesDistrib; the call
      // still adds to myFuncInstances and myFuncRecursion.
      var methods = host.GetFunctionIDs().ToDictionary(id => id, id => (string) null);
      foreach (SectionGroup group in groups )
      {
        uint totalInstances, userInstances;
        AnalyzeMethodsInGroup(group, out totalInstances, out userInstances, methods);
        // Each group's own instance count is added, so a node path present in several groups is
        // counted once per group.
        totalSum += totalInstances;
      }
      var intersection = ProcessRoot( host, starts );
      Console.WriteLine("For group X with cardinality {2}: union = {0} intersection = {1}", totalSum, intersection, starts.Count);
    }

    /// <summary>
    /// Counts the nodes of the tree formed by overlaying several call trees and merging nodes that
    /// have the same function id at the same path. With more than one start the merged node itself
    /// counts 1, then the children of all starts are grouped by function id and each group is
    /// merged recursively. Example: starts with children {A, B} and {A, C} give 1 + ProcessRoot([A,
    /// A]) + ProcessRoot([B]) + ProcessRoot([C]).
    /// </summary>
    private uint ProcessRoot(PerformanceSnapshot host, ICollection<CallTreeSectionNode> starts)
    {
      var result = 0u;
      if (starts.Count == 1)
      {
        // With one tree left there is nothing to merge, so its subtree count comes straight from
        // host.CalcNodesUnderTheRoot.
        result = (uint) host.CalcNodesUnderTheRoot( starts.First() );
      }
      else
      {
        // Starts at 1 for the merged node that stands for all the starts.
        result = 1;
        var distrib = new OneToListMap<FunctionId, CallTreeSectionNode>();
        foreach (var node in starts )
        {
          foreach (var child in host.GetChildren(node))
          {
            distrib.Add(child.FuId, child);
          }
        }
        foreach ( var key in distrib.Keys )
        {
          result += ProcessRoot(host, distrib[key]);
        }
      }
      return result;
    }

    /// <summary>
    /// Walks every group's call tree from its root, collects each node whose TotalTime is greater
    /// than its parent's TotalTime, then prints the function names of those nodes or a pass
    /// message.
    /// </summary>
    public void CheckAffinitySwitchingConsistency( FileSystemPath snapshot )
    {
      ProcessSnapshot(snapshot,
                      host =>
                      {
                        var sectionGroups = host.RawSnapshot.Groups;
                        foreach (var group in sectionGroups)
                        {
                          var rootOffset = group.CallTreeSection.Root;
                          var rootNode = host.LoadFunctionNode(rootOffset);
                          CheckSubTree(host, rootNode);
                        }
                        if ( reasonNodes.Count > 0 )
                        {
                          Console.WriteLine("\nAffinity switching check failed, {0} suspicious nodes identified:", reasonNodes.Count);
                          foreach (var node in reasonNodes)
                          {
                            var sig = host.GetSignature(node.FuId);
                            Console.WriteLine("\tat " + sig.FunctionName);
                          }
                        }
                        else
                        {
                          Console.WriteLine("\nAffinity switching check passed");
                        }
                      });
    }

    private void CheckSubTree(PerformanceSnapshot host, CallTreeSectionNode root)
    {
      var children = host.GetChildren(root).ToArray();
      foreach (var child in children)
      {
        // A child is compared with its direct parent only; recursion continues into flagged
        // children too, so one subtree can add several nodes.
        if (child.TotalTime > root.TotalTime) reasonNodes.Add(child);
        CheckSubTree(host, child);
      }
    }

    /// <summary>
    /// The four flags switch report sections on independently of each other; the HTML output goes
    /// to outputPath and is closed after the footer is written.
    /// </summary>
    public void BuildStatisticsReport(FileSystemPath sshotFileName, FileSystemPath outputPath, bool snapshot, bool appData, bool tree, bool countersInBits)
    {
      ProcessSnapshot(sshotFileName, 
                      sshot =>
                      {
                        // CollectStatistics takes a StreamWriter, so StreamWriterWithBreak must
                        // convert to one; the using declaration disposes the writer even if
                        // collection throws, while the explicit Close ends it on the normal path.
                        using var writer = new StreamWriterWithBreak(outputPath);
                        Html.WriteHeader(writer);
                        CollectStatistics(sshot, writer, snapshot, appData, tree, countersInBits);
                        Html.WriteFooter(writer);
                        writer.Close();
                      });
    }

    #region Snapshot Access
    /// <summary>
    /// The open happens before the try, so a failed open does not reach Close; once the snapshot is
    /// open, Close runs even if the action throws.
    /// </summary>
    private void ProcessSnapshot(FileSystemPath fileName, Action<PerformanceSnapshot> snapshotAction)
    {
      var snapshot = OpenSnapshotCore(fileName);
      try
      {
        snapshotAction(snapshot);
      }
      finally
      {
        CloseSnapshotCore();
      }
    }

    /// <summary>
    /// Opens through the manager and takes its current snapshot, which must be a
    /// PerformanceSnapshot: another type makes the cast throw InvalidCastException, and a null
    /// value is turned into a NullReferenceException here.
    /// </summary>
    private PerformanceSnapshot OpenSnapshotCore(FileSystemPath fileName)
    {
      mySnapshotManager.Open(fileName, null, null);
      var snapshot = (PerformanceSnapshot)mySnapshotManager.CurrentSnapshot.Value;
      if (snapshot == null)
      {
        throw new NullReferenceException();
      }
      // Refreshed on each open so that system-module checks refer to the snapshot now loaded.
      mySysModules = snapshot.ComponentContainer.TryGetComponent<SystemModulesSnapshotComponent>();
      return snapshot;
    }

    private void CloseSnapshotCore()
    {
      mySnapshotManager.Close();
    }
    #endregion

    #region Analitics
    /// <summary>
    /// Runs the selected sections in a fixed order. The tree section needs total and user instance
    /// counts: with appData they come out of AnalyzeMethods, otherwise CollectData computes them
    /// here. countersInBits does not depend on the other flags.
    /// </summary>
    private void CollectStatistics( PerformanceSnapshot host, StreamWriter writer, bool snapshot, bool appData, bool tree, bool countersInBits)
    {
      // Both totals stay 0 unless the appData or tree path fills them.
      uint totalInstances = 0;
      uint totalUserInstances = 0;
      if ( snapshot )
      {
        Console.WriteLine("\nSNAPSHOT STRUCTURE ANALYSIS");
        Html.WriteTitle(writer, "SNAPSHOT STRUCTURE ANALYSIS");
        AnalyzeSectionSummary(host, writer);
        AnalyzeHeaders(host, writer);
      }
      if ( appData )
      {
        Console.WriteLine("\nAPPLICATION STRUCTURE ANALYSIS");
        Html.WriteTitle(writer, "APPLICATION STRUCTURE ANALYSIS");
        AnalyzeModules(host, writer);
        AnalyzeThreads(host, writer);
        var namespaceTree = BuildNamespaceTree(host);
        AnalyzeMethods(host, writer, namespaceTree, out totalInstances, out totalUserInstances);
        AnalyzeCallsAndInstancesRatio(host, totalInstances, writer);
      }
      if ( tree )
      {
        if ( !appData )
        {
          // Same function-id-to-assembly map that AnalyzeMethods builds from the namespace-tree
          // leaves; AnalyzeMethodsInGroup needs it for every function id it meets.
          var sysModulesConvert = new Dictionary<FunctionId, string>();
          var namespaceTree = BuildNamespaceTree(host);
          namespaceTree.Root.Dfs(root => root.Children, node =>
                                              {
                                                if (node.IsLeaf)
                                                {
                                                  sysModulesConvert[node.MethodViewData.Id] = node.MethodViewData.AssemblyName;
                                                }
                                              });
          // Running CollectData on this path also adds to myFuncInstances, myFuncRecursion and
          // mySysModulesDistrib, exactly as the appData path does.
          CollectData(host.RawSnapshot.Groups, sysModulesConvert, out totalInstances, out totalUserInstances);
        }
        AnalyzeTree(host, totalInstances, totalUserInstances, writer);
      }
      if ( countersInBits )
      {
        AnalyzeBitsForCounters(host, writer);
      }
    }

    /// <summary>
    /// Gets the namespace tree by running the snapshot's FullNamespaceTreeProviderTask component
    /// with NullExecutionController.Instance.
    /// </summary>
    private static ISnapshotNamespaceTree BuildNamespaceTree(PerformanceSnapshot host)
    {
      var task = host.ComponentContainer.GetComponent<FullNamespaceTreeProviderTask>();
      return task.CalculateData(NullExecutionController.Instance);
    }

    /// <summary>
    /// Sums the byte sizes of each section kind over all groups and shows each sum next to its
    /// share of the index file length. Example: a 50,000,000-byte file holding 20,000,000 bytes of
    /// call tree shows "50M" and "20m(40%)".
    /// </summary>
    private void AnalyzeSectionSummary(PerformanceSnapshot host, StreamWriter writer)
    {
      long headerIndexSumSize = 0;
      long headerDataSumSize = 0;
      long headerSinglesSumSize = 0;
      long callTreeSumSize = 0;
      var metadataSize = host.RawSnapshot.MetadataSection.Size;
      // Percentages use this index file length, and the "Snapshot" cell shows it in whole millions
      // of bytes.
      var filelength = host.IndexFile.GetFileLength();
      foreach ( var group in host.RawSnapshot.Groups)
      {
        callTreeSumSize += group.CallTreeSection.Size;
        headerDataSumSize += group.HeaderDataSection.Size;
        headerIndexSumSize += group.HeaderIndexSection.Size;
        headerSinglesSumSize += group.HeaderSinglesSection.Size;
      }
      Html.TableStart(writer, 1);
      Html.TableRowHeader(writer, new[]
                                    {
                                      "Snapshot",
                                      "Calltree",
                                      "Headers",
                                      "HeaderIndex",
                                      "HeaderSingles",
                                      "Metadata",
                                    });
      Html.TableRow(writer, new[]
                              {
                                filelength / 1000000 + "M",
                                FormatVol(callTreeSumSize) + ParPercent(callTreeSumSize, filelength),
                                FormatVol(headerDataSumSize) + ParPercent(headerDataSumSize, filelength),
                                FormatVol(headerIndexSumSize) + ParPercent(headerIndexSumSize, filelength),
                                FormatVol(headerSinglesSumSize) + ParPercent(headerSinglesSumSize, filelength),
                                FormatVol(metadataSize) + ParPercent(metadataSize, filelength),
                              });
      Html.TableEnd(writer);
    }

    /// <summary>
    /// Computes statistics about snapshot headers.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="writer"></param>
    private void AnalyzeHeaders(PerformanceSnapshot host, StreamWriter writer)
    {
      // Reports header counts from host statistics, then a histogram of the value
      // host.GetFunctionProfile returns for each function, sorted by that value. Each bucket
      // prints as value:functions and gets a percentage of FunctionsCount only when the integer
      // percentage is at least 1; for example 3 of 1000 functions gives 0, so no percentage is
      // shown.
      Html.WriteSubtitle(writer, "Headers");
      Html.TableStart(writer, 1);
      Html.TableRowHeader(writer, new[]
                                    {
                                      "Headers total",
                                      "Normal headers",
                                      "Optimized headers"
                                    });
      Html.TableRow(writer, new[]
                              {
                                Num(host.StatTotalHeaders + host.StatTotalOptHeaders),
                                Num(host.StatTotalHeaders),
                                Num(host.StatTotalOptHeaders)
                              });
      writer.WriteLine("  Max function presence: " + Num(host.StatMaximalHeaderCount) + " headers");
      Html.TableEnd(writer);

      Html.WriteSubtitle3(writer, "Distribution #function per header");
      // Progress advances in steps of 100, so up to 99 trailing functions are never reported to
      // it.
      var pw = new ProgressWriter("Distribution function/header:", host.GetFunctionIDs().Count());
      var totalCount = 0;
      var dict = new Dictionary<int, int>();
      foreach (var id in host.GetFunctionIDs())
      {
        var cnt = host.GetFunctionProfile(id);
        int val;
        dict.TryGetValue(cnt, out val);
        dict[cnt] = ++val;
        totalCount++;
        if ((totalCount % 100) == 0)
          pw.Advance(100);
      }
      // Keys are sorted ascending so the histogram reads from the smallest value to the largest.
      var keyAsArray = dict.Keys.AsArray();
      keyAsArray.Sort((x, y) => x.CompareTo(y));
      foreach (var key in keyAsArray)
      {
        var val = dict[key]*100/host.FunctionsCount;
        if ( val > 0 )
        {
          writer.Write("{0}:{1}({2}%)   ", key, dict[key], val);
        }
        else
        {
          writer.Write("{0}:{1}   ", key, dict[key]);
        }
      }
      writer.WriteLine();
      Console.WriteLine();
    }

    /// <summary>
    /// Information about system modules in the application
    /// </summary>
    /// <param name="host"></param>
    /// <param name="writer"></param>
    private void AnalyzeModules(PerformanceSnapshot host, StreamWriter writer)
    {
      // Module counts come from the module path section; the user count is ModulesCount minus the
      // system count, and GAC modules are counted separately without being subtracted.
      var data = ((ModulePathSection) host.RawSnapshot.ModulePathSection).Modules;
      var systemCount = (uint)data.Count(moduleIndex => mySysModules.IsSystemModule(moduleIndex));
      var systemGacCount = (uint)data.Count(moduleIndex => mySysModules.IsSystemGacModule(moduleIndex));
      var userCount = (uint) host.ModulesCount - systemCount;
      Html.TableStart(writer, 1);
      Html.TableRowHeader(writer, new[]
                                    {
                                      "Modules total",
                                      "System modules",
                                      "GAC modules",
                                      "User modules"
                                    });
      Html.TableRow(writer, new[]
                              {
                                host.ModulesCount.ToString(),
                                systemCount + ParPercent(systemCount, (uint)host.ModulesCount),
                                systemGacCount + ParPercent(systemGacCount, (uint)host.ModulesCount),
                                userCount + ParPercent(userCount, (uint)host.ModulesCount),
                              });
      Html.TableEnd(writer);
    }

    private void AnalyzeThreads(PerformanceSnapshot host, StreamWriter writer)
    {
      // Section id is treated as the thread id, as in AnalyzeCalltreeIntersections; a thread
      // counts as merged when several groups share its id.
      var nodesPerThread = new OneToListMap<uint, SectionGroup>();
      host.RawSnapshot.Groups.ForEach(group => nodesPerThread.AddValue(group.CallTreeSection.Id, group));
      var mergedThreadsCount = nodesPerThread.Keys.Count(key => nodesPerThread[key].Count > 1);
      writer.WriteLine("Threads/groups: {0}/{1}, merged threads: {2}", nodesPerThread.Count,
                       host.RawSnapshot.Groups.Length, mergedThreadsCount);
      // Each pair holds a thread's total node count (the sum of its groups' cardinalities) and its
      // id, sorted by count descending for the table.
      var cont = new List<Pair<int, uint>>();
      foreach (uint threadId in nodesPerThread.Keys)
      {
        var total = ComputeSectionCardinalityIndices(nodesPerThread[threadId]).Sum();
        cont.Add(new Pair<int, uint>(total, threadId));
      }
      cont.Sort((pair, pair1) => -pair.First.CompareTo(pair1.First));
      writer.WriteLine("Distributions of call nodes per thread:");
      Html.TableStart(writer, 1);
      foreach (var pair in cont)
      {
        var thread = pair.Second;
        // Per-group counts are computed again here and printed only when the thread has several
        // groups; single-group threads get a two-column row. Example: groups with 1200 and 300
        // nodes give a total of 1500 followed by both values.
        var sectionCardinalityIndices = ComputeSectionCardinalityIndices(nodesPerThread[thread]);
        var cardString = string.Empty;
        if (sectionCardinalityIndices.Count() > 1)
        {
          foreach (var cardinality in sectionCardinalityIndices)
          {
            cardString += Num(cardinality) + "&nbsp&nbsp";
          }
        }
        if ( cardString == string.Empty )
          Html.TableRow(writer, new[] { "Thread #" + thread.ToString("###"), Num(pair.First) });
        else
          Html.TableRow(writer, new[] { "Thread #" + thread.ToString("###"), Num(pair.First), cardString });
      }
      Html.TableEnd(writer);
    }

    /// <summary>
    /// A group's cardinality is the number of call-tree nodes it indexes: the NodesCount of every
    /// header in the header index plus one for each entry in the singles section.
    /// </summary>
    private IEnumerable<int> ComputeSectionCardinalityIndices(OneToListMap<uint, SectionGroup>.ValueCollection groups)
    {
      var indices = new List<int>();
      foreach (SectionGroup group in groups)
      {
        var index = 0;
        foreach (var entry in group.HeaderIndexSection.Entries)
        {
          var header = group.HeaderDataSection[entry.Key, entry.Value.HeaderOffset, entry.Value.Flags];
          index += (int)header.NodesCount;
        }
        index += group.HeaderSinglesSection.Entries.Count();
        indices.Add(index);
      }
      return indices;
    }

    /// <summary>
    /// Computes kinds of system functions both by function count and by function instance count.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="func2Asm">mapping from functionId to the assembly</param>
    /// <param name="systemFunctions">total number of system functions</param>
    /// <param name="systemInstances">total number of system function instances</param>
    /// <param name="mscrolibFunctions">system functions from .Net Framework</param>
    /// <param name="mscrolibInstances">total number of system function instances from .Net Framework</param>
    /// <param name="windowsBaseFunctions">system functions from "WindowsBase"</param>
    /// <param name="windowsBaseInstances">total number of system function instances from "WindowsBase"</param>
    private void ComputeSystemFunctions(PerformanceSnapshot host, Dictionary<FunctionId, string>  func2Asm, out uint systemFunctions, out uint systemGacFunctions,
                                                                                                           out uint systemInstances, out uint systemGacInstances,
                                                                                                           out uint mscrolibFunctions, out uint mscrolibInstances,
                                                                                                           out uint windowsBaseFunctions, out uint windowsBaseInstances )
    {
      // Function and instance counts are gathered in two passes: the first goes over all snapshot
      // function ids and uses mySysModules, the second goes over func2Asm and matches substrings
      // of the assembly name. The categories are not exclusive; a function can count as both
      // system and GAC, or as both mscorlib and WindowsBase if its assembly name holds both
      // strings.
      mscrolibFunctions = systemGacFunctions = systemFunctions = 0u;
      mscrolibInstances = systemGacInstances = systemInstances = 0u;
      windowsBaseFunctions = 0u;
      windowsBaseInstances = 0u;
      var ids = host.GetFunctionIDs();
      foreach (var fId in ids)
      {                   
        if (mySysModules.IsSystemFunction(fId))
        {
          ++systemFunctions;
          // Instances are counted by asking the host for the nodes of fId under the all-threads
          // root, one query per matching function, so the cost of this loop grows with the number
          // of functions.
          systemInstances += (uint) host.CalcNodesUnderTheRoot(host.RootNodeAllThreads, fId, false);
        }
        if ( mySysModules.IsSystemGacFunction(fId) )
        {
          ++systemGacFunctions;
          systemGacInstances += (uint) host.CalcNodesUnderTheRoot( host.RootNodeAllThreads, fId, false );
        }
      }
      foreach (var fId in func2Asm.Keys)
      {
        if ( func2Asm.ContainsKey(fId) && func2Asm[fId] != null && func2Asm[fId].Contains("mscorlib"))
        {
          ++mscrolibFunctions;
          mscrolibInstances += (uint) host.CalcNodesUnderTheRoot( host.RootNodeAllThreads, fId, false );
        }
        if (func2Asm.ContainsKey(fId) && func2Asm[fId] != null && func2Asm[fId].Contains("WindowsBase"))
        {
          ++windowsBaseFunctions;
          windowsBaseInstances += (uint) host.CalcNodesUnderTheRoot( host.RootNodeAllThreads, fId, false ); 
        }
      }
    }

    /// <summary>
    /// Builds the function-to-assembly map from the namespace-tree leaves, fills the shared
    /// per-function dictionaries through CollectData, then writes function and instance breakdowns,
    /// an instance-count histogram, top-function tables and the top system modules. The two out
    /// totals go on to AnalyzeCallsAndInstancesRatio and AnalyzeTree.
    /// </summary>
    private void AnalyzeMethods( PerformanceSnapshot host, StreamWriter writer,ISnapshotNamespaceTree tree,out uint totalFuncInstances, out uint totalUserFuncInstances)
    {
      Console.WriteLine("\nMETHODS ANALYSIS");
      //Collect data
      var func2Asm = new Dictionary<FunctionId, string>();
      // Every function id that appears in a group's entries must be a leaf here, otherwise the
      // Dictionary indexer in AnalyzeMethodsInGroup throws KeyNotFoundException.
      tree.Root.Dfs(root => root.Children, node =>
                                             {
                                               if (node.IsLeaf)
                                               {
                                                 func2Asm[node.MethodViewData.Id] = node.MethodViewData.AssemblyName;
                                               }
                                             });
      var sectionGroups = host.RawSnapshot.Groups;
      CollectData( sectionGroups, func2Asm, out totalFuncInstances, out totalUserFuncInstances );
      var recursiveCount = myFuncRecursion.Values.Count(val => val);
      uint systemFunctions, systemGacFunctions;
      uint systemInstances, systemGacInstances;
      uint mscrolibFunctions, mscrolibInstances;
      uint windowsBaseFunctions, windowsBaseInstances;
      // The "System" instance cell is total minus user from the header scan, whereas the GAC,
      // mscorlib and WindowsBase instance cells come from the node queries in
      // ComputeSystemFunctions.
      var systemModulesInstances = totalFuncInstances - totalUserFuncInstances;
      ComputeSystemFunctions(host, func2Asm, out systemFunctions, out systemGacFunctions, 
                              out systemInstances, out systemGacInstances, 
                              out mscrolibFunctions, out mscrolibInstances,
                              out windowsBaseFunctions, out windowsBaseInstances);
      // System functions are counted over all snapshot function ids, so userFunctions is whatever
      // remains of FunctionsCount.
      var userFunctions = (uint)host.FunctionsCount - systemFunctions;
      // write data to console and stream
      Html.WriteTitle(writer, ("METHODS ANALYSIS"));
      writer.WriteLine("Distinct functions: " + Num(host.FunctionsCount) + " in " + sectionGroups.Length + " snapshot groups");
      writer.WriteLine("Recursive functions: " + Num(recursiveCount));
      // Distribution between functions 
      Html.TableStart(writer, 1);
      Html.TableRowHeader(writer, new[]
                                    {
                                      "&nbsp",
                                      "Total",
                                      "User",
                                      "System",
                                      "Gac",
                                      "Mscorlib",
                                      "WindowsBase",
                                    });
      Html.TableRow(writer, new[]
                              {
                                "Functions", Num(host.FunctionsCount),
                                Num(userFunctions) + "&nbsp" + ParPercent(userFunctions, (uint) host.FunctionsCount),
                                Num(systemFunctions) + "&nbsp" + ParPercent(systemFunctions, (uint) host.FunctionsCount),
                                Num(systemGacFunctions) + "&nbsp" + ParPercent(systemGacFunctions, (uint) host.FunctionsCount),
                                Num(mscrolibFunctions) + "&nbsp" + ParPercent(mscrolibFunctions, (uint) host.FunctionsCount),
                                Num(windowsBaseFunctions) + "&nbsp" + ParPercent(windowsBaseFunctions, (uint) host.FunctionsCount)
                              });
      Html.TableRow(writer, new[]
                              {
                                "Instances", Num(totalFuncInstances),
                                Num(totalUserFuncInstances) + "&nbsp" + ParPercent(totalUserFuncInstances, totalFuncInstances),
                                Num(systemModulesInstances) + "&nbsp" + ParPercent(systemModulesInstances, totalFuncInstances),
                                Num(systemGacInstances) + "&nbsp" + ParPercent(systemGacInstances, totalFuncInstances),
                                Num(mscrolibInstances) + "&nbsp" + ParPercent(mscrolibInstances, totalFuncInstances),
                                Num(windowsBaseInstances) + "&nbsp" + ParPercent(windowsBaseInstances, totalFuncInstances),
                              });
      Html.TableEnd(writer);
      // Creating stats: distribution among instances
      var instanceDistrib = new Dictionary<int, int>();
      foreach (var id in myFuncInstances.Keys)
      {
        var val = (int) myFuncInstances[id];
        int cnt;
        instanceDistrib.TryGetValue(val, out cnt);
        instanceDistrib[val] = ++cnt;
      }
      var instances = instanceDistrib.Keys.AsArray();
      instances.Sort((x, y) => x.CompareTo(y));
      // Sums key times frequency, which is the total instance count, then divides by the number of
      // distinct keys: with {1:2, 5:1} that is (2 + 5) / 2 = 3. An empty histogram makes this
      // integer division throw DivideByZeroException.
      long median = 0;
      foreach (var keyInstances in instanceDistrib.Keys)
      {
        median += keyInstances*instanceDistrib[keyInstances];
      }
      median /= instanceDistrib.Count;
      Html.WriteSubtitle3(writer, "Distribution of function instances");
      writer.WriteLine("  Median: " + median);
      // A line break follows every 10 entries; the modulo already wraps the counter to 0, and the
      // assignment keeps it there.
      var columnCounter = 0;
      foreach (var key in instances)
      {
        writer.Write("{0}:{1}   ", key, instanceDistrib[key]);
        if ((columnCounter = ++columnCounter % 10) == 0)
        {
          writer.WriteLine();
          columnCounter = 0;
        }
      }
      writer.WriteLine();
      // Top popular functions
      Html.WriteSubtitle3(writer, "Top " + cTopCount + " functions by instance count");
      Html.TableStart(writer, 0);
      // instances is sorted ascending, so both top lists start from its last element.
      var functions = GetTopByInstanceList(instances, myFuncInstances);
      foreach (var sig in host.GetSignatures(functions))
      {
        var instCount = myFuncInstances[sig.FunctionId];
        Html.TableRowAligned(writer, new[] { Num(instCount) + ":", Signature(sig) });
      }
      Html.TableEnd(writer);
      // User's top popular functions
      Html.WriteSubtitle3(writer, "Top " + cTopCount + " USER functions by instance count");
      Html.TableStart(writer, 0);
      functions = GetTopByInstanceUser(instances, myFuncInstances);
      foreach (var sig in host.GetSignatures(functions))
      {
        var instCount = (int)myFuncInstances[sig.FunctionId];
        // profileInstCount is instances.Length minus the HitIndex that BinarySearchEx returns for
        // instCount; instCount is always one of the keys, so if HitIndex is its position, the
        // largest count yields 1, the next distinct count 2, and so on.
        var index = BinarySearchUtil.BinarySearchEx(instances, instCount);
        var profileInstCount = instances.Length - index.HitIndex;
        Html.TableRowAligned(writer, new [] {"("+Num(profileInstCount) + ")" , Num(instCount) + ":", Signature(sig)});
      }
      Html.TableEnd(writer);
      // Top System modules for functions
      var plainList = new List<Pair<string, uint>>();
      // Modules are sorted by instance count descending, and at most cTopCount rows are printed,
      // each with its share of all instances.
      mySysModulesDistrib.Keys.ForEach(key => plainList.Add(new Pair<string, uint>(key, mySysModulesDistrib[key])));
      plainList.Sort((pair, pair1) => -pair.Second.CompareTo(pair1.Second));
      var topCount = Math.Min(cTopCount, plainList.Count);
      Html.WriteSubtitle3(writer, "Top " + cTopCount + " system modules by function instances");
      Html.TableStart(writer, 0);
      for (var i = 0; i < topCount; i++)
      {
        Html.TableRowAligned(writer, new[] { Num(plainList[i].Second), ParPercent(plainList[i].Second, totalFuncInstances), plainList[i].First});
      }
      Html.TableEnd(writer);
    }

    /// <summary>
    /// Runs AnalyzeMethodsInGroup over every group and sums the per-group totals; the shared
    /// dictionaries keep growing with each call, including calls made by other analyses on the same
    /// instance.
    /// </summary>
    private void CollectData(IEnumerable<SectionGroup> groups, Dictionary<FunctionId, string>  func2Asm, out uint totalFuncInstances, out uint totalUserFuncInstances)
    {
      var pw = new ProgressWriter("Collecting data...", groups.Count());
      totalFuncInstances = totalUserFuncInstances = 0u;
      foreach (SectionGroup group in groups)
      {
        pw.Advance(1);
        uint instances, userInstances;
        AnalyzeMethodsInGroup(group, out instances, out userInstances, func2Asm);
        totalFuncInstances += instances;
        totalUserFuncInstances += userInstances;
      }
      pw.End();
    }

    /// <summary>
    /// A header-index entry carries a header with NodesCount instances of one function; a singles
    /// entry stands for one instance. For each entry the function's count in myFuncInstances and
    /// the running total grow, and the amount goes either to the user total or, for a system
    /// function with a known assembly, to that assembly in mySysModulesDistrib. Example: a header
    /// with NodesCount 4 for a system function from assembly X adds 4 to the total and 4 to X.
    /// </summary>
    private void AnalyzeMethodsInGroup(SectionGroup group, out uint totalFuncInstances, out uint totalUserFuncInstances, Dictionary<FunctionId, string>  sysModConvert)
    {
      totalFuncInstances = totalUserFuncInstances = 0;
      foreach (var entry in group.HeaderIndexSection.Entries)
      {
        // The lookup happens before anything else, and a missing key throws, so sysModConvert must
        // hold every function id of the group, even if only with a null value.
        var system = sysModConvert[entry.Key];
        var header = group.HeaderDataSection[entry.Key, entry.Value.HeaderOffset, entry.Value.Flags];
        myFuncInstances.TryGetValue(entry.Key, out uint instances);
        instances+=header.NodesCount;
        myFuncInstances[entry.Key] = instances;
        totalFuncInstances += header.NodesCount;
        // Headers are classified by header.MethodId, while singles use entry.Key.
        if (!mySysModules.IsSystemFunction(header.MethodId))
        {
          totalUserFuncInstances += header.NodesCount;
        }
        else if (!string.IsNullOrEmpty(system))
        {
          mySysModulesDistrib.TryGetValue(system, out uint value);
          mySysModulesDistrib[system] = value + header.NodesCount;
        }
        // compute recursions
        myFuncRecursion.TryGetValue(entry.Key, out bool recursion);
        // Recursion is sticky: any header without IsNoRecursion marks the function as recursive
        // for good.
        myFuncRecursion[entry.Key] = recursion || !header.IsNoRecursion;
      }
      foreach (var entry in group.HeaderSinglesSection.Entries)
      {
        var system = sysModConvert[entry.Key];
        myFuncInstances.TryGetValue(entry.Key, out uint instances);
        myFuncInstances[entry.Key] = instances + 1;
        totalFuncInstances++;
        if (!mySysModules.IsSystemFunction(entry.Key))
        {
          totalUserFuncInstances++;
        }
        else if ( !string.IsNullOrEmpty(system))
        {
          mySysModulesDistrib.TryGetValue(system, out uint value);
          mySysModulesDistrib[system] = value + 1;
        }
        // TryAdd leaves an existing true flag untouched.
        myFuncRecursion.TryAdd(entry.Key, false);
      }
    }

    /// <summary>
    /// Walks the distinct counts from highest to lowest, collects every non-system function with
    /// exactly that count, and stops after the count at which the collected number reaches
    /// cTopCount. Each step scans the whole dictionary, so the work grows with distinct counts
    /// times functions. There is no lower bound on pos, so the walk keeps descending past counts
    /// held only by system functions.
    /// </summary>
    private IEnumerable<FunctionId> GetTopByInstanceUser( int[] sortedKeys, Dictionary<FunctionId, uint> funcInstances  )
    {
      var functions = new List<FunctionId>();
      var collected = 0;
      for (var pos = sortedKeys.Length - 1; pos >= 0; pos--)
      {
        foreach (FunctionId fid in funcInstances.Keys)
        {
          if (!mySysModules.IsSystemFunction(fid))
          {
            var instCount = (int) funcInstances[fid];
            if (instCount == sortedKeys[pos])
            {
              functions.Add(fid);
              collected++;
            }
          }
        }
        if ( collected >= cTopCount )
          break;
      }
      return functions;
    }

    /// <summary>
    /// Same walk over all functions, limited to the last cTopCount + 1 distinct counts. Example:
    /// with 30 distinct counts lower is 9, so positions 29 down to 9 are examined; with 15 it is 0.
    /// All ties at the last examined count are included, so the list can exceed cTopCount.
    /// </summary>
    private static IEnumerable<FunctionId> GetTopByInstanceList(int[] sortedKeys, Dictionary<FunctionId, uint> funcInstances)
    {
      var lower = Math.Max(0, sortedKeys.Length - cTopCount - 1);
      var functions = new List<FunctionId>();
      var collected = 0;
      for (var pos = sortedKeys.Length - 1; pos >= lower; pos--)
      {
        foreach (FunctionId fid in funcInstances.Keys)
        {
          var instCount = (int)funcInstances[fid];
          if (instCount == sortedKeys[pos])
          {
            functions.Add(fid);
            collected++;
          }
        }
        if (collected >= cTopCount)
          break;
      }
      return functions;
    }

    /// <summary>
    /// Computes contribution of single instances or multiple calls to count of all function instances.
    /// Makes sense for aggregated snapshots.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="totalInstances"></param>
    /// <param name="writer"></param>
    private void AnalyzeCallsAndInstancesRatio(PerformanceSnapshot host, uint totalInstances, StreamWriter writer)
    {
      // Loads every call-tree node referenced by the headers and singles of each group and counts
      // those with CallCount 1 against all others; percentages are relative to totalInstances from
      // the method analysis.
      writer.WriteLine("\nDistribution of instances between single and multiple calls:");
      var groups = host.RawSnapshot.Groups;
      var pw = new ProgressWriter("Distribution of instances between single and multiple calls: ", groups.Count());
      var singleCalls = 0u;
      var multipleCalls = 0u;
      foreach (SectionGroup group in groups)
      {
        pw.Advance(1);
        foreach (var entry in group.HeaderIndexSection.Entries)
        {
          var header = group.HeaderDataSection[entry.Key, entry.Value.HeaderOffset, entry.Value.Flags];
          foreach ( var nodeRef in header.Nodes )
          {
            var node = host.LoadFunctionNodeUncached(nodeRef.CallTreeOffset);
            if (node.CallCount == 1)
              singleCalls++;
            if (node.CallCount != 1)
              multipleCalls++;
          }
        }
        foreach ( var entry in group.HeaderSinglesSection.Entries )
        {
          // For singles, the entry value is passed as the node's call-tree offset.
          var node = host.LoadFunctionNode(entry.Value);
          if ( node.CallCount == 1 )
            singleCalls++;
          if (node.CallCount != 1)
            multipleCalls++;
        }
      }
      writer.WriteLine("Instances with single call: {0} {1},  with multiple calls: {2} {3}", 
                       Num(singleCalls), ParPercent(singleCalls, totalInstances),
                       Num(multipleCalls), ParPercent(multipleCalls, totalInstances) );
      pw.End();
    }

    /// <summary>
    /// Computes tree-specific stats: number of nodes on each level, fan-in and fan-out rations, etc..
    /// </summary>
    /// <param name="host"></param>
    /// <param name="totalInstances">total number of instances found in the method analysis phase</param>
    /// <param name="totalUserInstances"></param>
    /// <param name="writer"></param>
    private void AnalyzeTree(PerformanceSnapshot host, uint totalInstances, uint totalUserInstances, StreamWriter writer)
    {
      // Walks each group's call tree depth-first from its root through AnalyzeSubTree. It collects
      // a histogram of child counts, the largest child count seen per function, and the node count
      // and child total at each depth. The percentages and averages below divide by totalInstances
      // and totalUserInstances, which CollectStatistics supplies from the header scan.
      Console.WriteLine("\nTREE STRUCTURE ANALYSIS");
      // data to collect
      var groups = host.RawSnapshot.Groups;
      var funcChildrenDistrib = new Dictionary<int, int>();
      var fidChildrenDistrib = new Dictionary<FunctionId, int>();
      var countByDepth = new Dictionary<int, int>();
      var userCountByDepth = new Dictionary<int, int>();
      var childrenByDepth = new Dictionary<int, Pair<int, int>>();
      var maxChildren = 0;
      var leafNodes = 0;
      var pw = new ProgressWriter("Tree traversal:", groups.Count());
      foreach (SectionGroup group in groups)
      {
        pw.Advance(1);
        var root = host.LoadFunctionNode(group.CallTreeSection.Root);
        AnalyzeSubTree(0, root, funcChildrenDistrib, fidChildrenDistrib, group.CallTreeSection, countByDepth, userCountByDepth, childrenByDepth, ref maxChildren, ref leafNodes);
      }
      pw.End();
      // Compute data
      float aveChildren = 0;
      float aveChildrenMod = 0;
      var childrenSeq = funcChildrenDistrib.Keys.AsArray();
      childrenSeq.Sort((x, y) => x.CompareTo(y));
      // aveChildren divides the total number of children by all nodes, and aveChildrenMod divides
      // it by non-leaf nodes only. Example: a root with two leaf children gives {0:2, 2:1},
      // totalInstances 3 and 2 leaves, so 2/3 prints as ".67" and 2/1 as "2".
      childrenSeq.ForEach(key => aveChildren += key * (float)funcChildrenDistrib[key] / totalInstances);
      childrenSeq.ForEach(key => aveChildrenMod += key * (float)funcChildrenDistrib[key] / ((long) totalInstances - leafNodes));
      Html.WriteTitle(writer, "TREE STRUCTURE ANALYSIS");
      // Distribution by child count
      writer.WriteLine("\tLeaf nodes: " + Num(leafNodes) + ParPercent(leafNodes, totalInstances));
      writer.WriteLine("\tMax children: " + maxChildren);
      writer.WriteLine("\tAve children: " + aveChildren.ToString("#.##") + " / " + aveChildrenMod.ToString("#.##"));
      Html.WriteSubtitle3(writer, "Distribution of children");
      var columnCounter = 0;
      foreach (var key in childrenSeq)
      {
        var val = funcChildrenDistrib[key]*100.0f/totalInstances;
        // Percentages are added only above 0.1 percent.
        if ( val > 0.1f )
        {
          writer.Write("{0}:&nbsp{1}{2}&nbsp&nbsp&nbsp", key, Num(funcChildrenDistrib[key]), ParPercent(funcChildrenDistrib[key], totalInstances));
        }
        else
        {
          writer.Write("{0}:&nbsp{1}&nbsp&nbsp&nbsp", key, Num(funcChildrenDistrib[key]));
        }
        if ((columnCounter = ++columnCounter % 10) == 0)
        {
          writer.WriteLine();
          columnCounter = 0;
        }
      }
      // Function instances with large number of children
      Html.WriteSubtitle3(writer, "Top " + cTopCount + " function instances by child count");
      // Functions are ordered by the largest child count any of their instances had; the row loop
      // pairs topFunctions[i] with functions[i], so it relies on GetSignatures returning one
      // signature per id, in input order.
      var functions = fidChildrenDistrib.Keys.AsArray();
      functions.Sort((x, y) => -fidChildrenDistrib[x].CompareTo(fidChildrenDistrib[y]));
      var topFunctions = host.GetSignatures(functions.Take(cTopCount)).ToArray();
      Html.TableStart(writer, 0);
      for ( var i = 0; i < topFunctions.Length; i++ )
      {
        var sig = topFunctions[i];
        Html.TableRowAligned(writer, new[] { fidChildrenDistrib[functions[i]] + ":", Signature(sig) });
      }
      Html.TableEnd(writer);
      // Nodes with respect to level
      Html.WriteSubtitle3(writer, "Distribution of nodes by level");
      var instancesSeq = countByDepth.Keys.AsArray();
      instancesSeq.Sort((x, y) => x.CompareTo(y));
      columnCounter = 0;
      foreach (var key in instancesSeq)
      {
        // The uint divisor widens the division to long, and the result is cut to whole percent; 0
        // percent is left out.
        var perCentage = (int)(countByDepth[key] * 100 / totalInstances);
        var percentString = perCentage > 0 ? "(" + perCentage + "%)" : string.Empty;
        writer.Write("{0}:{1}{2}   ", key, countByDepth[key], percentString);
        if ((columnCounter = ++columnCounter % 12) == 0)
        {
          writer.WriteLine();
          columnCounter = 0;
        }
      }
      // Distribution of nodes by 10 levels
      Html.WriteSubtitle3(writer, "Distribution of nodes by 10th-level");
      // Depth keys run without gaps from 0 to the deepest level, because a node at depth d implies
      // ancestors at every smaller depth, so index i equals depth i. Sums are written every ten
      // levels and at the last level, labelled by the first depth of the bucket: 25 levels give
      // 0:, 10: and 20:.
      var nodesCount = 0;
      for (var i = 0; i < instancesSeq.Length; i++)
      {
        nodesCount += countByDepth[instancesSeq[i]];
        if (i % 10 == 9 || i == instancesSeq.Length - 1)
        {
          writer.Write("{0}:{1}%   ", i - i % 10, nodesCount * 100 / totalInstances);
          nodesCount = 0;
        }
      }
      Html.WriteSubtitle3(writer, "Distribution of USER nodes by level");
      instancesSeq = userCountByDepth.Keys.AsArray();
      instancesSeq.Sort((x, y) => x.CompareTo(y));
      columnCounter = 0;
      foreach (var key in instancesSeq)
      {
        var perCentage = (int)(userCountByDepth[key] * 100 / totalUserInstances);
        var percentString = perCentage > 0 ? "(" + perCentage + "%)" : string.Empty;
        writer.Write("{0}:{1}{2}   ", key, userCountByDepth[key], percentString);
        if ((columnCounter = ++columnCounter % 12) == 0)
        {
          writer.WriteLine();
          columnCounter = 0;
        }
      }
      // AveChildren with respect to levels
      Html.WriteSubtitle3(writer, "Distribution of children by level");
      instancesSeq = childrenByDepth.Keys.AsArray();
      instancesSeq.Sort((x, y) => x.CompareTo(y));
      columnCounter = 0;
      foreach (var key in instancesSeq)
      {
        // Average children per node at this depth, with Second holding the summed children and
        // First the node count; the "###.##" format prints an average of 0 as an empty string.
        var value = (double)childrenByDepth[key].Second/childrenByDepth[key].First;
        writer.Write("{0}:{1}   ", key, value.ToString("###.##"));
        if ((columnCounter = ++columnCounter % 12) == 0)
        {
          writer.WriteLine();
          columnCounter = 0;
        }
      }
    }

    /// <summary>
    /// Records one node and recurses into its children at level + 1, so depth 0 is each group's
    /// root. Children are read from the group's call-tree section rather than from the host, and
    /// leaf status comes from node.HasChildren.
    /// </summary>
    private void AnalyzeSubTree(int level, CallTreeSectionNode node, Dictionary<int, int> funcChildrenDistrib, Dictionary<FunctionId, int> fidChildrenDistrib, ICallTreeSection callTreeSection, Dictionary<int, int> countByDepth, Dictionary<int, int> userCountByDepth, Dictionary<int, Pair<int, int>> childrenByDepth, ref int maxChildren, ref int leafNodes)
    {
      var children = callTreeSection.GetChildren(node).ToArray();
      var childrenCount = children.Count();
      int val;
      funcChildrenDistrib.TryGetValue(childrenCount, out val);
      funcChildrenDistrib[childrenCount] = ++val;
      countByDepth.TryGetValue(level, out val);
      countByDepth[level] = ++val;
      if (!mySysModules.IsSystemFunction(node.FuId))
      {
        userCountByDepth.TryGetValue(level, out val);
        userCountByDepth[level] = ++val;
      }
      maxChildren = Math.Max(maxChildren, childrenCount);
      var prev = fidChildrenDistrib.ContainsKey(node.FuId) ? fidChildrenDistrib[node.FuId] : 0;
      // Keeps the largest child count over all instances of a function, across every group.
      fidChildrenDistrib[node.FuId] = Math.Max(prev, childrenCount);
      var counts = childrenByDepth.ContainsKey(level) ? childrenByDepth[level] : new Pair<int, int>(0, 0);
      childrenByDepth[level] = new Pair<int, int>(counts.First + 1, counts.Second + childrenCount);
      if ( !node.HasChildren )
      {
        ++leafNodes;
      }
      else
      {
        foreach ( var child in children )
        {
          AnalyzeSubTree(level + 1, child, funcChildrenDistrib, fidChildrenDistrib, callTreeSection, countByDepth, userCountByDepth, childrenByDepth, ref maxChildren, ref leafNodes);
        }
      }
    }

    /// <summary>
    /// Computes the distribution of significant bit counts of the total time, own time and call count fields for each call-tree node. This might give a hint for compressing call-tree for counters,
    /// where most of the functions don't increase the value, only forwarding it deeper into the stack.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="writer"></param>
    private void AnalyzeBitsForCounters(PerformanceSnapshot host, StreamWriter writer)
    {
      // Each node's total time, own time and call count are bucketed by bit length (see
      // GetHighBitNumber), which gives indices 1..64 and 1..32, so index 0 of each array is never
      // incremented. Output lists buckets from widest to narrowest, and the "#,#,#" format prints
      // an empty bucket as an empty string.
      Console.WriteLine("BITS COMPACTION ANALYSIS");
      var totalDistr = new int[65];
      var ownDistr = new int[65];
      var callsDistr = new int[33];
      var groups = host.RawSnapshot.Groups;
      foreach (var group in groups)
      {
        foreach (var id in group.HeaderAccess.FIds())
        {
          var header = group.HeaderAccess.GetHeader(id);
          foreach (var node in header.Nodes)
          {
            var cnode  = host.LoadFunctionNodeUncached(node.CallTreeOffset);
            UpdateData(totalDistr, ownDistr, callsDistr, cnode.TotalTime, cnode.OwnTime, cnode.CallCount);
          }
        }
      }
      Html.WriteTitle(writer, "BITS COMPACTION ANALYSIS");
      writer.WriteLine("Normalizing factor: " + host.TimeResolution);
      writer.WriteLine("Total time:");
      for (var i = 64; i >= 1; i--)
        writer.WriteLine("{0} bits: {1}", i.ToString("#0"), totalDistr[i].ToString("#,#,#"));
      writer.WriteLine("\nOwn time:");
      for (var i = 64; i >= 1; i--)
        writer.WriteLine("{0} bits: {1}", i.ToString("#0"), ownDistr[i].ToString("#,#,#"));
      writer.WriteLine("\nCalls:");
      for (var i = 32; i >= 1; i--)
        writer.WriteLine("{0} bits: {1}", i.ToString("#0"), callsDistr[i].ToString("#,#,#"));
    }

    private void UpdateData(int[] totalDistr, int[] ownDistr, int[] callsDistr, ulong totalTime, ulong ownTime, uint callCount)
    {
      var slot = GetHighBitNumber(totalTime);
      totalDistr[slot]++;

      slot = GetHighBitNumber(ownTime);
      ownDistr[slot]++;

      slot = GetHighBitNumber(callCount);
      callsDistr[slot]++;
    }

    /// <summary>
    /// Returns the 1-based position of the highest set bit, which is the number of bits val needs,
    /// with 0 mapped to 1 like val 1. Example: 5 (binary 101) returns 3. ulong.MaxValue returns 64,
    /// because in an unchecked context the cast to long keeps the bit pattern and 1L &lt;&lt; 63
    /// tests the sign bit.
    /// </summary>
    private int GetHighBitNumber(ulong val)
    {
      for (var i = 63; i >= 0; i--)
      {
        if (((long) val & (1L << i)) != 0)
          return i + 1;
      }
      return 1;
    }

    /// <summary>
    /// 32-bit form of the same search: 1 &lt;&lt; 31 is the negative int with only the top bit set,
    /// so values from 2^31 up return 32.
    /// </summary>
    private int GetHighBitNumber(uint val)
    {
      for (var i = 31; i >= 0; i--)
      {
        if (((int) val & (1 << i)) != 0)
          return i + 1;
      }
      return 1;
    }

    /// <summary>
    /// Returns the 1-based index of the highest non-zero byte, which is the number of low bytes
    /// needed to hold val; 0 and values under 256 return 1. Example: 0x1234 returns 2.
    /// </summary>
    private short GetMaxBits(UInt64 val)
    {
      if ((val & 0xFF00000000000000) > 0)
        return 8;
      if ((val & 0x00FF000000000000) > 0)
        return 7;
      if ((val & 0x0000FF0000000000) > 0)
        return 6;
      if ((val & 0x000000FF00000000) > 0)
        return 5;
      if ((val & 0x00000000FF000000) > 0)
        return 4;
      if ((val & 0x0000000000FF0000) > 0)
        return 3;
      if ((val & 0x000000000000FF00) > 0)
        return 2;
      return 1;
    }

    /// <summary>
    /// 32-bit form of the byte count: 0x00AB0000 returns 3.
    /// </summary>
    private short GetMaxBits(UInt32 val)
    {
      if ((val & 0xFF000000) > 0)
        return 4;
      if ((val & 0x00FF0000) > 0)
        return 3;
      if ((val & 0x0000FF00) > 0)
        return 2;
      return 1;
    }

    /// <summary>
    /// Converts an integer to a string with the thousand separators
    /// </summary>
    /// <param name="val">Value to convert</param>
    /// <returns></returns>
    private static string Num( int val )
    {
      // A negative int is converted to uint without a check, so it prints as a large positive
      // number.
      return Num( (uint) val );
    }

    /// <summary>
    /// Converts an uinteger to a string with the thousand separators
    /// </summary>
    /// <param name="val">Value to convert</param>
    /// <returns></returns>
    private static string Num( uint val )
    {
      // Splits the decimal digits into millions, thousands and units, marking the groups with HTML
      // font tags instead of separators: 1234567 becomes 1 in bold size 5, then 234 in size 4,
      // then 567, separated by non-breaking spaces. Values up to 999 come back as plain digits.
      string result = String.Empty;
      String strVal = val.ToString();
      if ( strVal.Length > 6 )
      {
        result += "<b><font size=\"5\">" + strVal.Substring( 0, strVal.Length - 6 ) + "</font></b>&nbsp";
        strVal = strVal.Substring( strVal.Length - 6 );
      }

      if ( strVal.Length > 3 )
      {
        result += "<font size=\"4\">" + strVal.Substring( 0, strVal.Length - 3 ) + "</font>&nbsp";
        strVal = strVal.Substring( strVal.Length - 3 );
      }
      result += strVal;
      return result;
    }

    /// <summary>
    /// Converts volume to string in M-bytes, if the input exceeds 1M. The numbers with thouthand separators.
    /// </summary>
    /// <param name="size"></param>
    /// <returns></returns>
    private static string FormatVol( long size )
    {
      // Sizes up to 1,000,000 are shown in whole thousands, so 999 gives "0k" and 1,000,000 gives
      // "1000k"; larger sizes use whole millions, so 2,500,000 gives 2 followed by "m".
      if ( size <= 1000000 )
      {
        var ksize = size/1000;
        return ksize + "k";
      }
      return (size/1000000).ToString("#,##0.") + "m";
    }

    /// <summary>
    /// Adds bold to the name of the function in signature
    /// </summary>
    /// <param name="sig"></param>
    /// <returns></returns>
    private static string Signature( FunctionSignature sig )
    {
      // The split point is the last '.' anywhere in the encoded text, which can lie inside the
      // parameter list when parameters contain dots; everything from that dot on is wrapped in
      // strong tags.
      var name = WebUtility.HtmlEncode(sig.ToString(FunctionSignature.Options.ShowParameters | FunctionSignature.Options.UseCSharpStyle));
      var index = name.LastIndexOf('.');
      if ( index != -1 )
      {
        name = name.Substring(0, index) + "<strong>" + name.Substring(index) + "</strong>";
      }
      return name;
    }

    /// <summary>
    /// Computes percentage of the value against total and renders it with the percent sign within parenthesis
    /// </summary>
    /// <param name="part"></param>
    /// <param name="total"></param>
    /// <returns></returns>
    private static string ParPercent(long part, long total ) { return "(" + Percent( part, total ) + ")"; }

    /// <summary>
    /// Computes percentage of the value against total and renders it with the percent sign
    /// </summary>
    /// <param name="part"></param>
    /// <param name="total"></param>
    /// <returns></returns>
    private static string Percent( long part, long total )
    {
      // Formats the ratio with the current culture, then cuts it to one digit after the decimal
      // separator, checking for a comma before a dot. Examples: 1/3 gives "33.3%", 1/2 gives
      // "50%", and 1/2000 becomes "0.0" after cutting, which is shown as "<0,1%". A zero total
      // yields a non-finite double rather than an exception.
      var val = (part * 100.0) / total;
      var result = val.ToString();
      var position = result.IndexOf(',');
      if ( position == -1 )
        position = result.IndexOf('.');
      if ( position != -1 )
        result = result.Substring(0, Math.Min(position + 2, result.Length));
      if (result == "0,0" || result == "0.0")
        result = "<0,1";
      return result + "%";
    }

  #endregion

    /// <summary>
    /// Prints statistical data about threads in the ssapshot
    /// </summary>
    /// <param name="snapshot"></param>
    public void ComputeThreadsStatistics( FileSystemPath snapshot )
    {
      ProcessSnapshot(snapshot,
                      host =>
                      {
                        // The event-waiting functions component must be set before
                        // ComputeThreadTimes reads it; groups are printed in order of section id.
                        myEventFunctions = host.ComponentContainer.GetComponent<EventWaitingFunctionsManager>();
                        foreach (var sectionGroup in host.RawSnapshot.Groups.OrderBy(t => t.CallTreeSection.Id))
                        {
                          ComputeThreadTimes( host, sectionGroup );
                        } 
                      });
    }

    /// <summary>
    /// Prints, per group, the root's total time, the sum of its direct children's total times, the
    /// own time summed over the group's header and single entries, the own time of event-waiting
    /// functions, and the GC own time. Waiting time comes from header-index entries only; singles
    /// add to the own-time sum but are not checked against the event functions.
    /// </summary>
    private void ComputeThreadTimes( PerformanceSnapshot host, SectionGroup sectionGroup )
    {
      var tid = sectionGroup.CallTreeSection.Id.ToString();

      var root = host.LoadFunctionNode(sectionGroup.CallTreeSection.Root);
      var childrenTime = ComputeThreadTotalTime(host, root);

      // GC time is the own time of every node under this root that carries
      // KnownFunctionId.GcCallId.
      var gcnodes = host.LoadNodesUnderRoots(new List<CallTreeSectionNode> { root }, KnownFunctionId.GcCallId);

      var gctime = 0ul;
      gcnodes.ForEach(gcnode => gctime += gcnode.OwnTime);

      var intLocalOwnTime = 0ul;
      var eventFunctionsOwnTime = 0ul;
      foreach ( var entry in sectionGroup.HeaderIndexSection.Entries )
      {
        intLocalOwnTime += entry.Value.OwnTimeSum;
        if ( myEventFunctions.IsEventWaitingFunction( entry.Key ) )
          eventFunctionsOwnTime += entry.Value.OwnTimeSum;
      }
      foreach (var entry in sectionGroup.HeaderSinglesSection.Entries)
      {
        var node = host.LoadFunctionNode(entry.Value);
        intLocalOwnTime += node.OwnTime;
      }

      var children = FormatTime(host, childrenTime);
      var total = FormatTime(host, root.TotalTime);
      var selftime = FormatTime(host, intLocalOwnTime);
      var gcs = FormatTime(host, gctime);
      var waitingS = FormatTime(host, eventFunctionsOwnTime);
      Console.WriteLine("#{0}: Root time {1}, children tTime {2}, summary Otime {3}, Waiting {4}, GC {5}", tid, total, children, selftime, waitingS, gcs);
    }

    /// <summary>
    /// Sums the total times of the root's direct children only, without descending further.
    /// </summary>
    private ulong ComputeThreadTotalTime( PerformanceSnapshot host, CallTreeSectionNode root)
    {
      var result = 0ul;
      foreach (var child in host.GetChildren( root ))
      {
        result += child.TotalTime;
      }
      return result;
    }

    /// <summary>
    /// Treats time divided by host.TimeResolution as seconds and picks the first unit whose value
    /// exceeds 1: s, then ms, then mks; anything not above 1 mks prints "0". Example: with a
    /// resolution of 1,000,000, a time of 2500 gives 0.0025 s, shown as "2.5ms".
    /// </summary>
    private string FormatTime( PerformanceSnapshot host, ulong time)
    {
      var ftime = time / (double)host.TimeResolution;
      if ( ftime > 1 )
        return ftime.ToString("###.###s");
     
      ftime *= 1000;
      if (ftime > 1)
        return ftime.ToString("###.#ms");

      ftime *= 1000;
      return ftime > 1 ? ftime.ToString("###mks") : "0";
    }
  }
}
