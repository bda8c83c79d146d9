// Stand-in for the lifetime, signal and property pieces: lifetimes run their termination actions,
// signals call their handlers while the handler's lifetime lives, properties signal their changes.
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;

namespace JetBrains.DataFlow
{
  public class Lifetime
  {
    private readonly List<Action> myTerminationActions = new List<Action>();
    private bool myIsTerminated;

    public void Add(Action onTermination)
    {
      lock (myTerminationActions)
      {
        if (!myIsTerminated)
        {
          myTerminationActions.Add(onTermination);
          return;
        }
      }
      onTermination();
    }

    public void Terminate()
    {
      Action[] actions;
      lock (myTerminationActions)
      {
        myIsTerminated = true;
        actions = myTerminationActions.ToArray();
        myTerminationActions.Clear();
      }
      for (var i = actions.Length - 1; i >= 0; i--)
        actions[i]();
    }
  }

  public interface ISignal<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
    void Fire(T value);
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      lock (myHandlers)
        myHandlers.Add(handler);
      lifetime.Add(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    public void Fire(T value)
    {
      Action<T>[] handlers;
      lock (myHandlers)
        handlers = myHandlers.ToArray();
      foreach (var handler in handlers)
        handler(value);
    }
  }

  public class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(T oldValue, T newValue)
    {
      Old = oldValue;
      New = newValue;
    }

    public T Old { get; private set; }
    public T New { get; private set; }
  }

  public interface IProperty<T>
  {
    T Value { get; set; }
    ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public class Property<T> : IProperty<T>
  {
    private readonly Signal<PropertyChangedEventArgs<T>> myChange = new Signal<PropertyChangedEventArgs<T>>();
    private T myValue;

    public Property(T initialValue)
    {
      myValue = initialValue;
    }

    public ISignal<PropertyChangedEventArgs<T>> Change
    {
      get { return myChange; }
    }

    public T Value
    {
      get { lock (myChange) return myValue; }
      set
      {
        T oldValue;
        lock (myChange)
        {
          oldValue = myValue;
          myValue = value;
        }
        if (!EqualityComparer<T>.Default.Equals(oldValue, value))
          myChange.Fire(new PropertyChangedEventArgs<T>(oldValue, value));
      }
    }
  }

  public static class SignalEx
  {
    /// <summary>
    /// Calls the action each time the bool turns from false to true.
    /// </summary>
    public static void Advise_RaisingFront(this ISignal<PropertyChangedEventArgs<bool>> signal, Lifetime lifetime, Action action)
    {
      signal.Advise(lifetime, args =>
        {
          if (!args.Old && args.New)
            action();
        });
    }
  }

  public static class PropertyBinding
  {
    /// <summary>
    /// A property that holds the negation of the source while the lifetime lives.
    /// </summary>
    public static IProperty<bool> CreateNot(IProperty<bool> source, Lifetime lifetime)
    {
      var result = new Property<bool>(!source.Value);
      source.Change.Advise(lifetime, args => result.Value = !args.New);
      result.Value = !source.Value;
      return result;
    }
  }
}

namespace JetBrains.Common.Util
{
  /// <summary>
  /// A lifetime that ends when it is disposed.
  /// </summary>
  public class TransientLifetime : Lifetime, IDisposable
  {
    public void Dispose()
    {
      Terminate();
    }
  }
}
