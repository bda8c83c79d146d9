// Stand-in for the application host that both programs start through: it prints the greeting,
// parses the command line, creates the [ShellComponent] classes of the assemblies in the requested
// environment zone by constructor injection, calls their [PublicStaticIntMain] method and returns
// a verdict. It is a plain console host, not the product's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellComponentAttribute : Attribute
  {
  }

  public interface ICommandLine
  {
    IList<string> NonKeyedParameters { get; }
    IList<string> Keys { get; }
    bool IsKeyDefined(string key, bool caseSensitive);
  }

  /// <summary>
  /// An argument "/name" or "-name" with no further '/' is a key; any other is a non-keyed parameter.
  /// </summary>
  public class CommandLine : ICommandLine
  {
    public CommandLine(IEnumerable<string> args)
    {
      NonKeyedParameters = new List<string>();
      Keys = new List<string>();
      foreach (var arg in args)
      {
        if (arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') && arg.IndexOf('/', 1) < 0)
          Keys.Add(arg.Substring(1));
        else
          NonKeyedParameters.Add(arg);
      }
    }

    public IList<string> NonKeyedParameters { get; private set; }
    public IList<string> Keys { get; private set; }

    public bool IsKeyDefined(string key, bool caseSensitive)
    {
      var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
      return Keys.Any(k => string.Equals(k, key, comparison));
    }
  }
}

namespace JetBrains.Application.BuildScript
{
  public static class AssemblyCustomBuildPropertyEx
  {
    public static string GetAssemblyCustomBuildProperty_WaveMarketingName(this Assembly assembly)
    {
      return GetMetadata(assembly, "WaveMarketingName");
    }

    public static string GetAssemblyCustomBuildProperty_SemanticVersion(this Assembly assembly)
    {
      return GetMetadata(assembly, "SemanticVersion");
    }

    private static string GetMetadata(Assembly assembly, string key)
    {
      var attribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key);
      return attribute == null ? string.Empty : attribute.Value;
    }
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  public class ProductBinariesDirArtifact
  {
    public ProductBinariesDirArtifact(FileSystemPath directory)
    {
      Directory = directory;
    }

    public FileSystemPath Directory { get; private set; }
  }
}

namespace JetBrains.Application.BuildScript.Application.Zones
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
  }

  public interface IRequire<TZone>
  {
  }
}

namespace JetBrains.Application.Environment.HostParameters
{
  public class HostInfo
  {
    public static HostInfo CreateForCurrentWave(string name)
    {
      return new HostInfo();
    }
  }
}

namespace JetBrains.Common.Util.Shell
{
  public static class ConsoleHelpers
  {
    /// <summary>
    /// Holds an exit code that a component may set; a nonzero one wins over the verdict.
    /// </summary>
    public class ExitCodeMixIn
    {
      public int ExitCode { get; set; }
    }
  }
}

namespace JetBrains.Util.Lazy
{
  public static class Lazy
  {
    public static Lazy<T> Of<T>(Func<T> factory)
    {
      return new Lazy<T>(factory);
    }
  }
}

namespace JetBrains.Application.Environment
{
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class PublicStaticIntMainAttribute : Attribute
  {
  }

  public class ProductCanBeStartedVerdict
  {
    public ProductCanBeStartedVerdict(bool hasErrors)
    {
      HasErrors = hasErrors;
    }

    public bool HasErrors { get; private set; }
  }

  public static class ProductCanBeStartedVerdictEx
  {
    public static bool IsWithErrors(this ProductCanBeStartedVerdict verdict)
    {
      return verdict.HasErrors;
    }
  }

  /// <summary>
  /// What the host is told before it runs.
  /// </summary>
  public class JetHost
  {
    internal string[] Args = new string[0];
    internal Lazy<ProductBinariesDirArtifact> Binaries;
    internal Type Zone;
    internal Func<string> Greeting;
    internal readonly List<object> CustomItems = new List<object>();

    public static JetHost New
    {
      get { return new JetHost(); }
    }
  }

  public static class WindowsApplicationHost
  {
    public static JetHost OnConsoleEngine(this JetHost host, string[] args)
    {
      host.Args = args;
      return host;
    }

    public static JetHost OnPackagesInFlatFolder(this JetHost host, Lazy<ProductBinariesDirArtifact> binaries, object packagesFilter = null, object assembliesFilter = null)
    {
      host.Binaries = binaries;
      return host;
    }

