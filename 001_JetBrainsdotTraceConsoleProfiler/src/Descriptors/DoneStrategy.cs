/*
 * Decides at construction where a finished snapshot is saved, using the snapshot argument, then
 * moves each reported snapshot there. An existing directory, or a path ending in a separator, '.'
 * or '..', gives a directory with no file name, and the snapshot then goes to a new temporary .tmp
 * file inside it. Otherwise the last path segment becomes the file name. The constructor throws if
 * the resulting directory does not exist, and saving throws rather than overwrite an existing
 * file.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Profiler.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotTrace.ConsoleProfiler.Descriptors
{
  internal class DoneStrategy : IDoneStrategy
  {
    private const string DirectoryChars = "\\/:";
    private readonly FileSystemPath saveSnapshotDirPath;
    private readonly String saveSnapshotName; // can be empty

    public DoneStrategy(ConsoleProfilerCommandLineOptions options)
    {
      var fileSystemPath = FileSystemPathHelper.BuildAbsolutePathFromCommandLine(options.SnapshotFileName);
      if (fileSystemPath != null && fileSystemPath.ExistsDirectory)
      {
        saveSnapshotDirPath = fileSystemPath;
      }
      else
        ExtractFileName(options.SnapshotFileName, out saveSnapshotDirPath, out saveSnapshotName);

      // An empty or unresolvable argument falls back to the current directory.
      if (FileSystemPathEx.IsNullOrEmpty(saveSnapshotDirPath))
        saveSnapshotDirPath = FileSystemUtil.GetCurrentDirectory();

      if (!saveSnapshotDirPath.ExistsDirectory)
        throw new ArgumentException(string.Format("The directory {0} doesn't exist",
          FileSystemPathEx.QuoteIfNeeded(saveSnapshotDirPath)));
    }

    public void OnSnapshotDone([NotNull] ResponsibilityEventArgs<SnapshotDoneEventArgs> responsibilityArgs)
    {
      if (responsibilityArgs == null) throw new ArgumentNullException("responsibilityArgs");
      var args = responsibilityArgs.Take();
      Logger.LogMessage("[CustomAction] OnSnapshotDone indexFile='{0}'{1}", args.IndexFile, args.SnapshotIdentity.ToLog());

      var saveSnapshotFile = saveSnapshotDirPath.Combine(saveSnapshotName);
      try
      {
        // Without a name a fresh temporary file is created, so repeated snapshots into one
        // directory do not collide.
        if (string.IsNullOrEmpty(saveSnapshotName))
          saveSnapshotFile = FileSystemDefinition.CreateTemporaryFile(saveSnapshotDirPath, ".tmp");
        else if (saveSnapshotFile.ExistsFile)
          throw new IOException("File already exists");

        SnapshotUtil.Move(NullProgressIndicator.Instance, args.IndexFile, saveSnapshotFile);
      }
      catch (Exception exception)
      {
        // Every failure, including the existing-file case, is rethrown with the target path for
        // context.
        throw new Exception(string.Format("Cannot save snapshot to {0}", FileSystemPathEx.QuoteIfNeeded(saveSnapshotFile)), exception);
      }
    }

    public void OnLogDone(ResponsibilityEventArgs<LogDoneEventArgs> args)
    {
    }

    private void ExtractFileName([CanBeNull] string sourcePath, [CanBeNull] out FileSystemPath directoryPath,
      [CanBeNull] out string fileName)
    {
      fileName = string.Empty;
      directoryPath = null;

      if (string.IsNullOrEmpty(sourcePath))
        return;

      // Quote characters become backslashes and surrounding spaces and tabs are stripped; e.g.
      // 'out"' becomes 'out\' and is then treated as a directory.
      sourcePath = sourcePath.Replace('"', '\\').Trim(new[] { ' ', '\t' });

      directoryPath = FileSystemPathHelper.BuildAbsolutePath(sourcePath);
      if (FileSystemPathEx.IsNullOrEmpty(directoryPath))
        return;

      if (
        TestLastNameInPath(sourcePath, DirectoryChars, string.Empty) ||
        TestLastNameInPath(sourcePath, DirectoryChars, "."))
        return;

      if (
        TestLastNameInPath(sourcePath, DirectoryChars, ".."))
        return;

      // Otherwise the path is split into name and parent, e.g. 'out\run1' gives file 'run1' in
      // directory 'out'.
      fileName = directoryPath.Name;
      directoryPath = directoryPath.Directory;
    }

    /// <summary>
    /// True when sourcePath equals lastName, or ends with lastName preceded by one of the
    /// delimiters; e.g. 'a/..' with '..' finds '/' and returns true, while 'a..' finds 'a' and
    /// returns false; an empty lastName just tests the final character.
    /// </summary>
    private static bool TestLastNameInPath(string sourcePath, string possibleDirectoryDelimiters, string lastName)
    {
      if (sourcePath == lastName)
        return true;

      if (sourcePath.Length <= lastName.Length)
        return false;

      if (lastName.Length > 0 && !sourcePath.EndsWith(lastName))
        return false;

      return possibleDirectoryDelimiters.Contains(sourcePath[sourcePath.Length - lastName.Length - 1]);
    }
  }
}
