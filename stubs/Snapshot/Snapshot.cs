// Stand-in for the snapshot replacement that 003 reads through: the snapshot manager, the loaded
// snapshot with its statistics, and the snapshot's components (system modules, waiting functions,
// namespace tree), all computed from the plain snapshot file of shared/snapshot-format.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DataFlow;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section;
using JetBrains.dotTrace.SnapShotApi;
using JetBrains.dotTrace.SnapShotApi.Components;
using JetBrains.dotTrace.SnapShotApi.Nodes;
using JetBrains.dotTrace.SnapShotApi.Performance;
using JetBrains.dotTrace.SnapShotApi.Signatures;
using JetBrains.Profiler.Snapshot.Interface.Section;
using JetBrains.Profiler.Snapshot.Interface.Section.Metadata;
using JetBrains.Profiler.Snapshot.Legacy.Section;
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotsManagement
{
  public interface ISnapshotManager
  {
    IProperty<PerformanceSnapshot> CurrentSnapshot { get; }
    void Open([NotNull] FileSystemPath snapshotFile, [CanBeNull] Lifetime lifetime, [CanBeNull] IProgressIndicator progress);
    void Close();
  }

  [ShellComponent]
  public class SnapshotManager : ISnapshotManager
  {
    private readonly Property<PerformanceSnapshot> myCurrentSnapshot = new Property<PerformanceSnapshot>(null);

    public IProperty<PerformanceSnapshot> CurrentSnapshot
    {
      get { return myCurrentSnapshot; }
    }

    public void Open(FileSystemPath snapshotFile, Lifetime lifetime, IProgressIndicator progress)
    {
      try
      {
        myCurrentSnapshot.Value = new PerformanceSnapshot(snapshotFile);
      }
      catch (Exception e)
      {
        throw new InvalidDataException("Cannot open the snapshot " + snapshotFile.FullPath, e);
      }
    }

    public void Close()
    {
      myCurrentSnapshot.Value = null;
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi
{
  public class RawSnapshot
  {
    public RawSnapshot(SectionGroup[] groups, ISection metadataSection, ISection modulePathSection)
    {
      Groups = groups;
      MetadataSection = metadataSection;
      ModulePathSection = modulePathSection;
    }

    public SectionGroup[] Groups { get; private set; }
    public ISection MetadataSection { get; private set; }
    public ISection ModulePathSection { get; private set; }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Performance
{
  public class PerformanceSnapshot
  {
    private readonly List<CallTreeSectionNode> myNodes = new List<CallTreeSectionNode>();
    private readonly Dictionary<FunctionId, FunctionSignature> mySignatures = new Dictionary<FunctionId, FunctionSignature>();
    private readonly Dictionary<FunctionId, int> myProfiles = new Dictionary<FunctionId, int>();

    public PerformanceSnapshot([NotNull] FileSystemPath file)
    {
      IndexFile = file;
      var text = File.ReadAllText(file.FullPath);
      var root = XDocument.Parse(text).Root;
      if (root.Name != "Snapshot")
        throw new FormatException("The root element is not Snapshot");
      TimeResolution = ulong.Parse(Attr(root, "TimeResolution"));
      var paths = root.Elements("Module").Select(module => Attr(module, "Path")).ToList();
      foreach (var function in root.Elements("Function"))
      {
        var id = new FunctionId(uint.Parse(Attr(function, "Id")));
        mySignatures[id] = new FunctionSignature(id, Attr(function, "Name"), (string) function.Attribute("Parameters"), (int?) function.Attribute("Module") ?? -1);
      }
      var threadSizes = Regex.Matches(text, @"<Thread\b.*?</Thread>", RegexOptions.Singleline).Select(Bytes).ToArray();
      var groups = root.Elements("Thread").Select((thread, i) =>
        {
          var calls = thread.Elements("Call").ToArray();
          if (calls.Length != 1)
            throw new FormatException("A Thread element holds " + calls.Length + " Call elements, not one");
          return new SectionGroup(uint.Parse(Attr(thread, "Id")), LoadCall(calls[0]), threadSizes[i]);
        }).ToArray();
      var moduleSize = Regex.Matches(text, @"<Module\b[^<]*?(/>|</Module>)").Sum(Bytes);
      var functionSize = Regex.Matches(text, @"<Function\b[^<]*?(/>|</Function>)").Sum(Bytes);
      var modules = new ModulePathSection(paths, moduleSize);
      RawSnapshot = new RawSnapshot(groups, new MetadataSection(moduleSize + functionSize), modules);
      RootNodeAllThreads = new CallTreeSectionNode(-1, default(FunctionId), 0, 0, 0);
      foreach (var group in groups)
      {
        RootNodeAllThreads.Children.Add(LoadFunctionNode(group.CallTreeSection.Root));
        foreach (var id in group.HeaderAccess.FIds())
        {
          myProfiles.TryGetValue(id, out var profile);
          myProfiles[id] = profile + 1;
        }
        StatTotalHeaders += group.HeaderIndexSection.Entries.Count;
        StatTotalOptHeaders += group.HeaderSinglesSection.Entries.Count;
      }
      StatMaximalHeaderCount = myProfiles.Values.DefaultIfEmpty().Max();
      FunctionsCount = mySignatures.Count;
      ModulesCount = paths.Count;
      ComponentContainer = new ComponentCollection(new SystemModulesSnapshotComponent(this), new EventWaitingFunctionsManager(this), new FullNamespaceTreeProviderTask(this));
    }

    public FileSystemPath IndexFile { get; private set; }
    public RawSnapshot RawSnapshot { get; private set; }
    public ComponentCollection ComponentContainer { get; private set; }
    public ulong TimeResolution { get; private set; }
    public CallTreeSectionNode RootNodeAllThreads { get; private set; }
    public int StatTotalHeaders { get; private set; }
    public int StatTotalOptHeaders { get; private set; }
    public int StatMaximalHeaderCount { get; private set; }
    public int FunctionsCount { get; private set; }
    public int ModulesCount { get; private set; }

    public IEnumerable<FunctionId> GetFunctionIDs()
    {
      return mySignatures.Keys;
    }

    public int GetFunctionProfile(FunctionId id)
    {
      myProfiles.TryGetValue(id, out var profile);
      return profile;
    }

    public FunctionSignature GetSignature(FunctionId id)
    {
      return mySignatures[id];
    }

    public IEnumerable<FunctionSignature> GetSignatures(IEnumerable<FunctionId> ids)
    {
      return ids.Select(GetSignature);
    }

    public CallTreeSectionNode LoadFunctionNode(int offset)
    {
      return myNodes[offset];
    }

    public CallTreeSectionNode LoadFunctionNodeUncached(int offset)
    {
      return myNodes[offset];
    }

    public IEnumerable<CallTreeSectionNode> GetChildren(CallTreeSectionNode node)
    {
      return node.Children;
    }

    public int CalcNodesUnderTheRoot(CallTreeSectionNode root)
    {
      return Subtree(root).Count;
    }

    public int CalcNodesUnderTheRoot(CallTreeSectionNode root, FunctionId id, bool includeRoot)
    {
      return Subtree(root).Count(node => node.FuId == id && (includeRoot || node != root));
    }

    public List<CallTreeSectionNode> LoadNodesUnderRoots(IEnumerable<CallTreeSectionNode> roots, FunctionId id)
    {
      return roots.SelectMany(Subtree).Where(node => node.FuId == id).ToList();
    }

    private static List<CallTreeSectionNode> Subtree(CallTreeSectionNode root)
    {
      var result = new List<CallTreeSectionNode>();
      root.Dfs(node => node.Children, result.Add);
      return result;
    }

    private CallTreeSectionNode LoadCall(XElement call)
    {
      var id = new FunctionId(uint.Parse(Attr(call, "Function")));
      if (!mySignatures.ContainsKey(id))
        throw new FormatException("No Function element has the id " + id.Id);
      var node = new CallTreeSectionNode(myNodes.Count, id, ulong.Parse(Attr(call, "Total")), ulong.Parse(Attr(call, "Own")), uint.Parse(Attr(call, "Calls")));
      myNodes.Add(node);
      foreach (var child in call.Elements("Call"))
        node.Children.Add(LoadCall(child));
      return node;
    }

    private static string Attr(XElement element, string name)
    {
      var value = (string) element.Attribute(name);
      if (value == null)
        throw new FormatException("A " + element.Name + " element has no " + name + " attribute");
      return value;
    }

    private static long Bytes(Match match)
    {
      return Encoding.UTF8.GetByteCount(match.Value);
    }
  }
}

namespace JetBrains.Application.Components
{
  public class ComponentCollection
  {
    private readonly object[] myComponents;

    public ComponentCollection(params object[] components)
    {
      myComponents = components;
    }

    public T TryGetComponent<T>() where T : class
    {
      return myComponents.OfType<T>().FirstOrDefault();
    }

    public T GetComponent<T>() where T : class
    {
      return myComponents.OfType<T>().First();
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Components
{
  public class SystemModulesSnapshotComponent
  {
    private static readonly string[] ourSystemNames = { "mscorlib", "netstandard", "WindowsBase", "System" };
    private static readonly string[] ourGacFolders = { "gac", "GAC_MSIL", "GAC_32", "GAC_64" };
    private readonly PerformanceSnapshot mySnapshot;
    private readonly ModulePathSection myModules;

    public SystemModulesSnapshotComponent(PerformanceSnapshot snapshot)
    {
      mySnapshot = snapshot;
      myModules = (ModulePathSection) snapshot.RawSnapshot.ModulePathSection;
    }

    public bool IsSystemModule(int moduleIndex)
    {
      var name = myModules.GetAssemblyName(moduleIndex);
      return name != null && (ourSystemNames.Contains(name) || name.StartsWith("System.") || name.StartsWith("Microsoft."));
    }

    public bool IsSystemGacModule(int moduleIndex)
    {
      return IsSystemModule(moduleIndex) &&
             myModules.Paths[moduleIndex].Split('/', '\\').SkipLast(1).Any(folder => ourGacFolders.Contains(folder, StringComparer.OrdinalIgnoreCase));
    }

    public bool IsSystemFunction(FunctionId id)
    {
      return IsSystemModule(mySnapshot.GetSignature(id).ModuleIndex);
    }

    public bool IsSystemGacFunction(FunctionId id)
    {
      return IsSystemGacModule(mySnapshot.GetSignature(id).ModuleIndex);
    }
  }

  public class EventWaitingFunctionsManager
  {
    private static readonly string[] ourWaitingFunctions =
      {
        "System.Threading.Monitor.Wait", "System.Threading.Monitor.Enter", "System.Threading.WaitHandle.WaitOne",
        "System.Threading.WaitHandle.WaitAny", "System.Threading.WaitHandle.WaitAll", "System.Threading.Thread.Sleep",
        "System.Threading.Thread.Join", "System.Threading.Tasks.Task.Wait"
      };
    private readonly PerformanceSnapshot mySnapshot;

    public EventWaitingFunctionsManager(PerformanceSnapshot snapshot)
    {
      mySnapshot = snapshot;
    }

    public bool IsEventWaitingFunction(FunctionId id)
    {
      return ourWaitingFunctions.Contains(mySnapshot.GetSignature(id).FunctionName);
    }
  }

  public class FullNamespaceTreeProviderTask
  {
    private readonly PerformanceSnapshot mySnapshot;

    public FullNamespaceTreeProviderTask(PerformanceSnapshot snapshot)
    {
      mySnapshot = snapshot;
    }

    public ISnapshotNamespaceTree CalculateData(IExecutionController controller)
    {
      var modules = (ModulePathSection) mySnapshot.RawSnapshot.ModulePathSection;
      var root = new NamespaceTreeNode(string.Empty, null);
      foreach (var signature in mySnapshot.GetSignatures(mySnapshot.GetFunctionIDs()))
      {
        var parts = signature.FunctionName.Split('.');
        var node = root;
        foreach (var part in parts.SkipLast(1))
        {
          var inner = node.Children.FirstOrDefault(child => !child.IsLeaf && child.Name == part);
          if (inner == null)
            node.Children.Add(inner = new NamespaceTreeNode(part, null));
          node = inner;
        }
        var method = new MethodViewData(signature.FunctionId, modules.GetAssemblyName(signature.ModuleIndex));
        node.Children.Add(new NamespaceTreeNode(parts.Last(), method));
      }
      return new SnapshotNamespaceTree(root);
    }

    private class SnapshotNamespaceTree : ISnapshotNamespaceTree
    {
      public SnapshotNamespaceTree(NamespaceTreeNode root)
      {
        Root = root;
      }

      public NamespaceTreeNode Root { get; private set; }
    }
  }
}

namespace JetBrains.Common.Util.Metadata
{
  public class MethodViewData
  {
    public MethodViewData(FunctionId id, string assemblyName)
    {
      Id = id;
      AssemblyName = assemblyName;
    }

    public FunctionId Id { get; private set; }
    public string AssemblyName { get; private set; }
  }
}

namespace JetBrains.Common.Util.SignatureTree
{
  public interface ISnapshotNamespaceTree
  {
    NamespaceTreeNode Root { get; }
  }

  // A namespace or class (inner node) or a method (leaf, with its method data).
  public class NamespaceTreeNode
  {
    public NamespaceTreeNode(string name, MethodViewData methodViewData)
    {
      Name = name;
      MethodViewData = methodViewData;
      Children = new List<NamespaceTreeNode>();
    }

    public string Name { get; private set; }
    public MethodViewData MethodViewData { get; private set; }
    public List<NamespaceTreeNode> Children { get; private set; }

    public bool IsLeaf
    {
      get { return MethodViewData != null; }
    }
  }
}
