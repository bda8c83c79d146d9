/*
 * Shell component that meets the foreground progress presenter contract while showing no progress
 * at all.
 */
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Common.Util;
using JetBrains.DataFlow;

namespace JetBrains.dotTrace.SnapshotStatistics.Components
{
  [ShellComponent]
  public class NullForegroundProgressPresenter : IForegroundProgressPresenter
  {
    public void ShowOperationProgress(IAsyncOperation asyncOperation)
    {
    }

    /// <summary>
    /// Empty body: the lifetime and indicator are ignored, and nothing is attached.
    /// </summary>
    public void InjectProgressIndicator(Lifetime lifetime, IProgressIndicator progress)
    {
    }
  }
}
