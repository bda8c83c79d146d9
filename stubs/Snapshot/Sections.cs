// Stand-in for the snapshot's sections, call-tree nodes, headers, function ids and signatures: each
// group's sections are derived from one Thread element of the plain snapshot file
// (shared/snapshot-format.md) by the snapshot replacement in Snapshot.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTree;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeader;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex;
using JetBrains.dotTrace.SnapShotApi.Nodes;
using JetBrains.Profiler.Snapshot.Interface.Section;
using JetBrains.Profiler.Snapshot.Interface.Section.Metadata;

namespace JetBrains.Profiler.Snapshot.Interface.Section
{
  public interface ISection
  {
    long Size { get; }
  }
}

namespace JetBrains.Profiler.Snapshot.Interface.Section.Metadata
{
  public readonly record struct FunctionId(uint Id);

  public static class KnownFunctionId
  {
    public static readonly FunctionId GcCallId = new FunctionId(0);
  }

  public class MetadataSection : ISection
  {
    public MetadataSection(long size)
    {
      Size = size;
    }

    public long Size { get; private set; }
  }
}

namespace JetBrains.Profiler.Snapshot.Legacy.Section
{
  public class ModulePathSection : ISection
  {
    public ModulePathSection(IList<string> paths, long size)
    {
      Paths = paths;
      Size = size;
    }

    public IList<string> Paths { get; private set; }
    public long Size { get; private set; }

    public int[] Modules
    {
      get { return Enumerable.Range(0, Paths.Count).ToArray(); }
    }

