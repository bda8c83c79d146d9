// Stand-in for the utility pieces that 003 names: the one-to-list map, pairs, the collection
// extension methods, binary search, and the progress and execution-control interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;

namespace JetBrains.Common.Util
{
  public class OneToListMap<TKey, TValue>
  {
    private readonly Dictionary<TKey, ValueCollection> myMap = new Dictionary<TKey, ValueCollection>();

    public int Count
    {
      get { return myMap.Count; }
    }

    public ICollection<TKey> Keys
    {
      get { return myMap.Keys; }
    }

    public ValueCollection this[TKey key]
    {
      get { return myMap[key]; }
    }

    public void Add(TKey key, TValue value)
    {
      AddValue(key, value);
    }

    public void AddValue(TKey key, TValue value)
    {
      if (!myMap.TryGetValue(key, out var values))
        myMap[key] = values = new ValueCollection();
      values.Add(value);
    }

    public class ValueCollection : List<TValue>
    {
    }
  }

  public readonly record struct Pair<TFirst, TSecond>(TFirst First, TSecond Second);

  public readonly record struct BinarySearchResult(int HitIndex);

  public static class BinarySearchUtil
  {
    /// <summary>
    /// Finds the value in the sorted array: its index, or where it would go when it is not there.
    /// </summary>
    public static BinarySearchResult BinarySearchEx<T>(T[] sorted, T value)
    {
      var index = Array.BinarySearch(sorted, value);
      return new BinarySearchResult(index >= 0 ? index : ~index);
    }
  }

  public static class CollectionUtil
  {
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items)
        action(item);
    }

    public static T[] AsArray<T>(this IEnumerable<T> items)
    {
      return items as T[] ?? items.ToArray();
    }

    public static void Sort<T>(this T[] items, Comparison<T> comparison)
    {
      Array.Sort(items, comparison);
    }

    /// <summary>
    /// Visits the root, then the subtrees of its children in order.
    /// </summary>
    public static void Dfs<T>(this T root, Func<T, IEnumerable<T>> children, Action<T> visit)
    {
      visit(root);
      foreach (var child in children(root))
        child.Dfs(children, visit);
    }
  }

  public interface IAsyncOperation
  {
  }

  public interface IForegroundProgressPresenter
  {
    void ShowOperationProgress(IAsyncOperation asyncOperation);
    void InjectProgressIndicator(Lifetime lifetime, IProgressIndicator progress);
  }

  public interface IExecutionController
  {
  }

  public class NullExecutionController : IExecutionController
  {
    public static readonly NullExecutionController Instance = new NullExecutionController();
  }
}