    public static JetHost Hosted(this JetHost host, HostInfo hostInfo, LogSubconfiguration logSubconfiguration = null)
    {
      return host;
    }

    public static JetHost InEnvironmentZone<TZone>(this JetHost host)
    {
      host.Zone = typeof(TZone);
      return host;
    }

    public static JetHost CustomConsoleGreeting(this JetHost host, Func<string> greeting)
    {
      host.Greeting = greeting;
      return host;
    }
  }

  public static class JetHostItems
  {
    public static JetHost CustomAdd(this JetHost host, object item)
    {
      host.CustomItems.Add(item);
      return host;
    }

    public static ProductCanBeStartedVerdict CreateAndRun(this JetHost host)
    {
      if (host.Greeting != null)
        Console.WriteLine(host.Greeting());
      var lifetime = new Lifetime();
      var logger = new ConsoleLogger();
      Logger.Root = logger;
      var container = new ComponentContainer(host.CustomItems.Concat(new object[] { lifetime, logger, new CommandLine(host.Args), new Threading() }));
      try
      {
        var assemblies = GetZoneAssemblies(host.Binaries.Value.Directory, host.Zone);
        var componentTypes = assemblies.Concat(new[] { typeof(JetHostItems).Assembly })
          .SelectMany(assembly => assembly.GetTypes())
          .Where(type => type.IsDefined(typeof(ShellComponentAttribute), false)).ToList();
        container.CreateAll(componentTypes);
        var mains = assemblies.SelectMany(assembly => assembly.GetTypes())
          .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
          .Where(method => method.IsDefined(typeof(PublicStaticIntMainAttribute), false));
        foreach (var main in mains)
          main.Invoke(null, main.GetParameters().Select(parameter => container.Get(parameter.ParameterType)).ToArray());
      }
      catch (Exception exception)
      {
        logger.LogException(exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception);
      }
      finally
      {
        lifetime.Terminate();
      }
      return new ProductCanBeStartedVerdict(logger.HasErrors);
    }

    /// <summary>
    /// The assemblies of the folder whose zone marker requires the zone.
    /// </summary>
    private static List<Assembly> GetZoneAssemblies(FileSystemPath directory, Type zone)
    {
      var requirement = typeof(IRequire<>).MakeGenericType(zone);
      var stubsName = typeof(JetHostItems).Assembly.GetName().Name;
      var result = new List<Assembly>();
      foreach (var file in Directory.GetFiles(directory.FullPath, "*.dll"))
      {
        Assembly assembly;
        try
        {
          assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
        }
        catch (BadImageFormatException)
        {
          continue;
        }
        if (assembly.GetReferencedAssemblies().Any(name => name.Name == stubsName) &&
            assembly.GetTypes().Any(type => type.IsDefined(typeof(ZoneMarkerAttribute), false) && requirement.IsAssignableFrom(type)))
          result.Add(assembly);
      }
      return result;
    }

    private class Threading : IThreading
    {
      private readonly JetDispatcher myDispatcher = new JetDispatcher();

      public JetDispatcher Dispatcher
      {
        get { return myDispatcher; }
      }
    }

    /// <summary>
    /// Creates components by constructor injection, matching parameters by type or interface.
    /// </summary>
    private class ComponentContainer
    {
      private readonly List<object> myInstances;
      private List<Type> myComponentTypes = new List<Type>();

      public ComponentContainer(IEnumerable<object> instances)
      {
        myInstances = instances.ToList();
      }

      public void CreateAll(List<Type> componentTypes)
      {
        myComponentTypes = componentTypes;
        foreach (var type in componentTypes)
          Get(type);
      }

      public object Get(Type type)
      {
        var instance = myInstances.FirstOrDefault(type.IsInstanceOfType);
        if (instance != null)
          return instance;
        var componentType = myComponentTypes.FirstOrDefault(type.IsAssignableFrom);
        if (componentType == null)
          throw new InvalidOperationException(string.Format("No component for {0}", type));
        var constructor = componentType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        instance = constructor.Invoke(constructor.GetParameters().Select(parameter => Get(parameter.ParameterType)).ToArray());
        myInstances.Add(instance);
        return instance;
      }
    }
  }
}