    public string GetAssemblyName(int moduleIndex)
    {
      return moduleIndex < 0 ? null : Path.GetFileNameWithoutExtension(Paths[moduleIndex].Split('/', '\\').Last());
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Nodes
{
  public class CallTreeSectionNode
  {
    public CallTreeSectionNode(int offset, FunctionId id, ulong totalTime, ulong ownTime, uint callCount)
    {
      CallTreeOffset = offset;
      FuId = id;
      TotalTime = totalTime;
      OwnTime = ownTime;
      CallCount = callCount;
      Children = new List<CallTreeSectionNode>();
    }

    public int CallTreeOffset { get; private set; }
    public FunctionId FuId { get; private set; }
    public ulong TotalTime { get; private set; }
    public ulong OwnTime { get; private set; }
    public uint CallCount { get; private set; }
    public List<CallTreeSectionNode> Children { get; private set; }

    public bool HasChildren
    {
      get { return Children.Count > 0; }
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Signatures
{
  public class FunctionSignature
  {
    [Flags]
    public enum Options
    {
      ShowParameters = 1,
      UseCSharpStyle = 2
    }

    public FunctionSignature(FunctionId id, string name, string parameters, int moduleIndex)
    {
      FunctionId = id;
      FunctionName = name;
      Parameters = parameters;
      ModuleIndex = moduleIndex;
    }

    public FunctionId FunctionId { get; private set; }
    public string FunctionName { get; private set; }
    public string Parameters { get; private set; }
    public int ModuleIndex { get; private set; }

    // The file keeps the parameters as written, so the style option changes nothing.
    public string ToString(Options options)
    {
      return (options & Options.ShowParameters) != 0 ? FunctionName + "(" + Parameters + ")" : FunctionName;
    }
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTree
{
  public interface ICallTreeSection : ISection
  {
    uint Id { get; }
    int Root { get; }
    IEnumerable<CallTreeSectionNode> GetChildren(CallTreeSectionNode node);
  }

  public class CallTreeSection : ICallTreeSection
  {
    public CallTreeSection(uint id, int root, long size)
    {
      Id = id;
      Root = root;
      Size = size;
    }

    public uint Id { get; private set; }
    public int Root { get; private set; }
    public long Size { get; private set; }

    public IEnumerable<CallTreeSectionNode> GetChildren(CallTreeSectionNode node)
    {
      return node.Children;
    }
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeader
{
  public class FunctionHeader
  {
    public FunctionHeader(FunctionId methodId, List<CallTreeSectionNode> nodes, bool isNoRecursion)
    {
      MethodId = methodId;
      Nodes = nodes;
      IsNoRecursion = isNoRecursion;
    }

    public FunctionId MethodId { get; private set; }
    public List<CallTreeSectionNode> Nodes { get; private set; }
    public bool IsNoRecursion { get; private set; }

    public uint NodesCount
    {
      get { return (uint) Nodes.Count; }
    }
  }

  public class HeaderDataSection : ISection
  {
    private readonly Dictionary<int, FunctionHeader> myHeaders = new Dictionary<int, FunctionHeader>();

    public long Size { get; private set; }

    public FunctionHeader this[FunctionId id, int headerOffset, uint flags]
    {
      get { return myHeaders[headerOffset]; }
    }

    internal int Add(FunctionHeader header)
    {
      var offset = (int) Size;
      myHeaders[offset] = header;
      Size += 8 + 4 * header.Nodes.Count;
      return offset;
    }
  }

  public class HeaderAccess
  {
    private readonly Dictionary<FunctionId, FunctionHeader> myHeaders;

    public HeaderAccess(Dictionary<FunctionId, FunctionHeader> headers)
    {
      myHeaders = headers;
    }

    public IEnumerable<FunctionId> FIds()
    {
      return myHeaders.Keys;
    }

    public FunctionHeader GetHeader(FunctionId id)
    {
      return myHeaders[id];
    }
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex
{
  public readonly record struct HeaderIndexEntry(int HeaderOffset, uint Flags, ulong OwnTimeSum);

  // A section of fixed-size entries: the header index (16 bytes an entry) and the singles (8 bytes).
  public class EntriesSection<TValue> : ISection
  {
    private readonly int myEntrySize;

    public EntriesSection(int entrySize)
    {
      myEntrySize = entrySize;
      Entries = new Dictionary<FunctionId, TValue>();
    }

    public Dictionary<FunctionId, TValue> Entries { get; private set; }

    public long Size
    {
      get { return (long) myEntrySize * Entries.Count; }
    }
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface.Section
{
  public class SectionGroup
  {
    public SectionGroup(uint threadId, CallTreeSectionNode root, long size)
    {
      CallTreeSection = new CallTreeSection(threadId, root.CallTreeOffset, size);
      HeaderDataSection = new HeaderDataSection();
      HeaderIndexSection = new EntriesSection<HeaderIndexEntry>(16);
      HeaderSinglesSection = new EntriesSection<int>(8);
      var nodes = new Dictionary<FunctionId, List<CallTreeSectionNode>>();
      var recursive = new HashSet<FunctionId>();
      Collect(root, new Stack<FunctionId>(), nodes, recursive);
      var headers = new Dictionary<FunctionId, FunctionHeader>();
      foreach (var pair in nodes)
      {
        var header = new FunctionHeader(pair.Key, pair.Value, !recursive.Contains(pair.Key));
        headers[pair.Key] = header;
        if (pair.Value.Count == 1)
        {
          HeaderSinglesSection.Entries[pair.Key] = pair.Value[0].CallTreeOffset;
          continue;
        }
        var ownTimeSum = pair.Value.Aggregate(0ul, (sum, node) => sum + node.OwnTime);
        var flags = header.IsNoRecursion ? 1u : 0u;
        HeaderIndexSection.Entries[pair.Key] = new HeaderIndexEntry(HeaderDataSection.Add(header), flags, ownTimeSum);
      }
      HeaderAccess = new HeaderAccess(headers);
    }

    public ICallTreeSection CallTreeSection { get; private set; }
    public HeaderDataSection HeaderDataSection { get; private set; }
    public EntriesSection<HeaderIndexEntry> HeaderIndexSection { get; private set; }
    public EntriesSection<int> HeaderSinglesSection { get; private set; }
    public HeaderAccess HeaderAccess { get; private set; }

    private static void Collect(CallTreeSectionNode node, Stack<FunctionId> path, Dictionary<FunctionId, List<CallTreeSectionNode>> nodes, HashSet<FunctionId> recursive)
    {
      if (path.Contains(node.FuId))
        recursive.Add(node.FuId);
      if (!nodes.ContainsKey(node.FuId))
        nodes[node.FuId] = new List<CallTreeSectionNode>();
      nodes[node.FuId].Add(node);
      path.Push(node.FuId);
      foreach (var child in node.Children)
        Collect(child, path, nodes, recursive);
      path.Pop();
    }
  }
}
